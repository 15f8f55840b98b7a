/*
 * Maps the item root of an audio, still image or video .info file to properties for XmlSerializer,
 * with version and type as attributes and the rest as child elements. Every value is kept as a
 * string, so duration and update time are neither parsed nor checked here. Nothing in this class
 * sets Type, unlike Live and Power, whose constructors fill it.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Contents
{
    /// <summary>
    /// 音声・静止画・動画コンテンツの .info クラスです。
    /// </summary>
    [XmlRoot("item")]
    [Serializable]
    public class ContentsBase : XmlBase
    {
        [XmlAttribute("version")]
        public string Version { get; set; }

        /// <summary>
        /// audio / still / video
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlElement(ElementName = "id")]
        public string Id { get; set; }

        [XmlElement(ElementName = "label")]
        public string Label { get; set; }

        [XmlElement(ElementName = "url")]
        public string Url { get; set; }

        [XmlElement(ElementName = "thumbnail")]
        public string Thumbnail { get; set; }

        [XmlElement(ElementName = "duration")]
        public string Duration { get; set; }

        [XmlElement(ElementName = "original")]
        public string Original { get; set; }

        [XmlElement(ElementName = "update_time")]
        public string UpdateTime { get; set; }
    }
}
