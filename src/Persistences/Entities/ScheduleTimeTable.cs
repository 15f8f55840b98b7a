/*
 * Records which timetable a schedule runs for a given ScheduleExecute value, keyed on the pair of
 * schedule ID and that value, and gives the window of days over which timetable displays are
 * totalled. The entity is used through its EntityBase overrides: GetScheduleId returns its own
 * schedule ID, and GetXmlFilePath turns the key pair into the location of its exported .sch file.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using SignageWin.IO;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// （当日の）タイムテーブル実行予定モデルクラス
    /// </summary>
    [Serializable]
    public class ScheduleTimeTable : EntityBase
    {
        /// <summary>
        /// スケジュール実行日の書式
        /// </summary>
        public static readonly string ScheduleExecuteDateFormat = "yyyyMMdd";

        /// <summary>
        /// ScheduleID
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        [Column(Order = 0)]
        public int ScheduleId { get; set; }
        
        /// <summary>
        /// TimeTableID
        /// </summary>
        public int TimeTableId { get; set; }
        /// <summary>
        /// スケジュール実行範囲設定
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        [Column(Order = 1)]
        public string ScheduleExecute { get; set; }

        /// <summary>
        /// タイムテーブル表示集計の開始時間
        /// </summary>
        /// <returns></returns>
        public static DateTime GetBeginDisplayDate()
        {
            // Counts back from DateTime.Today, so the window starts at midnight of the local date
            // and covers whole days only.
            return DateTime.Today.AddDays(-84); // 過去12週間分を集計
        }

        /// <summary>
        /// タイムテーブル表示集計の終了時間
        /// </summary>
        /// <returns></returns>
        public static DateTime GetEndDisplayDate()
        {
            // Runs one year ahead of the local date, so together with the start the window spans
            // about fifteen months.
            return DateTime.Today.AddYears(1);
        }

        
        /// <summary>
        /// スケジュール種別
        /// </summary>
        public ScheduleKind ScheduleType { get; set; }
        /// <summary>
        /// Relation
        /// <summary>
        public virtual Schedule Schedule { get; set; }
        /// <summary>
        /// Relation
        /// <summary>
        public virtual TimeTable TimeTable { get; set; }

        /// <summary>
        /// この実装は常に例外をスローします。
        /// </summary>
        /// <returns></returns>
        public override string GetTypeString()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 当該エンティティのファイル出力先を取得します。
        /// </summary>
        /// <returns>ファイル出力先を返します。</returns>
        public override string GetXmlFilePath()
        {
            // The key pair alone fixes the path, so the composite key gives each row its own file.
            // Schedule 5 with ScheduleExecute value x is combined from 5, info, schedule and
            // x.sch.
            return SignagePath.Combine(ScheduleId.ToString(), "info", "schedule", ScheduleExecute + ".sch");
        }
        /// <summary>
        /// スケジュールIDを取得します。
        /// </summary>
        /// <returns></returns>
        public override int GetScheduleId()
        {
            return ScheduleId;
        }
    }
}
