/*
 * Root default element combining the background colour, background music, effect, colour,
 * brightness and duration settings under a version attribute. The constructor creates every child,
 * so XmlStringFactory can set their fields in place and the serialized file contains each element
 * even when only the defaults apply.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Setup
{
    [Serializable]
    [XmlRoot("default")]
    public class Default : XmlBase
    {
        public Default()
        {
            Version = string.Empty;
            BackColor = new BackColor();
            BackMiusic = new BackMusic();
            Effect = new Effect();
            Color = new Color();
            Brightness = new Brightness();
            Duration = new Duration();
            Effect = new Effect();
        }

        /// <summary>
        /// Filled by XmlStringFactory from GetVersion for default_info, which gives 1.0.
        /// </summary>
        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "back_color")]
        public BackColor BackColor { get; set; }

        [XmlElement(ElementName = "back_music")]
        public BackMusic BackMiusic { get; set; }

        [XmlElement(ElementName = "effect")]
        public Effect Effect { get; set; }

        [XmlElement(ElementName = "color")]
        public Color Color { get; set; }

        [XmlElement(ElementName = "brightness")]
        public Brightness Brightness { get; set; }

        [XmlElement(ElementName = "duration")]
        public Duration Duration { get; set; }

        
    }
}
