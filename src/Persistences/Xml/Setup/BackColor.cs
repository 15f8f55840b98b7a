/*
 * Background colour setting serialized with a valid attribute and red, green and blue elements; a
 * new instance is valid with all three channels at zero.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Setup
{   
    [Serializable]
    public class BackColor : XmlBase
    {
        public BackColor()
        {
            Valid = true;
        }

        [XmlAttribute("valid")]
        public bool Valid { get; set; }

        [XmlElement("red")]
        public int Red { get; set; }

        [XmlElement("green")]
        public int Green { get; set; }

        [XmlElement("blue")]
        public int Blue { get; set; }
        
    }
}
