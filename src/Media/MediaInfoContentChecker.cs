/*
 * Base for content checkers that read media properties through the MediaInfo library. The static
 * constructor runs once, before first use of the type. It points native DLL loading at the install
 * folder and refuses to continue if the library does not accept the expected version string. Each
 * instance owns its own MediaInfo object in MI. GeneralCheck never opens a file itself; it reads
 * stream 0 of whatever MI currently holds, so a subclass must open the file first. Subclasses
 * override CanRegist; the base version only throws.
 */
using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using MediaInfoLib;
using log4net;
using SignageWin.IO;
using SignageWin.BrowserInterface.Common;
using SignageWin.Exceptions;

namespace SignageWin.Media
{
    /// <summary>
    /// MediaInfoDLLを使用してコンテンツの再生可不可を判定するのヘルプです。
    /// </summary>
    /// <versio n="1.1.0.0" date="2013/12/06">[modified] : 規定時間まで反対なく
    /// 停止を続ける場合の例外Exceptionタイプ（実装・Warn）を訂正</versio>
    /// <versio n="1.1.0.0" date="2013/12/06">[modified] : 最小再生時間の指定値を訂正</versio>
    /// <versio n="1.1.0.0" date="2013/11/26">[modified] : 再生可能か否かの判定方法から
    /// デコーディングフォーマットの使用を排除。</versio>
    /// <versio n="1.1.0.0" date="2013/11/26">[modified] : HDMI関係の記載整理・必要な所だけの
    /// X8オンリー対応に差し戻し。</versio>
    /// <versio n="1.1.0.0" date="2013/11/18">[modified] : ドライブ空き容量計算に空き容量の余剰を指定値1.2倍。
    /// 再度コメント化</versio>
    /// <versio n="1.1.0.0" date="2013/11/18">[modified] : ドライブ空き容量計算から
    /// 空き容量の余剰を排除。一旦コメント化。</versio>
    /// <versio n="1.1.0.0" date="2013/11/15">[modified] : スタンバイモードのタイマ管理は
    /// チェッカではなく、Libに対して依存するように訂正。</versio>
    /// <versio n="1.1.0.0" date="2013/09/22">[modified] : HDMIカード搭載の再生機種をX8限定へ変更</versio>
    /// <versio n="1.1.0.0" date="2013/09/08">[modified] : スタンバイモード対応</versio>
    /// <versio n="${versio n}" date="$YYYY/MM/DD$">[私]: [added] : クラスを新規作成。</versio>
    public abstract class MediaInfoContentChecker : IContentChecker
    {
        /// <summary>
        /// ロガーです。
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Media Info
        /// </summary>
        protected MediaInfoLib.MediaInfo MI;

        /// <summary>
        /// 一般的な音声フォーマットです。
        /// </summary>
        protected static readonly string[] AudioFormats = { "MPEG Audio", "Windows Media", "AAC", "ALS", "Atrac3", "WMA", "PCM" };

        /// <summary>
        /// 一般的な動画フォーマットです。
        /// </summary>
        protected static readonly string[] InternetMediaTypes = {
                                      "video/JPEG",
                                      "video/MP4V-ES",
                                      "video/vc1",
                                      "video/MPV",
                                      "video/MP2P",
                                      "video/MP2T",
                                      "video/mp4",
                                      "video/x-ms-wmv",
                                      "video/H264",
                                      "video/quicktime"
                                  };

        #region HDMI関係非再生指定対象

        /// <summary>
        /// 非再生ビデオフォーマットです。
        /// </summary>
        protected static readonly string[] CannotVideoFormats = {
                "3IV0","3IV1","3IV2","3IVD","3IVX","3VID", //3ivCODEC用
                "BLZ0",
                "DIV3","DIV4","DIV5","DIVX","divx","DX50", //DivXCODEC用
                "FMP4","MPG3",
                "VIDM", //M$のCODEC用。
                "XVID","XVIX", //xvidCODEC用
                "MP42" 
                };
        /// <summary>
        /// 非再生ビデオプロファイルです。
        /// </summary>
        protected static readonly string[] CannotVideProfiles = {
                                              "Advanced Simple@L0",
                                              "Advanced Simple@L1"
                                          };
        /// <summary>
        /// 非再生オーディオフォーマットです。
        /// </summary>
        protected static readonly string[] CannotAudioFormats = { 
                                              "AC-3", 
                                              "ADPCM" 
                                          };

        #endregion

        /// <summary>
        /// 対応拡張子リスト
        /// </summary>
        protected static readonly string[] Extensions = { 
                                              "jpg",
                                              "jpeg",
                                              "bmp",
                                              "mpg",
                                              "avi",
                                              "mp4",
                                              "wmv",
                                              "mov",
                                              "mpeg",
                                              "aac",
                                              "mp3",
                                              "wma"
                                          };

        /// <summary>
        /// 新規にインスタンスを生成します。
        /// </summary>
        public MediaInfoContentChecker()
        {
            // Each checker gets its own MediaInfo object, so state opened in one checker is not
            // seen by another.
            MI = new MediaInfoLib.MediaInfo();
        }

        /// <summary>
        /// アセンブリを初期化します。
        /// </summary>
        static MediaInfoContentChecker()
        {
            // The install folder is looked up under the 32-bit Program Files folder, and separate
            // x86 and x64 subfolders are registered for the native DLL.
            string programFilesFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
            string Path = System.IO.Path.Combine(programFilesFolder, "Lorvolin", "Content Management Software");
            NativeDllDir.Set(Path + "\\x86", Path + "\\x64");

            //MediaInfoのバージョンを確認する
            MediaInfoLib.MediaInfo mi = new MediaInfoLib.MediaInfo();
            // An empty reply to the version option is treated as an incompatible library. The
            // exception escapes the static constructor, so any later use of the type fails with a
            // TypeInitializationException.
            if (mi.Option("Info_Version", "0.7.0.0;MediaInfoDLL_Example_CS;0.7.0.0").Length == 0) {
                throw new Exception("互換性の無いMediaInfo DLL");
            }         
        }

        /// <summary>
        /// メタデータのCheckです。
        /// </summary>
        /// <returns>true : メタデータが正常、false : 再生不可。</returns>
        protected bool GeneralCheck()
        {
            // Used only for the drive space check below.
            CommonRegChecker checker = new CommonRegChecker();
            string path = string.Empty;
            string value = string.Empty;

            try
            {
                // Property names follow MediaInfo's field names. Values come back as strings,
                // empty when a field is absent, and the parses below then throw and fall into the
                // general catch.
                path = MI.Get(StreamKind.General, 0, "CompleteName");
                logger.DebugFormat("GeneralCheck:{0}", path);
                value = MI.Get(StreamKind.General, 0, "FileSize");
                logger.DebugFormat("FileSize:{0}", value);
                // 2147483648 bytes is 2^31, that is 2 GiB. Larger files end the check with an
                // exception instead of a false return.
                if (Int64.Parse(value) > 2147483648L) {
                    throw new MediaInfoCheckException("CONTETS_IS_BIG", "ファイルサイズ制限オーバー:"+ value);
                }

                // Runs only after the size limit passes. Any exception it raises other than
                // MediaInfoCheckException is caught below and turns into false.
                checker.CheckDriveSpace(Int64.Parse(value), "file_size");

                //再生時間
                value = MI.Get(StreamKind.Audio, 0, "Duration");
                logger.DebugFormat("Duration:{0}", value);
                // MediaInfo reports Duration in milliseconds, so anything under 10 seconds is
                // rejected.
                if (Int32.Parse(value) < 10000)
                {
                    logger.InfoFormat("GeneralCheck({0}) return false caused by Duration:{1}", path, value);
                    return false;
                }

                //Stream数取得
                value = MI.Get(StreamKind.Audio, 0, "StreamCount");
                logger.DebugFormat("StreamCount:{0}", value);
                // Exactly one stream is required; zero or several return false.
                if (Int32.Parse(value) != 1)
                {
                    logger.InfoFormat("GeneralCheck({0}) return false caused by StreamCount:{1}", path, value);
                    return false;
                }

                //オーディオFormat取得
                value = MI.Get(StreamKind.Audio, 0, "Format");
                logger.DebugFormat("Format:{0}", value);
                // The explicitly blocked formats throw, so callers can tell them apart from merely
                // unlisted formats, which return false on the next check.
                if (Array.IndexOf(CannotAudioFormats, value) >= 0)
                {
                    //非再生オーディオフォーマットだった場合
                    throw new MediaInfoCheckException("CANNOT_AUDIO_FORMAT", "再生できないAudio Streamです。");
                }
                // The format must match an entry in AudioFormats exactly, including case.
                if (Array.IndexOf(AudioFormats, value) < 0)
                {
                    logger.InfoFormat("GeneralCheck({0}) return false caused by Format:{1}", path, value);
                    return false;
                }

                //Channel数取得
                value = MI.Get(StreamKind.Audio, 0, "Channels");
                logger.DebugFormat("Channels:{0}", value);
                // AtoI reads only the leading digits, so a value with trailing text is judged by
                // its number. The accepted range is 1 to 2 channels.
                if (AtoI(value) < 1 ||
                    AtoI(value) > 2)
                {
                    logger.InfoFormat("GeneralCheck({0}) return false caused by Channels:{1}", path, value);
                    return false;
                }

                //BitRate取得
                value = MI.Get(StreamKind.Audio, 0, "BitRate");
                logger.DebugFormat("BitRate:{0}", value);
                // Accepts 1 to 384000; MediaInfo reports BitRate in bits per second.
                if (AtoI(value) < 1 ||
                    AtoI(value) > 384000)
                {
                    logger.InfoFormat("GeneralCheck({0}) return false caused by BitRate:{1}", path, value);
                    return false;
                }

                //サンプリンレード取得
                value = MI.Get(StreamKind.Audio, 0, "SamplingRate");
                logger.DebugFormat("SamplingRate:{0}", value);
                // Accepts 1 to 48000 Hz.
                if (AtoI(value) < 1 ||
                    AtoI(value) > 48000)
                {
                    logger.InfoFormat("GeneralCheck({0}) return false caused by SamplingRate:{1}", path, value);
                    return false;
                }
            }
            catch (MediaInfoCheckException)
            {
                // Rethrown unchanged so the caller sees the rejection reason.
                throw;
            }
            catch (Exception ex)
            {
                //ガードする
                logger.Warn(ex);
                // Any other failure, such as a parse of an empty or non-numeric field, is logged
                // and reported as not playable instead of propagating.
                return false;
            }

            return true;
        }

        /// <summary>
        /// 再生可能か否かの判定をします。
        /// </summary>
        /// <param name="filePath">再生可能か否かを判定するファイルのパスです。</param>
        /// <returns>true : 登録可能、false : ファイルが壊れていて登録不可不。</returns>
        public virtual bool CanRegist(string filePath) {
            // Only a placeholder; calling it on a subclass that does not override it throws.
            throw new NotImplementedException();
        }

        /// <summary>
        /// 文字列からIntに変換可能な先頭部分をIntで返却します。
        /// </summary>
        /// <param name="value">変換したいString値を指定します。</param>
        /// <returns>変換済みのint値を返却します。失敗したらnullを返却します。</returns>
        protected int? AtoI(string value) {
            // Takes the longest run of leading digits: "384000 bps" gives 384000, "2" gives 2, and
            // "abc" gives an empty string.
            int returnvalue;
            StringBuilder builder = new StringBuilder();
         
            //文字列を最初から調べて、有効な部分を検索。
            foreach (char c in value) {
                // Stops at the first non-digit, so a sign or a decimal point ends the number: "-5"
                // yields nothing and "44.1" yields 44.
                if (!char.IsDigit(c)) {
                    break;
                }
                builder.Append(c);        
            }

            // Null comes back when no digits were found or when the digits overflow an int, for
            // example "99999999999".
            if(!int.TryParse(builder.ToString(),out returnvalue)) {
                return null;
            }

            return returnvalue;
        }

    }
}
