/*
 * Serializable list of DayItem entries; the XmlElement mapping writes each one directly as a
 * repeated item element, and the constructor starts with an empty list so callers can add without
 * a null check.
 */
using SignageWin.Persistences.Xml.Common;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SignageWin.Persistences.Xml
{
    /// <summary>
    /// DayItemList.xml クラスです。
    /// </summary>
    [Serializable]
    public class DayItemList : XmlBase
    {
        /// <summary>
        /// DayItemListを初期化します。
        /// </summary>
        public DayItemList()
        {
            Items = new List<DayItem>();
        }

        /// <summary>
        /// item タグリストです。
        /// </summary>
        [XmlElement(ElementName = "item")]
        public List<DayItem> Items { get; set; }
    }
}
