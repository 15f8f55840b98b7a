/*
 * Power mode content entity with only an Original flag; its methods build the file, thumbnail and
 * info file paths, all rooted in the schedule folder. Thumbnail and info paths use the fixed names
 * power.png and power.info, so every power item in a schedule shares them.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using SignageWin.IO;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// パワーモードコンテンツを表します。
    /// </summary>
    [Serializable]
    public class Power : Content
    {
        /// <summary>
        /// オリジナルファイル
        /// </summary>
        public bool Original { get; set; }

        /// <summary>
        /// コンテンツファイルのフルパスを取得します。
        /// </summary>
        /// <returns>コンテンツファイルのフルパス</returns>
        public override string GetFileName()
        {
            // A null ScheduleId gives an empty string here, which Path.Combine skips, so the
            // schedule segment is dropped instead of becoming 0.
            return Path.Combine(Storage.StorageRootPath,
                                Storage.RelativePath,
                                ScheduleId.ToString(),
                                "contents",
                                "power",
                                Name);
        }

        /// <summary>
        /// コンテンツの種類の文字列表現を取得します。
        /// </summary>
        /// <returns>コンテンツの種類の文字列表現</returns>
        public override string GetTypeString()
        {
            return "power";
        }

        /// <summary>
        /// サムネイルファイルへのパスを返します。
        /// </summary>
        /// <returns></returns>
        public override string GetThumbnailFilePath()
        {
            // A null ScheduleId maps to folder 0; schedule 3 gives the parts 3, thumbnail, power,
            // power.png.
            return SignagePath.Combine(ScheduleId.HasValue ? ScheduleId.ToString() : "0", "thumbnail", GetTypeString(), "power.png");
        }

        /// <summary>
        /// 情報ファイルへのパスを返します。
        /// </summary>
        /// <returns></returns>
        public override string GetInformationXmlPath()
        {
            // Schedule 3 gives the parts 3, info, contents, power, power.info.
            return SignagePath.Combine(ScheduleId.HasValue ? ScheduleId.ToString() : "0", "info", "contents", GetTypeString(), "power.info");
        }

        /// <summary>
        /// 情報XMLファイルを含んだフォルダへのパスを返します。
        /// </summary>
        /// <returns></returns>
        public override string GetXmlFilePath()
        {
            // Returns exactly the same path as GetInformationXmlPath.
            return SignagePath.Combine(ScheduleId.HasValue ? ScheduleId.ToString() : "0", "info", "contents", GetTypeString(), "power.info");
        }

    }
}
