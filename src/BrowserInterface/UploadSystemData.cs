/*
 * Restores system data from an uploaded backup. Request joins a possibly divided upload into one
 * file in a tmp folder under the executable root and extracts that tar with unzipFile. It accepts
 * the result only if SignageExport.sqlite, AllBackupFilesHash.xml and the PRIVATE folder are
 * present and CheckHashValues matches every listed file. It then copies the exported SQLite data
 * into Signage.sqlite, replaces the storage root with the backup's PRIVATE folder and runs a
 * migration to the configured schema version. The database and storage are only touched after all
 * checks pass, and the finally block removes the tmp folder and the combined file whatever the
 * outcome.
 */
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences.Entities;
using SignageWin.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using log4net;
using SignageWin.Persistences;
using SharpCompress.Readers;
using SharpCompress.Readers.Tar;
using SharpCompress.Common;
using SharpCompress.Common.Tar;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// SDカード内のシステムデータのアップロードを行う
    /// </summary>
    public class UploadSystemData : IBrowserInterface
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private class ParameterName
        {
            internal static string UploadFilePath = "upload_file_path";
        }

        /// <summary>
        /// FAILED_UPLOAD_SYSTEM_DATA is thrown only inside unzipFile.
        /// </summary>
        private class ErrorCode
        {
            internal static string NullUploadFilePath = "NULL_UPLOAD_FILE_PATH";
            internal static string InvalidUploadFilePath = "INVALID_UPLOAD_FILE_PATH";
            internal static string UnmatchTarFile = "UNMATCH_TAR_FILE";
            internal static string FailedUploadSystemData = "FAILED_UPLOAD_SYSTEM_DATA";
        }

        //最長のファイル名が入っている名前が入っている長さ
        private static readonly int TarHeaderNameLength = 100;


        /// <summary>
        /// バックアップデータ内のプライベートフォルダ名
        /// </summary>
        private const string PrivateFolder = "PRIVATE";

        public string GetInterfaceName()
        {
            return "UploadSystemDataIF.php";
        }

        public bool Request(string parameters,out string responseXml)
        {
            bool result = true;
            // Starts empty so the finally block can tell whether Combine ever produced a file to
            // delete.
            string tmpAllFile = string.Empty;//全てのファイルをくっつけたファイルのパス
            string tmpFolderPath = Path.Combine(Persistences.Storage.SignageExeRoot, "tmp");//バックアップファイルを解凍するフォルダ

            try
            {
                // Created first because both Combine and unzipFile write into it; an existing
                // folder is left as is.
                Directory.CreateDirectory(tmpFolderPath);

                Parameter param = new Parameter(parameters);
                //アップロードファイルのパスが入っているかどうかチェック
                if (!param.ContainsKey(ParameterName.UploadFilePath))
                {
                    throw new SignageWinException(ErrorCode.NullUploadFilePath, parameters);
                }

                //指定されたアップロードファイルが存在するかどうかのチェック
                if (!File.Exists(param[ParameterName.UploadFilePath]))
                {
                    throw new SignageWinException(ErrorCode.InvalidUploadFilePath, parameters);
                }

                //アップロードファイルが分割ファイルかどうかのチェック
                IDividedRestoreFile file = DividedRestoreFileFactory.Create(param[ParameterName.UploadFilePath]);

                //全てのファイルをくっつける
                tmpAllFile = file.Combine(tmpFolderPath);
                        
                //war.tarを解凍する
                unzipFile(tmpAllFile, tmpFolderPath);

                // Each of the three items must exist; any one missing gives UNMATCH_TAR_FILE
                // before any hash is computed.
                if (!File.Exists(Path.Combine(tmpFolderPath, "SignageExport.sqlite")) 
                    || !File.Exists(Path.Combine(tmpFolderPath, "AllBackupFilesHash.xml"))
                    || !Directory.Exists(Path.Combine(tmpFolderPath, PrivateFolder)))
                {
                    //アップロードファイルがチェック指定アップロード可能なバックアップファイルでなければエラー
                    throw new SignageWinException(ErrorCode.UnmatchTarFile, parameters);
                }

                //解凍したファイルが、ちゃんと復元できるかを確かめる(アップロード可能なバックアップゴミかどうかのチェック)
                if (!CheckHashValues(tmpFolderPath))
                {
                    //アップロードファイルがチェック指定アップロード可能なバックアップファイルでなければエラー
                    throw new SignageWinException(ErrorCode.UnmatchTarFile, parameters);
                }

                //バックアップしているファイルからSQLiteの値を移動させる
                SignageWin.Utilities.SqliteUtil.DBBackup(Path.Combine(tmpFolderPath, "SignageExport.sqlite"), 
                    Path.Combine(Persistences.Storage.SignageExeRoot, "Signage.sqlite"));

                //フォルダを、一旦全部削除するのちに作成
                try
                {
                    // An IOException here is only logged, so files that cannot be deleted stay in
                    // place and the restore carries on over them.
                    if (Directory.Exists(Persistences.Storage.StorageRootPath))
                    {
                        Directory.Delete(Persistences.Storage.StorageRootPath, true);
                    }
                }
                catch (IOException ioe)
                {
                    //コンテンツが、サイネージを使っていて削除できないとき
                    logger.Warn(ioe.Message);
                }

                //SDルートを作成
                Directory.CreateDirectory(Persistences.Storage.StorageRootPath);


                //tmpFolderのprivateのファイルをsd/SignageWinの中に移動する
                string prForMove = Path.Combine(tmpFolderPath, "PRIVATE");
                // Same name as PrivateFolder, which the check above uses.
                string prAfMove = Path.Combine(Persistences.Storage.StorageRootPath, "PRIVATE");

                try
                {
                    //同じパーティションの中では、ファイルを移動する、違っていたら上書きながら、コピー
                    Directory.Move(prForMove, prAfMove);
                }
                catch (IOException ioe)
                {
                    logger.Info(ioe.Message);

                    DirectoryUtil.RecursiveCopy(prForMove, prAfMove, true);
                }

                // The connection string's Data Source is joined to the executable root;
                // Path.Combine returns the second part unchanged when it is already absolute, so
                // both relative and absolute settings resolve.
                SQLiteConnectionStringBuilder connectionStringBuilder = 
                    new SQLiteConnectionStringBuilder(ConfigurationManager.ConnectionStrings["SignageContext"].ConnectionString);
                string sqlitePath = connectionStringBuilder.DataSource;
                string absSqlitePath = Path.Combine(Persistences.Storage.SignageExeRoot, sqlitePath);

                //EntityFramwork :: Migration
                int hopeDbSchemaVersion;
                // A missing or non-numeric DbSchemaVersion setting falls back to
                // SignageContext.DbSchemaVersion.
                if (!int.TryParse(ConfigurationManager.AppSettings["DbSchemaVersion"], out hopeDbSchemaVersion))
                {
                    hopeDbSchemaVersion = SignageContext.DbSchemaVersion;
                }

                Migration migration = new Migration(true);
                migration.Execute(absSqlitePath, hopeDbSchemaVersion);

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
                result = false;
            }
            catch (Exception)
            {
                //ファイルを解凍する際に発生した例外
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.InvalidUploadFilePath);
                result = false;
            }
            finally
            {
                // Cleanup errors are only logged at info level, so they never change result or
                // responseXml.
                try
                {
                    //解凍したファイルを一旦削除し終了
                    Directory.Delete(tmpFolderPath, true);
                    //外部から貰った１枚のファイルじゃなかったら、作成したファイルを削除し終了
                    if (!string.IsNullOrEmpty(tmpAllFile) && File.Exists(tmpAllFile))
                    {
                        File.Delete(tmpAllFile);
                    }
                }
                catch (Exception e)
                {
                    logger.Info(e.Message);
                }
            }
            logger.Debug(responseXml);

            return result;
        }

        /// <summary>
        /// Reads every files/file element of AllBackupFilesHash.xml and compares its hash attribute
        /// with the MD5 of the extracted file named by its name attribute. It stops at the first
        /// mismatch with a warning and false, while a list with no file elements passes. A missing
        /// attribute or missing file throws rather than returning false.
        /// </summary>
        private bool CheckHashValues(string tmpFolderPath)
        {
            string xmlPath = Path.Combine(tmpFolderPath, "AllBackupFilesHash.xml");

            //SDカードから、ファイルのハッシュ値が入っているxmlファイルを探す
            XDocument backupXDoc = XDocument.Load(xmlPath);
            //存在するバックアップファイルを取得
            IEnumerable<XElement> files = backupXDoc.XPathSelectElements("//files/file");

            foreach (XElement file in files)
            {
                string name = file.Attribute("name").Value;
                //解凍したファイルのパス
                string filePath = Path.Combine(tmpFolderPath, name);
                //XMLに記述されているハッシュ値
                string hash = file.Attribute("hash").Value;

                //解凍したファイルから計算したハッシュ値を計算する
                string hashCalc = computeHash(filePath);

                // The comparison is exact and case-sensitive, so the stored hash must be lowercase
                // hex without dashes, as computeHash produces.
                if (!hash.Equals(hashCalc))
                {
                    //ファイルが変更されているので、リストアできないファイル
                    logger.WarnFormat("Hash Error: {0}",name);
                    return false;
                }


            }

            return true;
        }

        //バックアップ用の、MDハッシュ値みたいなのを計算するメソッド
        private string computeHash(string filePath)
        {
            //計算する方法を決める　今回は、ハッシュ値にMD５方法を使う
            using (FileStream fs = File.OpenRead(filePath))
            {
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                byte[] md5bytes = md5.ComputeHash(fs);

                // BitConverter gives uppercase pairs joined by dashes, e.g. bytes 0x0A 0xFF become
                // 0A-FF, which turns into 0aff; an MD5 result always ends up as 32 characters.
                return string.Join("", BitConverter.ToString(md5bytes)).Replace("-", "").ToLower();

            }

        }

        /// <summary>
        /// 圧縮解除する関数
        /// </summary>
        /// <param name="zipFilePath">指定たtarファイルの場所(ファイル名を含む)</param>
        /// <param name="unzipFilePath">指定したtarファイルを解凍した場所</param>
        public void unzipFile(string zipFilePath, string unzipFilePath)
        {
            //圧縮ファイルのストリーム
            Stream inputStream = null;
            TarReader reader = null;
            //解凍したファイルを書き込むファイルのストリーム
            FileStream outFile = null;
            CompressionType comInfo = CompressionType.None;

            // Walks the tar entries with SharpCompress, decoding names as UTF-8, writing every
            // non-directory entry to its path under unzipFilePath and creating folders as needed.
            // Any exception, including the outside-folder check, is replaced by
            // FAILED_UPLOAD_SYSTEM_DATA carrying zipFilePath.
            try
            {
                //圧縮ファイルのストリームを読み込み
                inputStream = File.OpenRead(zipFilePath);
                //tarReaderを用意する。
                reader = TarReader.Open(inputStream, new SharpCompress.Readers.ReaderOptions { ArchiveEncoding = new ArchiveEncoding { Default = Encoding.UTF8 } });
               
                //エントリを移動する、移動できるエントリがある場合、true
                while (reader.MoveToNextEntry())
                {
                    //tarファイルの場合、ディレクトリは書き込まれない。なので不要＝＞フォルダは作成しない
                    if (!reader.Entry.IsDirectory)
                    {
                        //タールのヘッダーを読み込むための領域
                        byte[] buf = new byte[TarHeaderNameLength];
                        // These three moves on the raw stream net to zero (-512 + 100 + 412), so
                        // inputStream ends at the same position the reader left it.
                        inputStream.Seek(-512, SeekOrigin.Current);
                        //ヘッダーを読み込んで、位置を進める
                        inputStream.Read(buf, 0, buf.Length);
                        //ヘッダーから、ファイル名の前までスキップ
                        inputStream.Seek(412, SeekOrigin.Current);

                        string keyStr = string.Empty; //ファイル名
                        ////工程内でバックアップしたファイルは最長ファイル名が100バイトを超えるためそれの対応
                        if ("././@LongLink".Equals(reader.Entry.Key))
                        {
                            //ヘッダーのブロック１ブロックの大きさは５１２バイトなので、５１２バイトのファイルネーム領域を確保
                            byte[] entryNameBuf = new byte[512];
                            // Reads the 512 bytes at the current position as the long name and
                            // seeks back, leaving the position unchanged; MoveToNextEntry then
                            // steps to the entry that name belongs to, whose data is written below
                            // under keyStr.
                            inputStream.Read(entryNameBuf, 0, entryNameBuf.Length);
                            //ヘッダーに戻す
                            inputStream.Seek(-512, SeekOrigin.Current);
                            //byte => string
                            string keyStrTmp = Encoding.UTF8.GetString(entryNameBuf);
                            //１ブロック５１２バイトのうち、ぜんぜん使ってない部分はヌルで埋まっているのでそれは消す
                            keyStr = keyStrTmp.TrimEnd('\0');
                            //次のエントリーへ移動
                            reader.MoveToNextEntry();
                        }
                        else
                        {
                            //100バイトを越える名前(././@LongLink)もリーダーが解決済みなので、エントリのKeyを使う
                            keyStr = reader.Entry.Key;
                        }

                        //ファイルネーム
                        string fileName = Path.GetFileName(keyStr);
                        //解凍したファイルを書き込むフォルダパス
                        string directoryPath = Path.GetDirectoryName(keyStr);
                        //↑の絶対パス
                        string absDirectoryPath = Path.Combine(unzipFilePath, directoryPath);
                        // For a key a/b.txt and folder tmp this gives tmp\a\b.txt; a key such as
                        // ../x resolves outside tmp and is refused.
                        string absFilePath = Path.Combine(absDirectoryPath, fileName);
                        //解凍先フォルダの外に書き込むエントリは受け付けない
                        if (!IsInsideFolder(unzipFilePath, absFilePath))
                        {
                            // The code and keyStr given here do not reach the caller, because the
                            // catch below replaces them.
                            throw new SignageWinException(ErrorCode.FailedUploadSystemData, keyStr);
                        }

                        if (!Directory.Exists(absDirectoryPath))
                        {
                            //フォルダがない場合、フォルダを作る
                            Directory.CreateDirectory(absDirectoryPath);
                        }

                        //タールのヘッダーを読み終わったので、
                        //RawStreamから、エントリのストリームに変更する
                        //つまり、ファイル名とか、大きさのメタ情報を読み取られないようにする
                        //このエントリストリームを作り直した場合、次のエントリに行くまでは、同じエントリのストリームが用意される
                        using (EntryStream entryStream = reader.OpenEntryStream())
                        {
                            //用意したストリームと解凍したファイルを書き込むファイルストリーム
                            using (outFile = new FileStream(absFilePath, FileMode.Create))
                            {
                                //エントリをストリームコピ＝＞解凍したファイルへ書き込んでいるの
                                entryStream.CopyTo(outFile);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw new SignageWinException(ErrorCode.FailedUploadSystemData, zipFilePath);
            }
            finally
            {
                // outFile was already closed by its using block; reader and inputStream are
                // released here even when extraction fails.
                if(reader!=null)
                    reader.Dispose();
               if (inputStream != null)
                {
                    //入力ストリームを閉める
                    inputStream.Close();
                    inputStream.Dispose();
                }
                if (outFile != null)
                {
                    //出力ストリームを閉める
                    outFile.Close();
                    outFile.Dispose();
                }
            }

        }

        /// <summary>
        /// Normalises the base folder to end in exactly one separator so that tmp2\x is not taken
        /// as inside tmp; the match ignores case, and the base folder itself without a trailing
        /// part does not count as inside.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string baseFull = Path.GetFullPath(baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }


    }
}
