/*
 * Maps a power .info item for XmlSerializer, with version and type as attributes and label,
 * thumbnail, duration and original as string elements. It has no id or url element.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Contents
{
    /// <summary>
    /// 電源コンテンツの .info クラスです。
    /// </summary>
    [XmlRoot("item")]
    [Serializable]
    public class Power : XmlBase
    {
        public Power()
        {
            // XmlSerializer runs this constructor before it fills the properties, so a file's own
            // type attribute overrides this value, while a new instance serializes as power.
            Type = XmlDefinition.CONTENTS_TYPE_POWER;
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

        [XmlElement(ElementName = "original")]
        public string Original { get; set; }
    }
}
