/*
 * Writes the system backup that UploadSystemData restores and ValidateBackupFiles checks. The
 * backup is one uncompressed tar with UTF-8 entry names holding SignageExport.sqlite (an online
 * copy of the live DB), the storage root's PRIVATE tree as "PRIVATE/..." and
 * AllBackupFilesHash.xml (<files><file name=".." hash="lowercase md5"/></files> for every other
 * entry). The tar is cut into <base>.001, <base>.002 ... and an empty <base>.cmt is written last
 * as the commit mark; DividedDmpRestoreFile reads the .cmt first, so it must stay empty. The reply
 * carries the .cmt path, which the page passes on as backup_file_path / upload_file_path.
 */
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Utilities;
using SharpCompress.Common;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// システムデータ(バックアップ)出力
    /// </summary>
    public class OutputSystemData : IBrowserInterface
    {
        /// <summary>　ログ出力                                                                    </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>　分割ファイル1個の既定サイズ(FAT32の4GB制限未満)                              </summary>
        private const long DefaultPartSize = 2L * 1024 * 1024 * 1024;

        /// <summary>
        /// Raised once for each tar entry written in executeOutput: the DB copy, each PRIVATE file
        /// and the hash XML. Request wires it to the progress dialog's ProgressChanged.
        /// </summary>
        delegate void OutputCompleteEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Raised once, only after the .cmt mark has been written; Request wires it to the dialog's
        /// TaskComplete.
        /// </summary>
        delegate void TaskCompleteEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Both handlers are called from the worker task's thread, not from the UI thread.
        /// </summary>
        private OutputCompleteEventHandler OnOutputComplete;

        private TaskCompleteEventHandler OnTaskComplete;

        /// <summary>　キャンセルされたら true - 実処理はファイル毎に確認して中断する               </summary>
        private volatile bool cancelled;

        /// <summary>　書き込んだ出力ファイル - 中止・失敗時の削除に使用                           </summary>
        private readonly List<string> writtenFiles = new List<string>();

        /// <summary>
        /// パラメータ名
        /// </summary>
        private class ParameterName
        {
            /// <summary>
            /// Keys read from the request. Title, caption and cancel_btn_text only change the
            /// progress dialog. A caption or cancel text that is empty, "null" or "undefined" is
            /// ignored, so the page can pass its JavaScript values unchecked.
            /// </summary>
            internal static string OutputPath = "output_path";
            internal static string Title = "title";
            internal static string Caption = "caption";
            internal static string CancelBtnText = "cancel_btn_text";
        }

        /// <summary>
        /// エラーコード
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// Codes sent back in the fail XML. A missing or empty output_path gives
            /// NULL_OUTPUT_PATH, and a folder that does not exist gives INVALID_OUTPUT_PATH.
            /// SHORT_OF_SPACE comes from CheckDriveSpace and PERMISSION_DENIED from an
            /// UnauthorizedAccessException. A cancel gives CANCELLED_OUTPUT_SYSTEM_DATA; a missing
            /// DB or any other exception gives FAILED_OUTPUT_SYSTEM_DATA.
            /// </summary>
            internal static string NullOutputPath = "NULL_OUTPUT_PATH";
            internal static string InvalidOutputPath = "INVALID_OUTPUT_PATH";
            internal static string ShortOfSpace = "SHORT_OF_SPACE";
            internal static string PermissionDenied = "PERMISSION_DENIED";
            internal static string CancelledOutputSystemData = "CANCELLED_OUTPUT_SYSTEM_DATA";
            internal static string FailedOutputSystemData = "FAILED_OUTPUT_SYSTEM_DATA";
        }

        /// <summary>
        /// インターフェース名
        /// </summary>
        public string GetInterfaceName()
        {
            return "OutputSystemDataIF.php";
        }

        /// <summary>
        /// バックアップを output_path に書き出し、成功時は &lt;backup_file_path&gt; に .cmt のパスを返す
        /// </summary>
        public bool Request(string parameters, out string responseXml)
        {
            // Stays true unless one of the catches below sets it false.
            var ret = true;
            try
            {
                Parameter p = new Parameter(parameters);

                ProgressBarDialog pbd = new ProgressBarDialog();
                // The dialog subscribes before any check, so even a request that fails validation
                // has wired this instance to a dialog that is never shown.
                this.OnOutputComplete += pbd.ProgressChanged;
                this.OnTaskComplete += pbd.TaskComplete;

                pbd.StartPosition = FormStartPosition.CenterScreen;

                // All validation happens before anything is written, so when these throw,
                // DeleteWrittenFiles finds nothing to remove.
                if (!p.ContainsKey(ParameterName.OutputPath) || string.IsNullOrEmpty(p[ParameterName.OutputPath]))
                    throw new SignageWinException(ErrorCode.NullOutputPath, parameters);
                string outputPath = p[ParameterName.OutputPath];
                if (!Directory.Exists(outputPath))
                    throw new SignageWinException(ErrorCode.InvalidOutputPath, parameters);

                // 稼働中DBのパス (FormMain と同じ求め方)
                var builder = new SQLiteConnectionStringBuilder(ConfigurationManager.ConnectionStrings["SignageContext"].ConnectionString);
                // DataSource from the connection string is taken relative to the exe folder.
                // Path.Combine returns it unchanged when it is already absolute.
                string dbPath = Path.Combine(Storage.SignageExeRoot, builder.DataSource);
                if (!File.Exists(dbPath))
                    throw new SignageWinException(ErrorCode.FailedOutputSystemData, dbPath);

                // バックアップ対象 : Storage/PRIVATE 以下の全ファイル (エントリ名は "PRIVATE/..." )
                var entries = new List<KeyValuePair<string, FileInfo>>();
                // When the storage root has no PRIVATE folder, the backup holds only the DB and
                // the hash XML.
                var privateDir = new DirectoryInfo(Path.Combine(Storage.StorageRootPath, "PRIVATE"));
                if (privateDir.Exists)
                    CollectFiles(privateDir, "PRIVATE", entries);

                //!! 容量チェック !!! ヘッダ512 + 512単位の本体 + 終端 + DB
                long need = new FileInfo(dbPath).Length + 64 * 1024
                    + entries.Sum(e => 1024 + (e.Value.Length + 511) / 512 * 512);
                // need is a size estimate: the live DB length, 64 KB of slack, and for each file
                // 1024 bytes plus its body rounded up to 512. For example, a 1000-byte file adds
                // 1024 + (1000+511)/512*512 = 1024 + 1024 = 2048, and an empty file adds 1024.
                CheckDriveSpace(outputPath, need, parameters);

                // The local time to the second names every output, e.g. SystemBackup_ plus 14
                // digits, then .001, .002 and .cmt.
                string basePath = Path.Combine(outputPath, "SystemBackup_" + DateTime.Now.ToString("yyyyMMddHHmmss"));

                // This equals the number of OnOutputComplete raises: one for the DB, one per entry
                // and one for the hash XML. With 3 PRIVATE files the maximum is 5.
                pbd.ProgressBarMax = entries.Count + 2;// 2 = DB + ハッシュXML
                // Unlike the caption, the title is taken as given, even when empty.
                pbd.Title = p.ContainsKey(ParameterName.Title) ? p[ParameterName.Title] : pbd.Title;
                if (p.ContainsKey(ParameterName.Caption)
                    && !string.IsNullOrEmpty(p[ParameterName.Caption])
                    && p[ParameterName.Caption] != "null"
                    && p[ParameterName.Caption] != "undefined")
                {
                    pbd.Caption = p[ParameterName.Caption];
                }
                if (p.ContainsKey(ParameterName.CancelBtnText)
                    && !string.IsNullOrEmpty(p[ParameterName.CancelBtnText])
                    && p[ParameterName.CancelBtnText] != "null"
                    && p[ParameterName.CancelBtnText] != "undefined")
                {
                    pbd.CancelBtnText = p[ParameterName.CancelBtnText];
                }

                // ダイアログ表示前に進捗・完了を通知すると、ShowDialog が DialogResult を戻して
                // 閉じられなくなるので、実処理は表示(か表示の失敗)を待ってから始める
                var shown = new ManualResetEventSlim(false);
                // Shown lets the worker start. The worker waits for it because progress sent
                // before the dialog is up would end ShowDialog early.
                pbd.Shown += (s, e) => shown.Set();

                // This task marshals ShowDialog onto FormMain's UI thread with Invoke and blocks
                // until the dialog closes. On Cancel it sets cancelled, which the worker polls.
                // The TaskCanceledException thrown inside Invoke comes back out of Invoke, so this
                // task faults with it. The finally releases the worker even if ShowDialog fails
                // before Shown fires.
                Task<string>[] taskAry = { Task<string>.Factory.StartNew(() =>
                                {
                                    try
                                    {
                                        FormMain.Instance.Invoke(new Action(() =>
                                        {
                                            if (pbd.ShowDialog() == DialogResult.Cancel)
                                            {
                                                cancelled = true;
                                                throw new TaskCanceledException();
                                            }
                                        }));
                                    }
                                    finally
                                    {
                                        shown.Set();
                                    }
                                    return "";
                                }),
                                           Task<string>.Factory.StartNew(() =>
                                           {
                                               // The worker starts only once the dialog is shown or
                                               // its display has failed. Its result is the success
                                               // XML from executeOutput.
                                               shown.Wait();
                                               return this.executeOutput(dbPath, entries, basePath);
                                           })};

                try
                {
                    // WaitAll returns or throws only after both tasks have ended. So when a fault
                    // or cancel reaches the catches below, the worker has stopped writing and its
                    // part files are closed, and DeleteWrittenFiles can remove them.
                    Task.WaitAll(taskAry);
                }
                catch (AggregateException e)
                {
                    // Cancellation wins over any error. Either the flag is set, or some task ended
                    // with TaskCanceledException, including the worker's own check between files.
                    if (cancelled || e.InnerExceptions.Any(ie => ie is TaskCanceledException))
                    {
                        throw new TaskCanceledException();
                    }
                    // 実処理側の例外を優先して返す
                    throw (taskAry[1].Exception ?? e).GetBaseException();
                }

                // On success this is the XML holding backup_file_path, the .cmt path.
                responseXml = taskAry[1].Result;
            }
            catch (SignageWinException e)
            {
                logger.Warn(e.Message, e);
                // Each failure path removes every part and the .cmt written so far, then answers
                // with a fail XML.
                DeleteWrittenFiles();
                ret = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
            }
            catch (TaskCanceledException)
            {
                logger.Info("OutputSystemData cancelled.");
                DeleteWrittenFiles();
                ret = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.CancelledOutputSystemData);
            }
            catch (UnauthorizedAccessException e)
            {
                // For example, an output folder that cannot be written to.
                logger.Warn(e.Message, e);
                DeleteWrittenFiles();
                ret = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.PermissionDenied);
            }
            catch (Exception e)
            {
                // This also covers the IOExceptions raised when a file changes size while being
                // copied or when the parts would exceed 999.
                logger.Warn(e.Message, e);
                DeleteWrittenFiles();
                ret = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FailedOutputSystemData);
            }
            // The reply is logged on success and failure alike.
            logger.Debug(responseXml);
            return ret;
        }

        /// <summary>
        /// 出力実処理 : DB のコピー・PRIVATE 以下・ハッシュXML を tar にして分割出力する
        /// </summary>
        string executeOutput(string dbPath, List<KeyValuePair<string, FileInfo>> entries, string basePath)
        {
            // The GUID keeps concurrent or leftover temp copies apart. The copy is hashed and
            // stored, so the live DB is read only by the SQLite backup.
            string dbCopy = Path.Combine(Path.GetTempPath(), "SignageExport_" + Guid.NewGuid().ToString("N") + ".sqlite");
            try
            {
                // 稼働中のDBを SQLite のオンラインバックアップで一時ファイルへ
                SqliteUtil.DBBackup(dbPath, dbCopy);

                // One file element is collected per entry as it is written, in tar order, starting
                // with the DB.
                var hashes = new XElement("files");
                // The part stream adds each part's path to writtenFiles as it creates it, so a
                // failure in the middle still leaves every part known to DeleteWrittenFiles.
                using (var parts = new PartFileStream(basePath, DefaultPartSize, writtenFiles))
                {
                    // The tar writer is disposed before the part stream, so whatever it writes
                    // while closing still lands in an open part file.
                    using (var tar = new Utf8TarWriter(parts, CompressionType.None))
                    {
                        // The DB is always stored as SignageExport.sqlite, whatever the live file
                        // is called, and its hash is taken from the temp copy.
                        hashes.Add(WriteEntry(tar, "SignageExport.sqlite", new FileInfo(dbCopy)));
                        OnOutputComplete(this, EventArgs.Empty);

                        foreach (var entry in entries)
                        {
                            // Cancel is checked only between PRIVATE files. The DB copy and the
                            // hash XML run to the end once started.
                            if (cancelled)
                                throw new TaskCanceledException();
                            hashes.Add(WriteEntry(tar, entry.Key, entry.Value));
                            OnOutputComplete(this, EventArgs.Empty);
                        }

                        // ハッシュXMLは書き込み時に計算した値から作る
                        byte[] xml;
                        using (var ms = new MemoryStream())
                        {
                            new XDocument(new XDeclaration("1.0", "utf-8", null), hashes).Save(ms);
                            xml = ms.ToArray();
                        }
                        // The hash XML is written with the current time and is not listed in
                        // itself.
                        tar.Write("AllBackupFilesHash.xml", new MemoryStream(xml), DateTime.Now);
                        OnOutputComplete(this, EventArgs.Empty);
                    }
                }

                // 完了の印 : 空の .cmt (復元側はこれを選ばせ、先頭に結合するので中身は空)
                string cmtPath = basePath + ".cmt";
                // The .cmt goes into writtenFiles before it is created. If a cancel is only
                // noticed in Request after this method has finished, the mark is deleted along
                // with the parts.
                writtenFiles.Add(cmtPath);
                // The file stays empty because the restore side reads the .cmt first and joins it
                // at the head.
                File.WriteAllBytes(cmtPath, new byte[0]);

                // Raised only on this success path.
                OnTaskComplete(this, EventArgs.Empty);
                return ResponseWebIFXmlFactory.CreateSuccessXml(new XElement("backup_file_path", cmtPath));
            }
            finally
            {
                try
                {
                    // The temp copy is removed on success, failure and cancel alike. A failed
                    // delete is only logged so it cannot hide the real outcome.
                    File.Delete(dbCopy);
                }
                catch (Exception e)
                {
                    logger.Info(e.Message);
                }
            }
        }

        /// <summary>
        /// 1ファイルを tar に書き込み、同時に計算した MD5 (小文字16進) を file 要素で返す
        /// </summary>
        private static XElement WriteEntry(Utf8TarWriter tar, string name, FileInfo file)
        {
            // The MD5 is computed by the CryptoStream while the tar writer reads, so each file is
            // read from disk once for both copy and hash.
            using (var md5 = MD5.Create())
            using (var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var cs = new CryptoStream(fs, md5, CryptoStreamMode.Read))
            {
                // The length is captured once, before reading, and is the size the tar header
                // gets. FileShare.ReadWrite lets files other processes have open still be read.
                long length = fs.Length;
                tar.Write(name, cs, file.LastWriteTime, length);
                // If the read ended anywhere but the header length, the entry would not match its
                // header. For example, a 10,000-byte file cut to 8,000 during the copy stops at
                // 8,000 and fails the backup.
                if (fs.Position != length)
                    throw new IOException("File changed while writing the backup: " + file.FullName);
                // BitConverter gives "0A-1B-..."; dropping the dashes and lowercasing yields the
                // 32-character lowercase hex form the backup checker compares.
                string hash = BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
                return new XElement("file", new XAttribute("name", name), new XAttribute("hash", hash));
            }
        }

        /// <summary>
        /// dir 以下のファイルを "prefix/サブフォルダ/名前" の形で集める
        /// </summary>
        private static void CollectFiles(DirectoryInfo dir, string prefix, List<KeyValuePair<string, FileInfo>> entries)
        {
            // Files come first, then sub folders depth-first, each in ordinal name order, so the
            // tar order is stable. Upper case sorts before lower case, and names always use "/".
            // Empty folders produce no entry.
            foreach (var file in dir.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal))
                entries.Add(new KeyValuePair<string, FileInfo>(prefix + "/" + file.Name, file));
            foreach (var sub in dir.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal))
                CollectFiles(sub, prefix + "/" + sub.Name, entries);
        }

        /// <summary>
        /// 出力先ドライブの空き容量を確認する (ドライブ情報が取れないパスは確認しない)
        /// </summary>
        private static void CheckDriveSpace(string outputPath, long need, string errorMessage)
        {
            DriveInfo drive;
            try
            {
                // The root of the output folder picks the drive, so a sub folder of D:\ is checked
                // against D:.
                drive = new DriveInfo(new DirectoryInfo(outputPath).Root.FullName);
                // A drive that is not ready is not checked; the write itself will fail later if
                // there is a problem.
                if (!drive.IsReady)
                    return;
            }
            catch (ArgumentException)
            {
                return;// UNC パスなど
            }
            // Exactly need bytes free still fails: with need 2048 and 2048 bytes free, the backup
            // is refused.
            if (drive.AvailableFreeSpace <= need)
                throw new SignageWinException(ErrorCode.ShortOfSpace, errorMessage);
        }

        /// <summary>
        /// 中止・失敗時に書きかけの出力ファイルを削除する
        /// </summary>
        private void DeleteWrittenFiles()
        {
            // Each file is deleted on its own, so one locked part does not stop the rest. The list
            // is not cleared, so files from earlier runs on the same instance are retried.
            foreach (var file in writtenFiles)
            {
                try
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
                catch (Exception e)
                {
                    logger.Info(e.Message);
                }
            }
        }

        /// <summary>
        /// 書き込みを &lt;base&gt;.001, .002 ... に partSize ずつ振り分ける書き込み専用ストリーム
        /// </summary>
        private class PartFileStream : Stream
        {
            private readonly string basePath;
            private readonly long partSize;
            private readonly List<string> written;
            /// <summary>
            /// The part open for writing, or null before the first write and after Dispose.
            /// </summary>
            private FileStream current;
            /// <summary>
            /// Bytes written to the current part; when it reaches partSize the next write opens a
            /// new part.
            /// </summary>
            private long currentLength;
            /// <summary>
            /// Total bytes over all parts; backs Length and Position.
            /// </summary>
            private long total;

            internal PartFileStream(string basePath, long partSize, List<string> written)
            {
                this.basePath = basePath;
                this.partSize = partSize;
                this.written = written;
            }

            /// <summary>
            /// Splits one write across parts as needed. For example, with 100 bytes left in the
            /// current part, a 300-byte write puts 100 there, opens the next part and writes 200. A
            /// new part opens only when data arrives, so no empty trailing part is made.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                while (count > 0)
                {
                    if (current == null || currentLength >= partSize)
                    {
                        if (current != null)
                            current.Dispose();
                        // Suffixes are three digits, so .999 is the last. written.Count is the
                        // number of parts so far, because nothing else is added to the shared list
                        // while the stream is open.
                        if (written.Count >= 999)
                            throw new IOException("Too many backup parts.");
                        string path = string.Format("{0}.{1:D3}", basePath, written.Count + 1);
                        // The path is recorded before the file is created, so cleanup also covers
                        // a part whose creation or first write failed. FileMode.Create overwrites
                        // a file with the same name.
                        written.Add(path);
                        current = new FileStream(path, FileMode.Create, FileAccess.Write);
                        currentLength = 0;
                    }
                    // The minimum is at most count, so the cast to int cannot overflow.
                    int n = (int)Math.Min(count, partSize - currentLength);
                    current.Write(buffer, offset, n);
                    currentLength += n;
                    total += n;
                    offset += n;
                    count -= n;
                }
            }

            /// <summary>
            /// Closes the last part; earlier parts were closed as each filled.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && current != null)
                {
                    current.Dispose();
                    current = null;
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// The stream only writes forward; reads, seeks and setting the length or position
            /// throw.
            /// </summary>
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return total; } }
            public override long Position { get { return total; } set { throw new NotSupportedException(); } }
            public override void Flush() { if (current != null) current.Flush(); }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
