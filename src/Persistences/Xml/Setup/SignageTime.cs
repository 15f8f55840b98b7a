/*
 * Daily signage window written as a valid attribute with starttime and endtime elements; new
 * instances are valid with both times empty until a caller sets them.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Setup
{   
    [Serializable]
    public class SignageTime : XmlBase
    {
        public SignageTime()
        {
            Valid = true;
            StartTime = string.Empty;
            EndTime = string.Empty;
        }

        [XmlAttribute("valid")]
        public bool Valid { get; set; }

        [XmlElement(ElementName = "starttime")]
        public string StartTime { get; set; }

        [XmlElement(ElementName = "endtime")]
        public string EndTime { get; set; }
    }
}
