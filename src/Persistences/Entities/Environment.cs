using System;
using SignageWin.IO;
using System.ComponentModel.DataAnnotations;
namespace SignageWin.Persistences.Entities
{
    [Serializable]
    public class Environment : EntityBase
    {
        #region プロパティ

        /// <summary>
        /// ID(PK)
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// スケジュールID
        /// </summary>
        public int? ScheduleId { get; set; }

        /// <summary>
        /// 日付変更時刻
        /// </summary>
        public int DateChangeTime { get; set; }

        /// <summary>
        /// 起動曜日タイプ
        /// </summary>
        public int StartDayOfWeek { get; set; }

        /// <summary>
        /// 起動時刻
        /// </summary>
        [Range(0, 86399)]
        public int StartTime { get; set; }

        /// <summary>
        /// 終了時刻
        /// </summary>
        [Range(0, 86400)]
        public int EndTime { get; set; }

        /// <summary>
        /// スケジュールID(番組スケジュール設定情報)
        /// </summary>
        public virtual Schedule Schedule { get; set; }

        /// <summary>
        /// ロード時間調整オン/オフ
        /// </summary>
        public bool FixableLoadingTime { get; set; }

        #endregion

        /// <summary>
        /// 親クラスのメソッドの実装
        /// コンテンツの種類の文字列を返答します。
        /// </summary>
        /// <returns>null</returns>
        public override string GetTypeString()
        {
            return null;
        }

        /// <summary>
        /// スケジュールID設定 ()
        /// </summary>
        /// <param name="ScheduleId">スケジュールID</param>
        public override void SetScheduleId(int ScheduleId)
        {
            this.ScheduleId = ScheduleId;
            this.Schedule = null;
        }

        /// <summary>
        /// スケジュールID取得
        /// </summary>
        /// <returns>スケジュールID 番組スケジュールIDを指定する</returns>
        public override int GetScheduleId()
        {
            return this.ScheduleId == null ? 0 : this.ScheduleId.Value;
        }

        /// <summary>
        /// XMLファイルパス取得
        /// </summary>
        /// <returns>XMLファイルパス</returns>
        public override string GetXmlFilePath()
        {
            return SignagePath.Combine(this.ScheduleId == null ? "0" : this.ScheduleId.Value.ToString(), "setup", @"EnvironmentInfo.xml");
        }
    }
}
