/*
 * Colour setting with a valid attribute and an id element; a new instance is valid with id 1, kept
 * when no colour id is supplied.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Setup
{   
    [Serializable]
    public class Color : XmlBase
    {
        public Color()
        {
            Valid = true;
            Id = 1;
        }

        [XmlAttribute("valid")]
        public bool Valid { get; set; }

        [XmlElement("id")]
        public int Id { get; set; }
    }
}
