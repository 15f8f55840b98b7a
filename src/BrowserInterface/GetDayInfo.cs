/*
 * Returns a day-info XML file from storage wrapped in a success response. Request requires
 * schedule_id and day_info_path, and schedule_id must be an int unless it is empty or "null". The
 * file path is resolved under the storage root and must stay inside it and exist. The file is
 * loaded and returned as it is. Failures are returned as XML holding an error code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using log4net;
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;

namespace SignageWin.BrowserInterface
{
    public class GetDayInfo : IBrowserInterface
    {
        /// <summary>
        /// ログ出力
        /// </summary>
        private static readonly ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string DayInfoPath = "day_info_path";
        }

        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullDayInfoPath = "NULL_DAY_INFO_PATH";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidDayInfoPath = "INVALID_DAY_INFO_PATH";
            internal static string NotFoundItemInfo = "NOTFOUND_ITEM_INFO";
            internal static string AfterStartTime = "AFTER_START_TIME";
            internal static string InvalidXmlFormat = "INVALID_XML_FORMAT";
        }

        public string GetInterfaceName()
        {
            return "GetDayInfoIF.php";
        }

        /// <summary>
        /// Expands both paths to absolute form and compares them as a case-insensitive prefix. The
        /// root is given a trailing separator so that a sibling such as "storage2" does not count
        /// as inside "storage". An empty base directory falls back to the current directory.
        /// </summary>
        private static bool IsInsideStorage(string path)
        {
            var baseDir = SignagePath.ConvertToWindowsPath(SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath));
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            var full = Path.GetFullPath(SignagePath.ConvertToWindowsPath(path));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public bool Request(string parameters, out string responseXml)
        {
            // Built before the try block, so anything the Parameter constructor throws propagates
            // out of Request instead of becoming failure XML.
            var req = new Parameter(parameters);
            var result = true;
            try
            {
                var scheduleId = 0;

                if (!req.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                if(!req.ContainsKey(ParameterName.DayInfoPath))
                {
                    throw new SignageWinException(ErrorCode.NullDayInfoPath, parameters);
                }
                // An empty value or the literal "null" is allowed through; any other text that is
                // not an int is rejected.
                if (!string.IsNullOrEmpty(req[ParameterName.ScheduleId]) && req[ParameterName.ScheduleId] !="null" && (!int.TryParse(req[ParameterName.ScheduleId], out scheduleId)))
		        {
			        throw new SignageWinException(ErrorCode.InvalidScheduleId,parameters);
		        }

                // Repeats the parse; for an empty value or "null" the parse fails and scheduleId
                // becomes 0.
                int.TryParse(req[ParameterName.ScheduleId], out scheduleId);

                var path = SignagePath.Combine(Storage.StorageRootPath, Storage.RelativePath, req[ParameterName.DayInfoPath]);
                // A path outside storage and a missing file both report NotFoundItemInfo, carrying
                // the resolved path rather than the raw parameter.
                if (!IsInsideStorage(path) || !File.Exists(path))
                {
                    throw new SignageWinException(ErrorCode.NotFoundItemInfo, path);

                }

                // Malformed XML makes Load throw an exception that the catch block does not
                // handle.
                var itemInfo = XElement.Load(path);

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(itemInfo);
            }
            catch (SignageWinException e)
            {
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
            }
            logger.Debug(responseXml);
            return result;
		}
    }
}
