/*
 * Imports a schedule written by SD output (a folder) or a schedule tar file as a new schedule.
 * UploadScheduleDataFactory picks the ScheduleData subclass from the parameters, and its Upload
 * does the work. The parameter names and error codes are shared with those subclasses.
 */
using log4net;
using System;
using System.Reflection;
using SignageWin.Exceptions;
using SignageWin.Persistences;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// スケジュールデータのアップロードを行う
    /// </summary>
    public class UploadScheduleData : IBrowserInterface
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Parameter keys read by the factory and the ScheduleData subclasses, kept internal for
        /// them.
        /// </summary>
        internal class ParameterName
        {
            internal static string ScheduleName = "schedule_name";
            internal static string Upload = "upload";
            internal static string UploadFilePath = "upload_file_path";
            internal static string UploadFolderPath = "upload_folder_path";
        }

        /// <summary>
        /// Codes the subclasses throw in SignageWinException; Request passes them unchanged into
        /// the fail XML.
        /// </summary>
        internal class ErrorCode
        {
            internal static string NullScheduleName = "NULL_SCHEDULE_NAME";
            internal static string InvalidUpload = "INVALID_UPLOAD";
            internal static string AlreadyExistScheduleName = "ALREADY_EXIST_SCHEDULE_NAME";
            internal static string LimitScheduleCount = "LIMIT_SCHEDULE_COUNT";
            internal static string NotfoundContentsFolder = "NOTFOUND_CONTENTS_FOLDER";
            internal static string FailedGetDefaultSettingInfo = "FAILED_GET_DEFAULT_SETTING_INFO";
            internal static string FailedGetEnvironmentInfo = "FAILED_GET_ENVIRONMENT_INFO";
            internal static string FailedTarUpload = "FAILED_TAR_UPLOAD";
            internal static string NullUploadFilePath = "NULL_UPLOAD_FILE_PATH";
            internal static string NullUploadFolderPath = "NULL_UPLOAD_FOLDER_PATH";
            internal static string InvalidFolderPath = "INVALID_FOLDER_PATH";
            internal static string FailedGetBackupinfo = "FAILED_GET_BACKUPINFO";
        }

        public string GetInterfaceName()
        {
            return "UploadScheduleDataIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            bool result = true;
            try
            {
                var param = new Parameter(parameters);
                // The factory chooses the subclass from the parameters. Upload runs to the end on
                // this thread and reports every failure by throwing.
                UploadScheduleDataFactory.Create(param, new RegContentFactory()).Upload();
                // The success reply carries no data.
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException e)
            {
                // The subclass's own code reaches the page.
                logger.Error(e.Message, e);
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
                result = false;
            }
            catch (Exception e)
            {
                // Any other exception gives OTHER_ERROR, a code not listed in ErrorCode.
                logger.Error(e.Message, e);
                responseXml = ResponseWebIFXmlFactory.CreateFailXml("OTHER_ERROR");
                result = false;
            }
            // The reply is logged on success and failure alike.
            logger.Debug(responseXml);
            return result;
        }
    }
}
