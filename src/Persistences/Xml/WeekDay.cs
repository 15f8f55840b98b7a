/*
 * Maps a weekday .sch file with version, id and item_info. The weekday itself is not stored in the
 * XML, so it is recovered from the file name after loading.
 */
using System;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml
{
    /// <summary>
    /// 曜日のスケジュール (曜日名.sch) クラスです。
    /// </summary>
    [XmlRoot("weekday")]
    [Serializable]
    public class WeekDay : XmlBase
    {
        private static readonly string[] WeekdayNames = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "id")]
        public string Id { get; set; }

        [XmlElement(ElementName = "item_info")]
        public string ItemInfo { get; set; }

        /// <summary>
        /// 0(日曜)～6(土曜)。ファイル名から決まるため XML には出力しない。
        /// </summary>
        [XmlIgnore]
        public string WeekId { get; set; }

        /// <summary>
        /// "Sunday" 等のファイル名(拡張子なし)から WeekId を設定します。
        /// </summary>
        public void SetWeekIdFromFileName(string fileName)
        {
            // Matches the name case-insensitively against the Sunday-first array and stores the
            // index as text; for example, "tuesday" gives "2". A name that matches nothing,
            // including null, gives "-1".
            WeekId = Array.FindIndex(WeekdayNames, n => n.Equals(fileName, StringComparison.OrdinalIgnoreCase)).ToString();
        }
    }
}
