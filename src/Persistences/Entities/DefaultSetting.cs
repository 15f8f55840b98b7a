using System;
using SignageWin.IO;
using System.ComponentModel.DataAnnotations;

namespace SignageWin.Persistences.Entities
{
    [Serializable]
    public class DefaultSetting : EntityBase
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
        /// バックグラウンドボイス有効無効フラグ
        /// </summary>
        public bool EnableBackGroundMusic { get; set; }

        /// <summary>
        /// バックグラウンドボイスID(FK)
        /// </summary>
        public int? BackGroundMusicId { get; set; }

        /// <summary>
        /// 元のバックグラウンドボイス
        /// </summary>
        public string OriginalBackGroundMusic { get; set; }

        /// <summary>
        /// エフェクト有効無効フラグ
        /// </summary>
        public bool EnablePictureEffect { get; set; }

        /// <summary>
        /// エフェクトID(FK)
        /// </summary>
        public int? PictureEffectId { get; set; }

        /// <summary>
        /// カラー設定ID(FK)
        /// </summary>
        public int? ColorSettingId { get; set; }

        /// <summary>
        /// 明るさ
        /// </summary>
        public int Brightness { get; set; }

        /// <summary>
        /// 電源再開プログラム
        /// </summary>
        public bool PowerResumeOption { get; set; }

        /// <summary>
        /// ライブ再開プログラム
        /// </summary>
        public bool ContentResumeOption { get; set; }

        /// <summary>
        /// 静止画持続時間
        /// </summary>
        [Range(0, 86400)]
        public int PicturePlayTime { get; set; }

        /// <summary>
        /// ライブ持続時間
        /// </summary>
        [Range(0, 86400)]
        public int ExternalInputPlayTime { get; set; }

        /// <summary>
        /// 明るさ持続時間
        /// </summary>
        [Range(0, 86400)]
        public int BrightnessPlayTime { get; set; }

        /// <summary>
        /// 電源持続時間
        /// </summary>
        [Range(0, 86400)]
        public int PowerPlayTime { get; set; }

        /// <summary>
        /// バックグラウンド音楽ID基本データ
        /// </summary>
        public virtual Audio BackGroundMusic { get; set; }

        /// <summary>
        /// 色設定基本データ
        /// </summary>
        public virtual ColorSetting ColorSetting { get; set; }

        /// <summary>
        /// ピクチャーエフェクト基本データ
        /// </summary>
        public virtual PictureEffect PictureEffect { get; set; }

        /// <summary>
        /// スケジュールID(スケジュール設定情報)
        /// </summary>
        public virtual Schedule Schedule { get; set; }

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
            return SignagePath.Combine(this.ScheduleId == null ? "0" : this.ScheduleId.Value.ToString(),"setup", @"DefaultInfo.xml");
        }
    }
}
