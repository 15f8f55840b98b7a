/*
 * Maps an external-input .info item for XmlSerializer, with version and type as attributes and
 * label, thumbnail, live type and duration as elements. Unlike ContentsBase, it has no id, url or
 * original element.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Contents
{
    /// <summary>
    /// 外部入力コンテンツの .info クラスです。
    /// </summary>
    [XmlRoot("item")]
    [Serializable]
    public class Live : XmlBase
    {
        public Live()
        {
            // XmlSerializer runs this constructor before it fills the properties, so a file's own
            // type attribute overrides this value, while a new instance serializes as live.
            Type = XmlDefinition.CONTENTS_TYPE_LIVE;
        }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlElement(ElementName = "label")]
        public string Label { get; set; }

        [XmlElement(ElementName = "thumbnail")]
        public string Thumbnail { get; set; }

        [XmlElement(ElementName = "live_type")]
        public string LiveType { get; set; }

        [XmlElement(ElementName = "duration")]
        public string Duration { get; set; }
    }
}
