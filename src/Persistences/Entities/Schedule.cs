/*
 * Schedule entity that owns the contents, time tables, schedule-to-time-table rows, outputs and
 * default settings of one schedule, and lists the projectors assigned to it. The Version1 tables
 * declare cascading deletes from Schedules for all of these except Equipments, whose ScheduleId is
 * set to null. It also overrides the EntityBase members used when sending to a player, so a
 * schedule is handled like content: the id is its own Id, the file name is its Name, and the type
 * string is schedule.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// スケジュール情報を表します。
    /// </summary>
    [Serializable]
    public class Schedule : EntityBase
    {
        /// <summary>
        /// 識別子
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 順序番号
        /// </summary>
        public int SequenceNumber { get; set; }

        /// <summary>
        /// スケジュール名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 作成日時
        /// </summary>
        public string CreatedAt { get; set; }

        /// <summary>
        /// 更新日時
        /// </summary>
        public string UpdatedAt { get; set; }

        /// <summary>
        /// コンテンツのコレクションの参照
        /// </summary>
        public virtual ICollection<Content> Contents { get; set; }

        /// <summary>
        /// スケジュール別タイムテーブルのコレクションの参照
        /// </summary>
        public virtual ICollection<ScheduleTimeTable> ScheduleTimeTables { get; set; }

        /// <summary>
        /// 機器設定のコレクションの参照
        /// </summary>
        public virtual ICollection<Equipment> Equipments { get; set; }

        /// <summary>
        /// タイムテーブルのコレクションの参照
        /// </summary>
        public virtual ICollection<TimeTable> TimeTables { get; set; }

        /// <summary>
        /// 出力のコレクションの参照
        /// </summary>
        public virtual ICollection<Output> Outputs { get; set; }

        /// <summary>
        /// スケジュールのデフォルト設定のコレクションの参照
        /// </summary>
        public virtual ICollection<DefaultSetting> DefaultSettings { get; set; }

        /// <summary>
        /// このエンティティのスケジュール識別子を取得します。スケジュールからプレーヤに送信する際のみ用いられるメソッドです。
        /// </summary>
        /// <returns>スケジュール識別子</returns>
        public override int GetScheduleId()
        {
            // Returns its own key directly, with no 0 fallback as in the content-based entities.
            return Id;
        }

        /// <summary>
        /// コンテンツファイルのフルパスを取得します。スケジュールからプレーヤに送信する際のみ用いられるメソッドです。
        /// </summary>
        /// <returns>コンテンツファイルのフルパス</returns>
        public override string GetFileName()
        {
            // Returns Name as is, with no path combination.
            return Name;
        }

        /// <summary>
        /// コンテンツの種類の文字列表現を取得します。スケジュールからプレーヤに送信する際のみ用いられるメソッドです。
        /// </summary>
        /// <returns>コンテンツの種類の文字列表現</returns>
        public override string GetTypeString()
        {
            // Fixed type string that marks this entry as a schedule rather than a content kind.
            return "schedule";
        }
    }
}
