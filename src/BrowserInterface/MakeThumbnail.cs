/*
 * Creates a thumbnail for an existing file named by the original_file_path parameter and reports
 * where it was written. After checking that the parameter is present, non-empty and names an
 * existing file, it records the file's size. It then makes sure a tmp folder exists under the
 * storage root and has ThumbnailCreater write the thumbnail there. The success XML carries the
 * original size and the thumbnail path. SignageWinException codes become fail XML, and any other
 * exception is reported as FAILD_MAKE_THUMBNAIL.
 */
using log4net;
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Utilities;
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// サムネイル作成。
    /// </summary>
    public class MakeThumbnail : IBrowserInterface
    {
        /// <summary>
        /// ロガー。
        /// </summary>
        private static readonly ILog logger =  LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// パラメータ名。
        /// </summary>
        private class ParameterName
        {
            /// <summary>
            /// ファイルパス。
            /// </summary>
            internal static string OriginalFilePath = "original_file_path";
        }

        /// <summary>
        /// エラーコード。
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// ファイルパス未送信。
            /// </summary>
            internal static string NullOriginalFilePath = "NULL_ORIGINAL_FILE_PATH";

            /// <summary>
            /// ファイルパス不正。
            /// </summary>
            internal static string InvalidOriginalFilePath = "INVALID_ORIGINAL_FILE_PATH";

            /// <summary>
            /// URL未送信。
            /// </summary>
            internal static string NullUrl = "NULL_URL";

            /// <summary>
            /// サムネイル作成失敗。
            /// </summary>
            internal static string FaildMakeThumbnail = "FAILD_MAKE_THUMBNAIL";
        }

        /// <summary>
        /// インターフェース名取得APIを取得する。
        /// </summary>
        /// <returns>インターフェース名取得API [MakeThumbnailIF.php]</returns>
        public string GetInterfaceName()
        {
            return "MakeThumbnailIF.php";
        }

        /// <summary>
        /// リクエスト処理。
        /// </summary>
        /// <param name="parameters">リクエストパラメータ</param>
        /// <param name="responseXml">レスポンスパラメータ</param>
        /// <returns>true：成功、false：失敗</returns>
        public bool Request(string parameters, out string responseXml)
        {
            // Set to false in either catch block and returned together with responseXml.
            var result = true;
            string originalFilePath = string.Empty;
            long fileLength = 0;
            try
            {
                var param = new Parameter(parameters);

                //////////////////////////////////////////////
                // バリデーション
                //////////////////////////////////////////////
                if (!param.ContainsKey(ParameterName.OriginalFilePath))
                {
                    // A missing key and an empty value are told apart: the first yields
                    // NULL_ORIGINAL_FILE_PATH, the second INVALID_ORIGINAL_FILE_PATH.
                    throw new SignageWinException(ErrorCode.NullOriginalFilePath, parameters);
                }

                originalFilePath = param[ParameterName.OriginalFilePath];

                if (string.IsNullOrEmpty(originalFilePath))
                {
                    throw new SignageWinException(ErrorCode.InvalidOriginalFilePath, parameters);
                }

                // A path that does not name an existing file, including a path to a directory,
                // gets the same INVALID_ORIGINAL_FILE_PATH code as an empty one.
                if (!File.Exists(originalFilePath))
                {
                    throw new SignageWinException(ErrorCode.InvalidOriginalFilePath, parameters);
                }

                var fileInfo = new FileInfo(originalFilePath);
                // The original file's size in bytes is read before thumbnail creation and returned
                // as base_file_size.
                fileLength = fileInfo.Length;

                //////////////////////////////////////////////
                // サムネイル処理
                //////////////////////////////////////////////
                // 保存先の作成
                string tmpPath = SignagePath.Combine(Storage.StorageRootPath, "tmp");
                // The tmp folder is created on demand; CreateDirectory also creates any missing
                // parent folders.
                if (!Directory.Exists(tmpPath))
                {
                    Directory.CreateDirectory(tmpPath);
                }
                // 保存用のパス作成
                string thumbnailFilePath = ThumbnailCreater.createThumbnail(originalFilePath, tmpPath, ErrorCode.NullUrl);

                // 戻り値作成
                var xml = new XElement("tmp_thumbnail_path",
                                        new XElement("base_file_size", fileLength),
                                        new XElement("thumbnail_file_path", tmpPath + "/" + thumbnailFilePath));

                // thumbnail_file_path joins tmpPath and the value createThumbnail returned with a
                // forward slash, so that value is used as a name relative to tmpPath.
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(xml);
            }
            catch (SignageWinException se)
            {
                // Validation failures keep their own specific code in the fail XML.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(se.ErrorCode);
                result = false;
            }
            catch (Exception)
            {
                // Any other exception, for example from file access or thumbnail creation, is
                // reported with the generic FAILD_MAKE_THUMBNAIL code, so the exception details
                // never reach the browser.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FaildMakeThumbnail);
                result = false;
            }

            // Both outcomes are logged at Debug level before returning.
            logger.Debug(responseXml);

            return result;
        }
    }
}
