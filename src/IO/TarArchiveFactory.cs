/*
 * Splits a list of files into one or more tar archive plans so that each plan's estimated tar size
 * stays within a size limit read from the application settings, then attaches an XML manifest to
 * each plan. CreateArchive walks the contents in order and estimates each entry as one 512-byte
 * header plus its data rounded up to whole 512-byte blocks. It starts a new plan when the next
 * entry would push the running total past the limit. TarContent carries each file's size and path
 * and derives the entry name inside the archive from where the file sits under the application's
 * storage roots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.IO;
using System.Configuration;
using System.Xml.Linq;

namespace SignageWin.IO {
    /// <summary>
    /// TarArchiveFactory です。
    /// </summary>
    /// <versio n="1.1.0.0" date="2013/12/25">[added] : クラスを新規作成。</versio>
    public class TarArchiveFactory {
        /// <summary>
        /// tarブロックサイズです。
        /// </summary>
        private static int BlockSize = 512;

        /// <summary>
        /// tarエントリヘッダサイズです。
        /// </summary>
        private static int HeaderSize = 512;

        /// <summary>
        /// tar.gzに固める際の、最大サイズです。
        /// 設定ファイルの"LimitTarFileSize"の値を使用します。
        /// </summary>
        private static long MaxSize = Int64.Parse(ConfigurationManager.AppSettings["LimitTarFileSize"]);

        /// <summary>
        /// TarArchiveインスタンスを指定ファイル数で1個ずつ生成します。
        /// </summary>
        /// <param name="TarFilePrefix">拡張子を除いた投写ファイル名。</param>
        /// <param name="OutputDateTime">出力日付。</param>
        /// <param name="Contents">コンテンツリスト。</param>
        /// <returns>TarArchiveインスタンスのコレクション。</returns>
        public static List<TarArchive> CreateArchive(string TarFilePrefix, DateTime OutputDateTime, IList<TarContent> Contents) {
            // Holds the finished plans in order; the manifest numbering below depends on this
            // order.
            List<TarArchive> tarFiles = new List<TarArchive>();
            long currentFileSize = 0;

            // One plan is always open; it is added to the list only when it fills up or after the
            // loop.
            TarArchive tarArchive = new TarArchive();

            for (int i = 0; i < Contents.Count; i++)
            {
                // Rounds the data size up to whole tar blocks: a 1000-byte file gives 1000/512 = 1
                // plus 1 for the 488-byte remainder, so 2 blocks, and a 1024-byte file gives
                // exactly 2 with no extra.
                long consumeBlockSize = 0;
                consumeBlockSize += Contents[i].FileSize / BlockSize;
                if (Contents[i].FileSize % BlockSize > 0) consumeBlockSize++;

                // The non-empty test means a file larger than the limit on its own still gets a
                // plan, alone, instead of an empty plan being emitted. With a 1000-byte file
                // (header 512 + 1024 = 1536 bytes), a plan already holding 9000 bytes is closed if
                // the limit is 10000.
                if (tarArchive.Contents.Count() > 0 && currentFileSize + TarArchiveFactory.HeaderSize + BlockSize * consumeBlockSize > MaxSize)
                {
                    //tarファイルのサイズを超えている場合は、ファイル作成
                    tarFiles.Add(tarArchive);
                    // The size counter restarts for the fresh plan; the current file's size is
                    // added just below.
                    currentFileSize = 0;
                    tarArchive = new TarArchive();
                }

                //作成予定ファイルに追加
                tarArchive.Contents.Add(Contents[i]);
                // A 1000-byte file adds 512 + 512 * 2 = 1536 to the estimate.
                currentFileSize += TarArchiveFactory.HeaderSize + BlockSize * consumeBlockSize;
            }

            // Adds the last open plan. With empty input nothing is added, so the method returns an
            // empty list and no manifest is built.
            if (tarArchive.Contents.Count() > 0)
            {
                //最後のファイルを追加
                tarFiles.Add(tarArchive);
            }

            // Manifests are built only after all plans exist, because each one records the total
            // plan count and whether it is the last.
            for (int i = 0; i < tarFiles.Count; i++) {
                // The seq element is the 1-based position, except that the final plan gets "last":
                // three plans give "1", "2", "last", and a single plan gets "last". The start
                // element joins the prefix, "_all_" and the output time as yyyyMMddHHmmss.
                tarFiles[i].BackupInfo = new XDocument(
                    new XDeclaration("1.0", "utf-8", null),
                    new XElement("backup_info",
                        new XElement("start", TarFilePrefix + "_all_" + OutputDateTime.ToString("yyyyMMddHHmmss")),
                        new XElement("mode", "backup_all"),
                        new XElement("pjid", TarFilePrefix),
                        new XElement("target_week"),
                        new XElement("id"),
                        new XElement("file_list", from a in tarFiles[i].Contents select new XElement("file", a.EntryPath)),
                        new XElement("seq", i.Equals(tarFiles.Count - 1) ? "last" : (i + 1).ToString()),
                        new XElement("total_count", tarFiles.Count)
                    )
                );
            }

            return tarFiles;
        }

    }

    /// <summary>
    /// tar.gz内に格納するコンテンツです。
    /// </summary>
    /// <versio n="1.1.0.0" date="2013/12/25">[added] : クラスを新規作成。</versio>
    public class TarContent {

        /// <summary>
        /// Xml拡張子一覧です。
        /// </summary>
        private IList<string> xmlExtensions = new List<string>()
        {
            //Xml拡張子
            ".info",
            ".list",
            ".xml",
            ".sch"
        };
        
        /// <summary>
        /// バックアップ対象ファイルのサイズ(バイト)を取得/設定します。
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// バックアップ対象ファイルのファイルパスを取得/設定します。
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// TarEntry名を新規生成して返却します。
        /// </summary>
        public string EntryPath {
            // Recomputed on every read. The entry name depends on the file extension and on the
            // configured storage roots at the time of the call.
            get {
                string extension = Path.GetExtension(FilePath);
                string outPath = SignagePath.ConvertToSignagePath(FilePath);

                // The extension match ignores case, so ".XML" and ".xml" both take the first
                // branch.
                if (xmlExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                {
                    // Strips the tmp\output root and one more character for the separator, leaving
                    // the path relative to that root.
                    return outPath.Substring(SignagePath.Combine(SignageWin.Persistences.Storage.SignageExeRoot, "tmp", "output").Length + "\\".Length);
                }
                else {
                    // Strips the storage root joined with the relative path, plus one separator
                    // character.
                    outPath = outPath.Substring(SignagePath.Combine(
                        SignageWin.Persistences.Storage.StorageRootPath, SignageWin.Persistences.Storage.RelativePath).Length + "\\".Length);
                    // Drops everything up to and including the first '/'. If there is no '/',
                    // IndexOf returns -1 and Substring(0) keeps the whole string.
                    outPath = outPath.Substring(outPath.IndexOf('/') + 1);
                }

                return outPath;
            }
        }
    }

}
