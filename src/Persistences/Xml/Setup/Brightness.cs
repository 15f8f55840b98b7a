/*
 * Brightness setting written as a valid attribute and a value element; a new instance is valid at
 * 100, which XmlStringFactory overwrites from the default setting.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Setup
{
    [Serializable]
    public class Brightness : XmlBase
    {
        public Brightness()
        {
            Valid = true;
            Value = 100;
        }

        [XmlAttribute("valid")]
        public bool Valid { get; set; }

        /// <summary>
        /// ブライトネスタグ
        /// </summary>
        [XmlElement("value")]
        public int Value { get; set; }
    }
}
