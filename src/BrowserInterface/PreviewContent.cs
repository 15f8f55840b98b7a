/*
 * Serves a request to play one content file on this machine. Request reads schedule_id and
 * item_info_path and loads the item-info XML from its app-relative path. It takes the first
 * //item/url as the content file and opens it through its shell association, using a TMP working
 * folder under the signage exe root. Each failure is raised as a SignageWinException with its own
 * code, and the outer catch turns that code into the failure XML. When the shell launch fails with
 * a Win32Exception, FindAssociatedExecutable queries the file association through
 * AssocQueryString, and the result picks between the "by reference" and "unknown" failure codes.
 * GetExtApPath is a registry-walking lookup marked obsolete, and Request never calls it.
 */
using System;
using System.Reflection;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using log4net;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// コンテンツ再生要求Webインタフェース
    /// </summary>
    class PreviewContent : IBrowserInterface
    {
        /// <summary>
        /// log4net logger for the current class.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 指定したファイルを既定で起動するアプリケーションのパスを調べるためのAPI
        /// </summary>
        /// <param name="flags">フラグ</param>
        /// <param name="str">取得する情報の種類</param>
        /// <param name="pszAssoc">拡張子</param>
        /// <param name="pszExtra">取得するレジストリサブキー</param>
        /// <param name="pszOut">出力</param>
        /// <param name="pcchOut">出力バッファのサイズ</param>
        /// <returns>成功したらゼロ</returns>
        [DllImport("Shlwapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern UInt32 AssocQueryString(AssocF flags, AssocStr str, string pszAssoc, string pszExtra, [Out] StringBuilder pszOut, [In][Out] ref UInt32 pcchOut);
        
        /// <summary>
        /// コンテンツファクトリクラス
        /// </summary>
        private RegContentFactory factory;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="factory">コンテンツファクトリクラス</param>
        public PreviewContent(RegContentFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        public PreviewContent() : this(new RegContentFactory()) { }

        /// <summary>
        /// Webインターフェース名を返却する。
        /// </summary>
        /// <returns>Webインターフェース名を返却する</returns>
        public string GetInterfaceName()
        {
            return "";

        }

        /// <summary>
        /// Webインターフェースとして処理を実行する
        /// </summary>
        /// <param name="parameters">リクエストパラメータ</param>
        /// <param name="responseXml">レスポンスXML</param>
        /// <returns>処理が成功したかどうか</returns>
        public bool Request(string parameters, out string responseXml)
        {
            // Starts true and is cleared only in the outer catch blocks, so reaching the success
            // XML leaves it true.
            bool result = true;
            int scheduleId;
            string itemInfoPath;
            // Initialised because the outer catch reads it. A failure before the item-info XML is
            // parsed leaves it empty.
            string playContentPath = string.Empty;

            // Every exception in this block ends as a failure response. A SignageWinException
            // keeps its own code, and anything else is reported as FAILED_PLAY_CONTENT_BY_UNKNOWN.
            try
            {
                //1.パラメータから、スケジュール情報、Item-info.xmlのパスを取得する。
                //―パラメータエラー判定
                //2.対象のコンテンツファイルを開く。
                Parameter parameter = new Parameter(parameters);
               
                factory.CreateRepository(typeof(Content));

                //パラメータから、スケジュール情報.idを取得する。
                if (!parameter.ContainsKey(ParameterName.ScheduleId))
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
              
                //パラメータから、スケジュール情報.Item-info.xmlのパスを取得する。
                if (!parameter.ContainsKey(ParameterName.ItemInfoPath))
                    throw new SignageWinException(ErrorCode.NullItemInfoPath, parameters);

                //パラメータ.schedule_idの設定がある場合はIDを取得する。
                if (!string.IsNullOrEmpty(parameter[ParameterName.ScheduleId]))
                {
                    // A present but non-numeric value such as "abc" is rejected with
                    // INVALID_SCHEDULE_ID.
                    if (!int.TryParse(parameter[ParameterName.ScheduleId], out scheduleId))
                        throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }
                //パラメータ.schedule_idの設定がない場合は0とする。
                else
                {
                    // An empty schedule_id is accepted as 0, whereas a missing schedule_id key was
                    // already rejected above.
                    scheduleId = 0;
                }
                
                //パラメータ.item_info_pathのアプリ配下の相対パスから、フルパスを生成する。
                itemInfoPath = parameter[ParameterName.ItemInfoPath];
                // The item-info path arrives relative to the application folder and must be made
                // absolute before the existence check and the read.
                string itemInfoFullPath = SignagePath.ConvertRelativeToAbsolutePath(itemInfoPath);

                // A missing item-info file is reported as INVALID_ITEM_INFO_PATH before any XML is
                // parsed.
                if (!File.Exists(itemInfoFullPath))
                    throw new SignageWinException(ErrorCode.InvalidItemInfoPath, parameters);

                // XPath count() yields a double, hence the cast in the check below. If several
                // item/url elements exist, only the first in document order is played. Both an
                // empty url list and a url pointing at a missing file are reported as
                // NOT_EXIST_CONTENT.
                using (StreamReader sr = new StreamReader(itemInfoFullPath))
                {
                    //Item-info.xmlを読み込む。
                    XDocument xdoc = XDocument.Load(sr);
                    
                    //対象コンテンツ.urlが存在しない場合
                    if ((double)xdoc.XPathEvaluate("count(//item/url)") == 0)
                        throw new SignageWinException(ErrorCode.NotExistContent, parameters);
                    
                    //Item-info.xmlから再生対象のコンテンツを取得する。
                    string contentRelativeInfoPath = xdoc.XPathSelectElement("//item/url").Value;
                    //コンテンツ.urlから絶対パスのコンテンツのパスを生成する。
                    playContentPath = SignagePath.ConvertRelativeToAbsolutePath(contentRelativeInfoPath);
                    
                    //対象コンテンツが存在しない場合
                    if (!File.Exists(playContentPath))
                        throw new SignageWinException(ErrorCode.NotExistContent, parameters);
                   
                }

                //コンテンツファイルを開く処理
                try
                {
                    // Because UseShellExecute is set, the OS opens the file with its associated
                    // program. A file type with no association therefore surfaces as a
                    // Win32Exception, which is caught below.
                    ProcessStartInfo pi = new ProcessStartInfo(playContentPath);
                    //カレントディレクトリはsignageexeのあるフォルダ配下にサブフォルダを作成し、そこを指定する
                    string wkdir = Path.Combine(Storage.SignageExeRoot, "TMP");
                    // The TMP folder is created on first use and reused by later requests.
                    if (!Directory.Exists(wkdir))
                    {
                        Directory.CreateDirectory(wkdir);
                    }
                    // Gives the launched program a known writable working folder under the signage
                    // exe root instead of inheriting this process's current directory.
                    pi.WorkingDirectory = wkdir;
                    pi.UseShellExecute = true;

                    // Process.Start returns once the launch is accepted and does not wait for the
                    // program, so success here means only that playback was started.
                    Process.Start(pi);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    //ファイルを開く関連付けがない場合、拡張子をチェック
                    string extName = Path.GetExtension(playContentPath);
                    // Path.GetExtension includes the leading dot, e.g. ".mp4", which is the form
                    // AssocQueryString takes.
                    logger.DebugFormat("Check extension : {0}", extName);

                    //拡張子から再生するファイルを探す
                    string ap = FindAssociatedExecutable(extName);
                    logger.DebugFormat("Relation EXE : {0}", ap);

                    // The association lookup only chooses the error code, and the file is never
                    // retried. If no executable is found, or the path it returns does not exist,
                    // the code is FAILED_PLAY_CONTENT_BY_REF. If an executable exists, the launch
                    // failed for another reason, so the code is FAILED_PLAY_CONTENT_BY_UNKNOWN.
                    if (string.IsNullOrEmpty(ap) || !File.Exists(ap))
                    {
                        //再生条件判定
                        throw new SignageWinException(ErrorCode.FailedPlayContentByRef, parameters);
                    }
                    else
                    {
                        throw new SignageWinException(ErrorCode.FailedPlayContentByUnknown, parameters);
                    }
                }
                catch (Exception)
                {
                    // Catches other launch failures only. Exceptions thrown inside the
                    // Win32Exception handler above skip this sibling catch and reach the outer
                    // catch with their codes intact.
                    throw new SignageWinException(ErrorCode.FailedPlayContentByUnknown, parameters);
                }

                //成功のXMLを返す。
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException e)
            {
                result = false;
                // Only the BY_REF code sends back the content file name, so the caller learns
                // which file has no program; for example, a path ending in \movie.xyz sends
                // "movie.xyz".
                if (ErrorCode.FailedPlayContentByRef.Equals(e.ErrorCode))
                {
                    responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, Path.GetFileName(playContentPath));
                }
                else
                {
                    responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
                }
            }
            catch (Exception)
            {
                // Exceptions that are not SignageWinException, such as malformed XML from
                // XDocument.Load, become FAILED_PLAY_CONTENT_BY_UNKNOWN.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FailedPlayContentByUnknown);
                result = false;
            }
            logger.Debug(responseXml);
            return result;
        }

        /// <summary>
        /// ファイル(拡張子)に関連づけられた実行ファイルのパスを取得
        /// Windows7 32bit
        /// </summary>
        /// <param name="fpath"></param>
        /// <returns></returns>
        [Obsolete("Windows7 64bitで「規定のプログラム」の設定が取得できない。SystemFileAssociationsの考慮不足が原因?")]
        private string GetExtApPath(string fpath)
        {
            // First looks up the per-user choice under HKCU FileExts\{ext}, reading its
            // Application value and then the first OpenWithList entry. It then reads that
            // application's command from HKCR Applications\{name}\shell\open\command. Any
            // exception on that path jumps to the catch, which falls back to the class root.
            string ext = Path.GetExtension(fpath);

            if (ext.Substring(0, 1) != ".")
            {
                ext = "." + ext;
            }

            //拡張子から関連づけられてるアプリを探す
            string apPath = "";
            string apName = "";
            Microsoft.Win32.RegistryKey rk;


            try
            {
                // The per-user Explorer setting is tried first because it records the program the
                // user chose for this extension.
                rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    string.Format(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{0}"
                        , ext));

                if (rk != null)
                {
                    apName = (string)rk.GetValue("Application");
                    rk.Close();
                }

                if (apName == "")
                {
                    rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        string.Format(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{0}\OpenWithList"
                            , ext));

                    if (rk != null)
                    {
                        // MRUList lists value names in most-recently-used order, so its first
                        // letter names the value that holds the latest program; for example,
                        // MRUList "ba" reads value "b".
                        string mruList = (string)rk.GetValue("MRUList");
                        apName = (string)rk.GetValue(mruList.Substring(0, 1));
                        rk.Close();
                    }
                    else
                    {
                        // The bare exceptions thrown here and below are only a way to reach the
                        // catch block's class-root fallback.
                        throw new Exception();
                    }
                }

                //該当する拡張子に設定されているアプリケーション情報の取得

                if (apName != "")
                {
                    rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(
                        string.Format(@"Applications\{0}\shell\open\command"
                            , apName));

                    if (rk != null)
                    {
                        apPath = (string)rk.GetValue("");
                        rk.Close();
                    }
                    else
                    {
                        throw new Exception();
                    }

                }
                else
                {
                    throw new Exception();
                }

            }
            catch
            {
                // Fallback: the default value of HKCR\{ext} is a ProgID such as "txtfile", and
                // that ProgID's shell\open\command default value holds the command line.
                rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext);


                if (rk != null)
                {
                    string valu = (string)rk.GetValue("");
                    rk.Close();

                    rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(
                            string.Format(@"{0}\shell\open\command"
                                , valu));

                    if (rk != null)
                    {
                        apPath = (string)rk.GetValue("");
                        rk.Close();
                    }

                }

            }


            //\"%1\ 部分を "" へ置換する。
            apPath = apPath.Replace("\"%1\"", "");
            // Cuts the command line down to the executable path. For example, "\"C:\App\app.exe\"
            // \"%1\"" loses "\"%1\"" and is then trimmed of quotes and spaces to C:\App\app.exe.
            // Other arguments are left in place.
            apPath = apPath.Trim(new char[] { '"', ' ' });

            // Returns an empty string if no registry step produced a command.
            return apPath;

        }

        /// <summary>
        /// ファイル(拡張子)に関連づけられた実行ファイルのパスを取得
        /// </summary>
        /// <param name="extName">拡張子 .mp4</param>
        /// <returns>関連付けられた実行ファイルのパス</returns>
        public static string FindAssociatedExecutable(string extName)
        {
            // Uses a two-call pattern. The first call passes no buffer and a size of 0, so the
            // shell only writes the required length into pcchOut; a length of 0 means no
            // associated executable.
            UInt32 pcchOut = 0;
            // Init_IgnoreUnknown stops the shell from answering with the generic handler for
            // unregistered extensions, so an unknown extension reports no executable.
            AssocQueryString(AssocF.Init_IgnoreUnknown, AssocStr.Executable, extName, null, null, ref pcchOut);
            
            if (pcchOut == 0)
            {
                return string.Empty;
            }
            
            // Sizes the buffer to the length reported by the first call, which already counts the
            // terminating null.
            StringBuilder pszOut = new StringBuilder((int)pcchOut);
            
            // The second call fills the buffer. If it writes nothing, the method returns an empty
            // string.
            AssocQueryString(AssocF.Init_IgnoreUnknown, AssocStr.Executable, extName, null, pszOut, ref pcchOut);
            
            return pszOut.ToString();
        }

        /// <summary>
        /// インタフェースのパラメータ名を表します。
        /// </summary>
        private class ParameterName
        {
            /// <summary>
            /// Query-string keys read by Request.
            /// </summary>
            internal static string ScheduleId = "schedule_id";
            internal static string ItemInfoPath = "item_info_path";
        }

        /// <summary>
        /// インタフェースのエラー種別を表します。
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// Codes placed in the failure XML and returned to the browser side.
            /// </summary>
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullItemInfoPath = "NULL_ITEM_INFO_PATH";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidItemInfoPath = "INVALID_ITEM_INFO_PATH";
            internal static string NotExistContent = "NOT_EXIST_CONTENT";
            internal static string CanNotPlay = "CAN_NOT_PLAY";
            internal static string FailedPlayContentByRef = "FAILED_PLAY_CONTENT_BY_REF";
            internal static string FailedPlayContentByUnknown = "FAILED_PLAY_CONTENT_BY_UNKNOWN";
        }

        /// <summary>
        /// AssocQueryStringの列挙型
        /// </summary>
        [Flags]
        private enum AssocF
        {
            /// <summary>
            /// Bit values passed straight to the native call, so they must keep the Win32
            /// numbering. Only Init_IgnoreUnknown is used in this class.
            /// </summary>
            None = 0,
            Init_NoRemapCLSID = 0x1,
            Init_ByExeName = 0x2,
            /// <summary>
            /// Alias that shares bit 0x2 with Init_ByExeName.
            /// </summary>
            Open_ByExeName = 0x2,
            Init_DefaultToStar = 0x4,
            Init_DefaultToFolder = 0x8,
            NoUserSettings = 0x10,
            NoTruncate = 0x20,
            Verify = 0x40,
            RemapRunDll = 0x80,
            NoFixUps = 0x100,
            IgnoreBaseClass = 0x200,
            Init_IgnoreUnknown = 0x400,
            Init_FixedProgId = 0x800,
            IsProtocol = 0x1000,
            InitForFile = 0x2000
        }

        /// <summary>
        /// AssocQueryStringの列挙型
        /// </summary>
        private enum AssocStr
        {
            /// <summary>
            /// Numbering starts at 1 and counts up, so Executable is 2. The order must not change,
            /// because the values are passed directly to AssocQueryString.
            /// </summary>
            Command = 1,
            Executable,
            FriendlyDocName,
            FriendlyAppName,
            NoOpen,
            ShellNewValue,
            DDECommand,
            DDEIfExec,
            DDEApplication,
            DDETopic,
            InfoTip,
            QuickTip,
            TileInfo,
            ContentType,
            DefaultIcon,
            ShellExtension,
            DropTarget,
            DelegateExecute,
            SupportedUriProtocols,
            Max
        }

    }
}
