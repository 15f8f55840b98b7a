/*
 * Brightness content entity storing a percentage from 0 to 100 and an Original flag, with helpers
 * that place its file and thumbnail under a schedule-specific folder. GetThumbnailFilePath
 * rewrites the stored Thumbnail so its first segment is the current schedule id.
 * GetCopyToThumbnailFilePath builds the destination for copying a thumbnail into this schedule.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.ComponentModel.DataAnnotations;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// 明るさモードコンテンツを表します。
    /// </summary>
    [Serializable]
    public class Brightness : Content
    {
        /// <summary>
        /// オリジナルファイル
        /// </summary>
        public bool Original { get; set; }

        /// <summary>
        /// 明るさモード
        /// </summary>
        [RangeAttribute(0, 100)]
        public int Percentage { get; set; }

        /// <summary>
        /// コンテンツファイルのフルパスを取得します。
        /// </summary>
        /// <returns>コンテンツファイルのフルパス</returns>
        public override string GetFileName()
        {
            // A null ScheduleId gives an empty string here, which Path.Combine skips, so the
            // schedule segment is dropped instead of becoming 0 as in the thumbnail methods.
            return Path.Combine(Storage.StorageRootPath,
                                Storage.RelativePath,
                                ScheduleId.ToString(),
                                "contents",
                                "brightness",
                                Name);
        }

        /// <summary>
        /// コンテンツの種類の文字列表現を取得します。
        /// </summary>
        /// <returns>コンテンツの種類の文字列表現</returns>
        public override string GetTypeString()
        {
            return "brightness";
        }

        /// <summary>
        /// サムネイルファイルへのパスを返します。
        /// </summary>
        /// <returns></returns>
        public override string GetThumbnailFilePath()
        {
            // Thumbnail is split on '/', and a numeric first segment is taken as a schedule id.
            var sp = Thumbnail.Split('/').ToList();
            int schedule_id;
            // With ScheduleId 4, 2/thumbnail/brightness/a.png has its 2 replaced by 4, while
            // thumbnail/brightness/a.png gets 4 put in front; a null ScheduleId uses 0 in both
            // cases.
            if (int.TryParse(sp[0], out schedule_id))
            {
                sp[0] = ScheduleId.HasValue ? ScheduleId.ToString() : "0";
            }
            else
            {
                sp.Insert(0, ScheduleId.HasValue ? ScheduleId.ToString() : "0");
            }

            return IO.SignagePath.Combine(sp.ToArray());
        }

        /// <summary>
        /// サムネイルファイルへのパスを返します。
        /// </summary>
        /// <returns></returns>
        public string GetCopyToThumbnailFilePath(string  thumbnail)
        {
            // Only the file name of the given path is kept, so any source folder is dropped:
            // x/y/b.png with ScheduleId 2 gives the parts 2, thumbnail, brightness, b.png.
            var filename = System.IO.Path.GetFileName(thumbnail);
            return IO.SignagePath.Combine(ScheduleId.HasValue ? ScheduleId.Value.ToString() : "0",
                "thumbnail", GetTypeString(), filename);
        }

    }
}
