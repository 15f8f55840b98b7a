/*
 * Checks whether a media file may be registered under a schedule and replies with success or
 * failure XML. Request first requires the type, file_name, full_path and schedule_id keys,
 * validates the type and schedule id, and then builds the target folders under the schedule's
 * storage path. It rejects a name already present as content or as an .info file. It then asks a
 * type-specific checker about the source file, and finally runs the shared quantity check.
 */
using log4net;
using SignageWin.BrowserInterface.Common;
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Media;
using SignageWin.Persistences;
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace SignageWin.BrowserInterface
{
    public class CanRegContent : IBrowserInterface
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// These are the only accepted type values; each one names a subfolder under contents and
        /// under info, and selects the checker in CreateContentChecker.
        /// </summary>
        private const string TypeAudio = "audio";
        private const string TypeStill = "still";
        private const string TypeVideo = "video";

        /// <summary>
        /// parameters key
        /// </summary>
        private class ParameterName
        {
            internal static string Type = "type";
            internal static string FileName = "file_name";
            internal static string FullPath = "full_path";
            internal static string FileSize = "file_size";
            internal static string ScheduleId = "schedule_id";
        }

        /// <summary>
        /// Error codes sent back as error_cd in the failure XML, so changing a value changes what
        /// the page's script receives.
        /// </summary>
        private class ErrorCode
        {
            internal static string NullType = "NULL_TYPE";
            internal static string NullFileName = "NULL_FILE_NAME";
            internal static string NullFullPath = "NULL_FULL_PATH";
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            
            internal static string InvalidType = "INVALID_TYPE";
            internal static string InvalidFileSize = "INVALID_FILE_SIZE";
            internal static string InvalidContent = "INVALID_CONTENT";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";

            internal static string AlreadyExistContent = "ALREADY_EXIST_CONTENT";
            internal static string AlreadyExistInfo = "ALREADY_EXIST_INFO";

            internal static string ContentsIsBig = "CONTETS_IS_BIG";
            internal static string OverContensCount = "OVER_CONTENTS_COUNT";
        }

        public string GetInterfaceName()
        {
            return "CanRegContentIF";
        }

        /// <summary>
        /// Returns true with success XML when the file may be registered, and false with failure
        /// XML on any rejection. Exceptions other than the two caught types propagate to the
        /// caller.
        /// </summary>
        public bool Request(string parameters, out string responseXml)
        {
            CommonRegChecker commonRegChecker = new CommonRegChecker();
            Utf8StringWriter stringWriter = new Utf8StringWriter();

            bool result = true;
            try
            {
                Parameter p = new Parameter(parameters);

                //必須パラメータが存在しているかチェック
                if (p.ContainsKey(ParameterName.Type) == false)
                {
                    throw new SignageWinException(ErrorCode.NullType, parameters);
                }
                if (p.ContainsKey(ParameterName.FileName) == false)
                {
                    throw new SignageWinException(ErrorCode.NullFileName, parameters);
                }
                if (p.ContainsKey(ParameterName.FullPath) == false)
                {
                    throw new SignageWinException(ErrorCode.NullFullPath, parameters);
                }
                if (p.ContainsKey(ParameterName.ScheduleId) == false)
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                //パラメータの形式をチェック
                if (p[ParameterName.Type] != TypeAudio
                    && p[ParameterName.Type] != TypeStill
                    && p[ParameterName.Type] != TypeVideo)
                {
                    throw new SignageWinException(ErrorCode.InvalidType, p[ParameterName.Type]);
                }
                int scheduleId = 0;
                // An empty schedule_id is allowed and leaves scheduleId at 0, so the paths use a
                // folder named 0. A non-empty value must parse as an int: "7" passes and "7a"
                // fails.
                if (string.IsNullOrEmpty(p[ParameterName.ScheduleId]) == false && int.TryParse(p[ParameterName.ScheduleId], out scheduleId) == false)
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                // GetFileName drops any directory part, so only the bare name is checked; for
                // example, C:\in\clip.mp4 becomes clip.mp4.
                string fileName = Path.GetFileName(p[ParameterName.FileName]);
                // For type video and schedule 5, the two duplicate checks below look for
                // .../5/contents/video/clip.mp4 and .../5/info/contents/video/clip.mp4.info.
                string scheduleRoot = Path.Combine(Persistences.Storage.StorageRootPath, Persistences.Storage.RelativePath, scheduleId.ToString());
                string contentsRoot = Path.Combine(scheduleRoot, "contents", p[ParameterName.Type].ToString());  // 例：/contents/audio
                string infoRoot = Path.Combine(scheduleRoot, "info", "contents", p[ParameterName.Type].ToString());  // 例：/info/contents/audio

                //同一ファイル名のチェック
                if(File.Exists(Path.Combine(contentsRoot,fileName)))
                {
                    throw new SignageWinException(ErrorCode.AlreadyExistContent, p[ParameterName.FileName]);
                }

                if(File.Exists(Path.Combine(infoRoot,fileName+".info")))
                {
                    throw new SignageWinException(ErrorCode.AlreadyExistInfo, p[ParameterName.FileName]);
                }

                //不整合ないようチェック
                IContentChecker contentChecker = this.CreateContentChecker(p[ParameterName.Type]);
                // The checker inspects the source file at full_path, not the target. The quantity
                // check runs only after that passes, and an exception from it skips the success
                // reply.
                if (contentChecker.CanRegist(p[ParameterName.FullPath]))
                {
                    //容量と個数のチェックは最後に行う
                    commonRegChecker.CheckContentsQuantity(infoRoot, p[ParameterName.FullPath]);
                    responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
                }
                else
                {
                    // This rejection is built inline rather than through the factory, giving
                    // result_cd false and error_cd INVALID_CONTENT.
                    XDocument failureResponse = new XDocument(
                        new XDeclaration("1.0", "utf-8", null),
                        new XElement("response",
                            new XElement("result",
                                new XElement("result_cd", false),
                                new XElement("error_cd", ErrorCode.InvalidContent))));

                    failureResponse.Save(stringWriter);
                    responseXml = stringWriter.GetStringBuilder().ToString();
                    result = false;
                }
            }
            catch (MediaInfoCheckException ex)
            {
                // Both catches turn the exception's ErrorCode into failure XML and make the method
                // return false.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode, null);
                result = false;
            }
            catch (SignageWinException ex)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode, null);
                result = false;
            }

            logger.Debug(responseXml);
            return result;
        }

        /// <summary>
        /// Maps a type string to its checker. Request rejects any other type before calling this,
        /// so from Request the default branch does not run.
        /// </summary>
        private IContentChecker CreateContentChecker(string type)
        {
            switch (type)
            {
                case TypeAudio:
                    return new AudioContentChecker();
                case TypeStill:
                    return new StillContentChecker();
                case TypeVideo:
                    return new VideoContentChecker();
                default:
                    throw new SignageWinException(ErrorCode.InvalidType, type);
            }
        }
    }
}
