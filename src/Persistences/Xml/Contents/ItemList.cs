/*
 * XmlSerializer object holding zero or more Item entries, each written as a repeated item element
 * with no wrapping list element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Contents
{   
    [Serializable]
    public class ItemList : XmlBase
    {
        public ItemList()
        {
            Items = new List<Item>();
        }

        [XmlElement(ElementName = "item")]
        public List<Item> Items { get; set; }
    }
}
