/*
 * Audio content entity whose FileName holds a path relative to the signage storage; the path is
 * rebuilt from the schedule id when the audio is attached to a schedule. Its thumbnail is one
 * shared audio.png per schedule folder, not a per-file image.
 */
using System;
using System.IO;
using SignageWin.IO;
using System.Xml.Serialization;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// オーティオコンテンツを表します。
    /// </summary>
    [Serializable]
    public class Audio : Content
    {
        /// <summary>
        /// 作成日時
        /// </summary>
        public string CreatedAt { get; set; }

        /// <summary>
        /// 更新日時
        /// </summary>
        public string UpdatedAt { get; set; }

        /// <summary>
        /// ファイル名
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// ファイルサイズ
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// コンテンツファイルのフルパスを取得します。
        /// </summary>
        /// <returns>コンテンツファイルのフルパス</returns>
        public override string GetFileName()
        {
            // Returns the stored relative path as is; unlike Brightness and Power, it is not
            // combined with the storage root.
            return FileName;
        }

        /// <summary>
        /// コンテンツの種類の文字列表現を取得します。
        /// </summary>
        /// <returns>コンテンツの種類の文字列表現</returns>
        public override string GetTypeString()
        {
            return "audio";
        }

        /// <summary>
        /// このコンテンツのスケジュール識別子を指定し、値が変更された場合にファイル名情報もそれに
        /// 応じて変更を行います。スケジュールに追加する際のみ用いられるメソッドです。
        /// </summary>
        /// <param name="ScheduleId">スケジュール識別子</param>
        public override void SetScheduleId(int ScheduleId)
        {
            // The base implementation runs first, and then only the file name part of the old path
            // is kept.
            base.SetScheduleId(ScheduleId);

            // FileName 3/contents/audio/song.mp3 set to schedule 7 becomes the parts 7, contents,
            // audio and song.mp3 joined by SignagePath.Combine.
            FileName = SignagePath.Combine(ScheduleId.ToString(), "contents", "audio", Path.GetFileName(FileName));
        }

        /// <summary>
        /// サムネイルファイルへのパスを返します。
        /// </summary>
        /// <returns></returns>
        public override string GetThumbnailFilePath()
        {
            // A null ScheduleId maps to folder 0; every audio item in schedule 5 gets the same
            // parts 5, thumbnail, audio, audio.png.
            return SignagePath.Combine(ScheduleId.HasValue ? ScheduleId.ToString() : "0", "thumbnail", GetTypeString(), "audio.png");
        }
    }
}
