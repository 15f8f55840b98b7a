/*
 * XML model for a brightness "item". Every field is a string, and the constructor starts each one
 * empty, except Type, which is fixed as "brightness".
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Contents {
    [XmlRoot("item")]
    [Serializable]
    public class Brightness : XmlBase{
        public Brightness() {
            Version = string.Empty;
            Type = "brightness";
            Label = string.Empty;
            Thumbnail = string.Empty;
            Duration = string.Empty;
            BrightnessLevel = string.Empty;
            Original = string.Empty;
        }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlElement(ElementName = "label")]
        public string Label { get; set; }

        [XmlElement(ElementName = "thumbnail")]
        public string Thumbnail { get; set; }

        [XmlElement(ElementName = "duration")]
        public string Duration { get; set; }

        /// <summary>
        /// The factory fills this with the entity's Percentage as text.
        /// </summary>
        [XmlElement(ElementName = "brightness")]
        public string BrightnessLevel { get; set; }

        /// <summary>
        /// The factory writes this as the lowercased text of the entity's Original.
        /// </summary>
        [XmlElement(ElementName = "original")]
        public string Original { get; set; }
        
    }
}
