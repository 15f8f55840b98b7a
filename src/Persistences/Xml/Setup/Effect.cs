/*
 * Picture effect setting with a valid attribute and a type element; a new instance is valid with
 * type off.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Setup
{
    [Serializable]
    public class Effect : XmlBase
    {
        public Effect()
        {
            Valid = true;
            Type = "off";
        }

        [XmlAttribute("valid")]
        public bool Valid { get; set; }

        [XmlElement("type")]
        public string Type { get; set; }

    }
}
