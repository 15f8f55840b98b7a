/*
 * Describes one entry of a timetable: its kind, the optional content, picture effect and color
 * setting it uses, and the start and end values it covers. Start and end are bounded by Range
 * attributes, Duration is derived from them, and the schedule ID is read through the owning
 * timetable.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// タイムテーブル詳細モデルクラス
    /// </summary>
    [Serializable]
    public class TimeTableDetail : EntityBase
    {
        /// <summary>
        /// ID
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// タイムテーブルID
        /// </summary>
        public int TimeTableId { get; set; }
        /// <summary>
        /// コンテンツID
        /// </summary>
        public int? ContentId { get; set; }
        /// <summary>
        /// 画像効果ID
        /// </summary>
        public int? PictureEffectId { get; set; }
        /// <summary>
        /// 色設定ID
        /// </summary>
        public int? ColorSettingId { get; set; }
        /// <summary>
        /// タイムテーブル詳細タイプ
        /// </summary>
        public TimeTableDetailTypes TimeTableDetailType { get; set; }
        /// <summary>
        /// 開始時間
        /// </summary>
        [Range(0, 86399)]
        public int StartTime { get; set; }

        /// <summary>
        /// 終了時間
        /// </summary>
        [Range(1, 86400)]
        public int EndTime { get; set; }
        /// <summary>
        /// 表示時間
        /// </summary>
        public int Duration
        {
            get
            {
                // Computed on every read and never stored: a start of 3600 and an end of 5400 give
                // 1800. Nothing here keeps EndTime above StartTime, so a reversed pair gives a
                // negative value.
                return this.EndTime - this.StartTime;
            }
        }
        /// <summary>
        /// Relation
        /// <summary>
        public virtual TimeTable TimeTable { get; set; }
        /// <summary>
        /// Relation
        /// <summary>
        public virtual Content Content { get; set; }
        /// <summary>
        /// Relation
        /// <summary>
        public virtual PictureEffect PictureEffect { get; set; }
        /// <summary>
        /// Relation
        /// <summary>
        public virtual ColorSetting ColorSetting { get; set; }

        /// <summary>
        /// スケジュールIDを取得します。
        /// </summary>
        /// <returns></returns>
        public override int GetScheduleId()
        {
            // Needs the TimeTable navigation to be set or loadable. A timetable with no schedule
            // gives 0, the same as TimeTable.GetScheduleId.
            if (this.TimeTable.ScheduleId == null) return 0;
            return (int)this.TimeTable.ScheduleId;
        }

        /// <summary>
        /// この実装は常に例外をスローします。
        /// </summary>
        /// <returns></returns>
        public override string GetTypeString()
        {
            throw new NotImplementedException();
        }
    }
}
