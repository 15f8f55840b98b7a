/*
 * Answers the browser call named GetScheduleInfoIF.php by reading one schedule info file from
 * storage and returning its XML inside a success response. Request checks the query parameters,
 * resolves the requested relative path under the storage root, reads the whole file and parses it
 * as XML. Any SignageWinException raised on the way becomes a failure response that carries only
 * its error code.
 */
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences;
using log4net;
using System.IO;
using System.Reflection;

namespace SignageWin.BrowserInterface
{
    public class GetScheduleInfo : IBrowserInterface
    {
        public string GetInterfaceName()
        {
            return "GetScheduleInfoIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            var success = true;
            try
            {
                var parameter = new Parameter(parameters);
                var scheduleId = 0;


                if (!parameter.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }

                if (!parameter.ContainsKey(ParameterName.ScheduleInfoPath))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleInfoPath, parameters);
                }
                // An empty value or the literal text "null" is accepted as it stands. Any other
                // value must parse as an int, so "abc" fails with INVALID_SCHEDULE_ID while "" and
                // "12" pass.
                if (!string.IsNullOrEmpty(parameter[ParameterName.ScheduleId])
                    && parameter[ParameterName.ScheduleId] != "null"
                    && !int.TryParse(parameter[ParameterName.ScheduleId], out scheduleId))
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                string info;

                var filePath = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, parameter[ParameterName.ScheduleInfoPath]);

                // The resolved path must fall under storage, as judged by
                // RegDayInfo.IsUnderStorage, and must name an existing file. If either check
                // fails, the method reports INVALID_SCHEDULE_INFO_PATH with the caller's relative
                // path as the detail.
                if (!RegDayInfo.IsUnderStorage(filePath) || !File.Exists(filePath))
                throw new SignageWinException(ErrorCode.InvalidScheduleInfoPath, parameter[ParameterName.ScheduleInfoPath]);

                using (var reader = File.OpenText(filePath))
                {
                    info = reader.ReadToEnd();
                }

                // Only SignageWinException is caught below. An exception from opening the file, or
                // from XElement.Parse on text that is not XML, leaves this method instead of
                // producing a failure response.
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(System.Xml.Linq.XElement.Parse(info));
            }
            catch (SignageWinException e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, null);
                success = false;
            }
            // Success and failure responses are both logged at debug level before the flag is
            // returned.
            logger.Debug(responseXml);
            return success;
        }

        
        
        
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string ScheduleInfoPath = "schedule_info_path";
        }

        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullScheduleInfoPath = "NULL_SCHEDULE_INFO_PATH";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidScheduleInfoPath = "INVALID_SCHEDULE_INFO_PATH";
            internal static string FailedGetFileList = "FAILED_GET_FILELIST";
        }
    }
}
