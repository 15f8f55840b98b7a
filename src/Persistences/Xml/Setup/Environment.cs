/*
 * Root environment element holding the day-change time, the first weekday, the daily signage start
 * and end times and the sync play flag under a version attribute. XmlStringFactory fills it from
 * the environment entity and stamps version 2.0, the only tag GetVersion gives that value.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Setup
{
    [Serializable]
    [XmlRoot("environment")]
    public class Environment : XmlBase
    {
        public Environment()
        {
            Version = string.Empty;
            DayChangeTime = string.Empty;
            StartWeekDay = string.Empty;
            SignageTime = new SignageTime();
            SyncPlayMode = true;
        }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "daychange_time")]
        public string DayChangeTime { get; set; }

        [XmlElement(ElementName = "start_weekday")]
        public string StartWeekDay { get; set; }

        [XmlElement(ElementName = "signage_time")]
        public SignageTime SignageTime { get; set; }

        [XmlElement(ElementName = "sync_play_mode")]
        public bool SyncPlayMode { get; set; }
    }
}
