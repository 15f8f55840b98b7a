using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SignageWin.IO;
using System.IO;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// 全てのコンテンツの親です。
    /// </summary>
    /// <versio n="1.1.0.0" date="2013/12/25">[modified] : コンテンツインフォメーション追加に伴い、
    /// GetContentInformation()削除。</versio>
    /// <versio n="1.1.0.0" date="2013/12/10">[modified] : クラスを抽象クラスに変更。
    /// パスを取得するメソッドをAbstractScheduleエンティティに移動。</versio><versio n="1.1.0.0" date="2013/12/02">
    /// [modified] : ID、スケジュールIDのプロパティをnull許容型に変更。</versio>
    /// <versio n="1.1.0.0" date="2013/11/08">[modified] : 各エンティティに固有の情報を取得するメソッドを作成
    /// </versio>
    /// <versio n="1.1.0.0" date="2013/08/19">[modified] : 各エンティティに固有の情報を取得するメソッドを作成</versio>
    /// <versio n="1.1.0.0" date="2013/08/11">[added] : 必要プロパティの取得/設定を追加</versio>
    /// <versio n="1.0.0.1" date="2013/07/18">[modified] : インターフェースにGetXmlFilePath()追加。</versio>
    /// <versio n="1.0.0.0" date="2013/07/11">[added] : クラスを新規作成。</versio>
    [Serializable]
    public abstract class Content : EntityBase
    {

        /// <summary>
        /// コンテンツID(プライマリキー)を取得/設定します。
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// コンテンツ名を取得/設定します。
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// コンテンツラベルを取得/設定します。
        /// </summary>
        public String Label { get; set; }

        /// <summary>
        /// スケジュールIDを取得/設定します。
        /// </summary>
        public int? ScheduleId { get; set; }

        /// <summary>
        /// 持続時間を取得/設定します。(静止画：1)
        /// </summary>
        [Range(0, 24 * 60 * 60)]
        public int Duration { get; set; }

        /// <summary>
        /// サムネイルを取得/設定します。
        /// </summary>
        public string Thumbnail { get; set; }

        /// <summary>
        /// 対応するスケジュールを返します。
        /// </summary>
        public virtual Schedule Schedule { get; set; }

        /// <summary>
        /// コンテンツ名を返します。
        /// </summary>
        /// <returns>コンテンツ名を返します。</returns>
        public override string GetName() {
            return this.Name;
        }

        /// <summary>
        /// XMLファイルパスを取得します。
        /// ※必要であれば、このメソッドを継承クラスにて上書きします。
        /// </summary>
        /// <returns>XMLファイルパス</returns>
        public override string GetXmlFilePath()
        {
            return SignagePath.Combine(
                ScheduleId.HasValue ? ScheduleId.Value.ToString() : "0",
                "info",
                "contents",
                GetTypeString(),
                Path.GetFileName(GetFileName()) + ".info");
        }

        /// <summary>
        /// サムネイル名を返します。
        /// </summary>
        /// <returns>サムネイル名を返します。</returns>
        public override string GetThumbnail()
        {
            return this.Thumbnail;
        }

        /// <summary>
        /// スケジュールIDを取得します。
        /// </summary>
        /// <returns>スケジュールID。未設定の場合は0。</returns>
        public override int GetScheduleId()
        {
            if (ScheduleId.HasValue)
            {
                return this.ScheduleId.Value;
            }
            return 0;
        }

        /// <summary>
        /// スケジュールIDを設定します。
        /// </summary>
        /// <param name="ScheduleId">スケジュールID</param>
        public override void SetScheduleId(int ScheduleId)
        {
            this.ScheduleId = ScheduleId;

            //PlayListの場合はサムネイルを変更しません。
            if (this is PlayList)
            {
                return;
            }

            if (this is Brightness)
            {
                Brightness Brightness = this as Brightness;
                this.Thumbnail = Brightness.GetCopyToThumbnailFilePath(this.Thumbnail);
                return;
            }

            this.Thumbnail = GetThumbnailFilePath();
        }

        /// <summary>
        /// コンテンツに編集が無かった場合のみTRUEが返却されます。
        /// </summary>
        public bool IsOriginal
        {
            get
            {
                if (this is Power)
                {
                    return true;
                }

                if (this is Live)
                {
                    return true;
                }

                if (this is Brightness)
                {
                    return ((Brightness)this).Original;
                }

                if (this is Still)
                {
                    return ((Still)this).Original;
                }

                return false;
            }
        }
    }
}
