/*
 * One entry of a play list: which content plays, at which PlayOrder position, for how many seconds
 * and with which optional picture effect. Duration is limited by its Range attribute to 0 to 86400
 * seconds, which is one day. Name and schedule id are taken from the referenced Content, so
 * Content must be loaded when GetName or GetScheduleId is called.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// 再生リストの明細情報を表します。
    /// </summary>
    [Serializable]
    public class PlayListDetail : EntityBase
    {
        /// <summary>
        /// 識別子
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 再生リスト識別子
        /// </summary>
        public int PlayListId { get; set; }

        /// <summary>
        /// コンテンツ識別子
        /// </summary>
        public int ContentId { get; set; }

        /// <summary>
        /// 再生順番
        /// </summary>
        public int PlayOrder { get; set; }

        /// <summary>
        /// 再生時間
        /// </summary>
        /// <value>単位:秒</value>
        /// <remarks>-1は指定なしでコンテンツ情報から表示時間を取得する。</remarks>
        [RangeAttribute(0, (24 * 60 * 60))]
        public int Duration { get; set; }

        /// <summary>
        /// 画像効果識別子
        /// </summary>
        public int? PictureEffectId { get; set; }

        /// <summary>
        /// 再生リストの参照
        /// </summary>
        [ForeignKey("PlayListId")]
        public virtual PlayList PlayList { get; set; }

        /// <summary>
        /// コンテンツの参照
        /// </summary>
        public virtual Content Content { get; set; }

        /// <summary>
        /// 画像効果情報
        /// </summary>
        public virtual PictureEffect PictureEffect { get; set; }

        /// <summary>
        /// このエンティティのコンテンツ名を取得します。
        /// </summary>
        /// <returns>コンテンツ名</returns>
        public override string GetName()
        {
            // Reads through the Content navigation property; a detail whose Content is null throws
            // NullReferenceException.
            return this.Content.Name;
        }

        /// <summary>
        /// このエンティティのスケジュール識別子を取得します。スケジュールからプレーヤに送信する際のみ用いられるメソッドです。
        /// </summary>
        /// <returns>スケジュール識別子</returns>
        public override int GetScheduleId()
        {
            // Content with no schedule reports 0, the same fallback the content entities use for
            // their thumbnail folders.
            return Content.ScheduleId.HasValue ? Content.ScheduleId.Value : 0;
        }

        /// <summary>
        /// 属する型の文字列を返します。
        /// </summary>
        public override string GetTypeString()
        {
            return Content.GetTypeString();
        }
    }
}
