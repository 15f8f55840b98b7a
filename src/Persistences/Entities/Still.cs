/*
 * Describes a still image content whose stored file name is rewritten into a per-schedule location
 * once the schedule is known; its info and thumbnail paths are derived from that name.
 * SetScheduleId is the step that changes state, so paths read after it point into that schedule's
 * folders. Originals get their own info and thumbnail paths, while other stills fall back to the
 * base rules.
 */
using System;
using SignageWin.IO;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// 静止画モデルクラス
    /// </summary>
    [Serializable]
    public class Still : Content
    {
        /// <summary>
        /// ファイルパス
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// ファイルサイズ
        /// </summary>
        public long FileSize { get; set; }
        /// <summary>
        /// オリジナルフラグ
        /// </summary>
        public bool Original { get; set; }
        /// <summary>
        /// 作成日
        /// </summary>
        public string CreatedAt { get; set; }
        /// <summary>
        /// 更新日
        /// </summary>
        public string UpdatedAt { get; set; }

        /// <summary>
        /// ファイルネームを取得します。
        /// </summary>
        /// <returns></returns>
        public override string GetFileName()
        {
            return FileName;
        }
        /// <summary>
        /// ファイル情報として構成している<TypeString />を取得します。
        /// </summary>
        /// <returns>XMLファイルの属性値を返します。</returns>
        public override string GetTypeString()
        {
            return "still";
        }

        /// <summary>
        /// XMLファイルドキュメントに記載するスケジュールIDを設定します。
        /// </summary>
        /// <param name="ScheduleId"></param>
        public override void SetScheduleId(int ScheduleId)
        {
            base.SetScheduleId(ScheduleId);
            // Only the last part of the current name is kept. A name of C:\media\a.jpg with
            // schedule 3 becomes a path combined from 3, contents, still and a.jpg, and calling
            // this again with another ID moves the file to that schedule without nesting folders.
            FileName = SignagePath.Combine(
                ScheduleId.ToString(), "contents", "still", System.IO.Path.GetFileName(FileName));
        }

        /// <summary>
        /// 当該エンティティのファイル出力先を取得します。
        /// </summary>
        /// <returns>ファイル出力先を返します。</returns>
        public override string GetXmlFilePath()
        {
            if (this.IsOriginal == true)
            {
                // The info file is named after the image without its extension, so a.jpg gives
                // a.info in the schedule's info/contents/still folder.
                return SignagePath.Combine(
                    ScheduleId.HasValue ? ((int)ScheduleId).ToString() : "0",
                         "info", "contents", this.GetTypeString(), 
                System.IO.Path.GetFileNameWithoutExtension(GetFileName()) + ".info");

            }
            else
            {
                return base.GetXmlFilePath();
            }
        }

        /// <summary>
        /// 当該エンティティのサムネイルファイル出力先を取得します。
        /// </summary>
        /// <returns>ファイル出力先を返します。</returns>
        public override string GetThumbnailFilePath()
        {
            if (this.Original)
            {
                // The thumbnail name drops the image's extension and always ends in .jpg, so a.png
                // gives a.jpg in the schedule's thumbnail/still folder.
                return SignagePath.Combine(this.GetScheduleId().ToString(), "thumbnail", this.GetTypeString(), 
                    System.IO.Path.GetFileNameWithoutExtension(GetFileName()) + ".jpg");
            }
            else
            {
                return base.GetThumbnailFilePath();
            }
        }
    }
}
