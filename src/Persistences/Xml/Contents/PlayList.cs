/*
 * Maps a .list play list whose root is playlist. Its version is an attribute; its id, name, update
 * time and duration are string elements, and its items are nested under item_list.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Contents
{
    /// <summary>
    /// 再生リスト (.list) クラスです。
    /// </summary>
    [XmlRoot("playlist")]
    [Serializable]
    public class PlayList : XmlBase
    {
        public PlayList()
        {
            // The list starts non-null, so items can be added to a new play list without a null
            // check.
            ItemList = new ItemList();
        }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "id")]
        public string Id { get; set; }

        [XmlElement(ElementName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "update_time")]
        public string UpdateTime { get; set; }

        [XmlElement(ElementName = "duration")]
        public string Duration { get; set; }

        [XmlElement(ElementName = "item_list")]
        public ItemList ItemList { get; set; }
    }
}
