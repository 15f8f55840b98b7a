/*
 * Background music setting with a valid attribute and a url element; a new instance is valid with
 * an empty url, which still serializes as an empty element.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Setup
{   
    [Serializable]
    public class BackMusic : XmlBase
    {
        public BackMusic()
        {
            Valid = true;
            Url = string.Empty;
        }

        [XmlAttribute("valid")]
        public bool Valid { get; set; }

        /// <summary>
        /// 背景ミュージックタグ
        /// </summary>
        [XmlElement("url")]
        public string Url { get; set; }
        
    }
}
