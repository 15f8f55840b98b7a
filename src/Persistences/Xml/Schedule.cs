/*
 * Maps a date .sch schedule: a version attribute and id, day and item_info elements, all strings.
 * When RegScheduleInfoXml nests this class as a list item, its XmlRoot does not apply.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml
{
    /// <summary>
    /// 日付指定のスケジュール (日付.sch) クラスです。
    /// </summary>
    [XmlRoot("schedule")]
    [Serializable]
    public class Schedule : XmlBase
    {
        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "id")]
        public string Id { get; set; }

        [XmlElement(ElementName = "day")]
        public string Day { get; set; }

        [XmlElement(ElementName = "item_info")]
        public string ItemInfo { get; set; }
    }
}
