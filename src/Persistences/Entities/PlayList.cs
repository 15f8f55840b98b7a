/*
 * Represents a playlist content item whose type string, playlist, is also used as a path segment.
 * GetFileName and GetXmlFilePath build the same path from the schedule id, or "0" when ScheduleId
 * is null, followed by info, the type string, and Name.
 */
using System;
using System.Collections.Generic;
using SignageWin.IO;
using SignageWin.Properties;

namespace SignageWin.Persistences.Entities
{
    [Serializable]
    public class PlayList : Content
    {
        public String UpdatedAt { get; set; }
        public String OriginalXml { get; set; }

        public virtual ICollection<PlayListDetail> PlayListDetails { get; set; }

        public override String GetTypeString()
        {            
            return "playlist";
        }

        public override string GetFileName()
        {
            // For example, ScheduleId 5 and Name a give SignagePath.Combine("5", "info",
            // "playlist", "a"); with no schedule the first segment becomes "0".
            return SignagePath.Combine((ScheduleId != null ? ScheduleId.ToString() : "0"), "info", GetTypeString(), Name);
        }

        public override string GetXmlFilePath()
        {
            return SignagePath.Combine((ScheduleId != null ? ScheduleId.ToString() : "0"), "info", GetTypeString(), Name);
            
        }
    }
}
