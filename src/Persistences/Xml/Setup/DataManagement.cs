/*
 * Serializable record of two setup dates, backup and upload, kept as plain strings in setup_backup
 * and setup_upload elements beside a version attribute. Nothing here parses them, so their layout
 * is whatever the writer supplies; all three start empty.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml.Setup
{
    [Serializable]
    public class DataManagement : XmlBase
    {
        public DataManagement()
        {   
            Version = string.Empty;
            SetupBackup = string.Empty;
            SetupUpload = string.Empty;
        }

        [XmlAttribute("version")]
        public string Version { get; set; }

        /// <summary>
        /// backup日付格納フィールドプロパティです。
        /// </summary>
        [XmlElement(ElementName = "setup_backup")]
        public string SetupBackup { get; set; }

        /// <summary>
        /// upload日付格納フィールドプロパティです。
        /// </summary>
        [XmlElement(ElementName = "setup_upload")]
        public string SetupUpload { get; set; }
    }
}
