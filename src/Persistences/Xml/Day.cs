/*
 * Maps a day_NN.list day timetable for XmlSerializer: a version attribute, id, name and update
 * time, plus four lists of the same DayItemList type. These hold general items, audio, brightness
 * and power, and are told apart only by their element names.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml
{
    /// <summary>
    /// 日タイムテーブル (day_NN.list) クラスです。
    /// </summary>
    [XmlRoot("day")]
    [Serializable]
    public class Day : XmlBase
    {
        public Day()
        {
            // All four lists start non-null, so a new day can be filled or serialized without null
            // checks on any of them.
            ItemList = new DayItemList();
            AudioList = new DayItemList();
            BrightnessList = new DayItemList();
            PowerList = new DayItemList();
        }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "id")]
        public string Id { get; set; }

        [XmlElement(ElementName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "update_time")]
        public string UpdateTime { get; set; }

        [XmlElement(ElementName = "item_list")]
        public DayItemList ItemList { get; set; }

        [XmlElement(ElementName = "audio_list")]
        public DayItemList AudioList { get; set; }

        [XmlElement(ElementName = "brightness_list")]
        public DayItemList BrightnessList { get; set; }

        [XmlElement(ElementName = "power_list")]
        public DayItemList PowerList { get; set; }
    }
}
