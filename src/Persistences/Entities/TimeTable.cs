/*
 * Holds a named timetable that may belong to a schedule, together with its detail rows and its
 * links to schedule runs, and maps it to its exported day list file. A missing schedule ID is
 * treated as schedule 0, both by GetScheduleId and in the file path, so unassigned timetables land
 * in folder 0.
 */
using System;
using System.Collections.Generic;
using SignageWin.IO;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// タイムテーブルモデルクラス
    /// </summary>
    [Serializable]
    public class TimeTable : EntityBase
    {
        /// <summary>
        /// ID
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 更新日
        /// </summary>
        public string UpdatedAt { get; set; }
        /// <summary>
        /// スケジュールID
        /// </summary>
        public int? ScheduleId { get; set; }
        /// <summary>
        /// Relation
        /// <summary>
        public virtual Schedule Schedule { get; set; }
        /// <summary>
        /// シーケンス番号
        /// </summary>
        public string SequenceNumber { get; set; }
        /// <summary>
        /// オリジナルデータ
        /// </summary>
        public string OriginalXml{ get; set; }
        /// <summary>
        /// Relation
        /// <summary>
        public virtual ICollection<TimeTableDetail> TimeTableDetails { get; set; }
        /// <summary>
        /// Relation
        /// <summary>
        public virtual ICollection<ScheduleTimeTable> ScheduleTimeTables { get; set; }

        /// <summary>
        /// スケジュールIDを取得します。
        /// </summary>
        /// <returns></returns>
        public override int GetScheduleId()
        {
            // A timetable without a schedule reports 0 instead of failing on the cast below.
            if (ScheduleId == null) return 0;
            return (int)ScheduleId;
        }

        /// <summary>
        /// 当該エンティティのファイル出力先を取得します。
        /// </summary>
        /// <returns>ファイル出力先を返します。</returns>
        public override string GetXmlFilePath()
        {
            // SequenceNumber is a string, so it goes into the name as stored. Schedule 5 with
            // sequence 03 gives a path combined from 5, info, day and day_03.list.
            return SignagePath.Combine(
                ScheduleId.HasValue ? ScheduleId.ToString() : "0",
                "info", "day",
                    string.Format("day_{0:D2}.list", SequenceNumber));
        }

        /// <summary>
        /// ファイル情報として構成している<TypeString />を取得します。
        /// </summary>
        /// <returns>XMLファイルの属性値を返します。</returns>
        public override string GetTypeString()
        {
            return "day";
        }
    }
}
