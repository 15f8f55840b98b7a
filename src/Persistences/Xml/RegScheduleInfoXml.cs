/*
 * Builds the schedule_info parameter: a schedule root holding a schedule_info_list element, in
 * which each Schedule is written as one schedule_info element carrying its version, id, day and
 * item info.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SignageWin.Persistences.Xml.Common;

namespace SignageWin.Persistences.Xml
{
    /// <summary>
    /// RegScheduleInfoIF.php の schedule_info パラメータ (日付ごとのタイムテーブル指定) クラスです。
    /// </summary>
    [XmlRoot("schedule")]
    [Serializable]
    public class RegScheduleInfoXml : XmlBase
    {
        public RegScheduleInfoXml()
        {
            ScheduleItems = new List<Schedule>();
        }

        [XmlArray("schedule_info_list")]
        [XmlArrayItem("schedule_info")]
        public List<Schedule> ScheduleItems { get; set; }
    }
}
