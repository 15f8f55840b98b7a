/*
 * Describes a video content whose file name is moved into a per-schedule location once the
 * schedule is set. Unlike a still, its thumbnail path depends neither on the file nor on an
 * original flag: every video points to one fixed image in its schedule's thumbnail folder.
 */
using System;
using SignageWin.IO;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// 動画モデルクラス
    /// </summary>
    [Serializable]
    public class Video : Content
    {
        /// <summary>
        /// 作成日
        /// </summary>
        public string CreatedAt { get; set; }
        /// <summary>
        /// 更新日
        /// </summary>
        public string UpdatedAt { get; set; }
        /// <summary>
        /// ファイル名
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// ファイルサイズ（バイト）
        /// </summary>
        public long FileSize { get; set; }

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
            return "video";
        }

        /// <summary>
        /// XMLファイルドキュメントに記載するスケジュールIDを設定します。
        /// </summary>
        /// <param name="ScheduleId"></param>
        public override void SetScheduleId(int ScheduleId)
        {
            base.SetScheduleId(ScheduleId);
            // Keeps only the file name part, so C:\media\b.mp4 under schedule 3 becomes a path
            // combined from 3, contents, video and b.mp4.
            FileName = SignagePath.Combine(
                ScheduleId.ToString(), 
                "contents", "video", System.IO.Path.GetFileName(FileName));
        }

        /// <summary>
        /// ビデオは オリジナルがなくてもサムネイルを記載する。
        /// </summary>
        /// <returns></returns>
        public override string GetThumbnailFilePath()
        {
            // Every video of a schedule shares this one path, built from the schedule ID,
            // thumbnail, video and video.png.
            return SignagePath.Combine(ScheduleId.HasValue ? ScheduleId.ToString() : "0", 
                "thumbnail", this.GetTypeString(), "video.png");
        }
    }
}
