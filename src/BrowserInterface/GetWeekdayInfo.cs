/*
 * Returns the contents of one weekday information file. It requires weekday_info_path and checks
 * schedule_id only when supplied. It then resolves the path under storage, reads the file and
 * embeds its parsed XML in an OK response. A missing file or one outside storage gives
 * INVALID_WEEKDAY_INFO_PATH, other failures give FAILED_GET_FILELIST, and the response is logged
 * at debug level.
 */
using System;
using System.IO;
using System.Reflection;
using SignageWin.Exceptions;
using SignageWin.IO;
using log4net;
using SignageWin.Persistences;

namespace SignageWin.BrowserInterface
{
    public class GetWeekdayInfo : IBrowserInterface
    {
        // 輪番情報ファイル取得I/F
        //  |-request--|---------------------response-----------------------|
        //  | 
        //  |--GetWeekdayInfoIF.php?weekday info path=<存在しない曜日情報ファイル>（異常） -->
        //                             <-- REP_RESULT:FAIL\t
        //                                 ERR_CODE:INVALID_WEEKDAY_INFO_PATH -- |
        //  |
        //  |--GetWeekdayInfoIF.php?weekday info path=<取得済みの曜日情報ファイル>（正常） -->
        //                             <-- REP_RESULT:OK\t
        //                                 <曜日ファイル>  -- |

        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string WeekdayInfoPath = "weekday_info_path";
        }
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullWeekdayInfoPath = "NULL_WEEKDAY_INFO_PATH";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidWeekdayInfoPath = "INVALID_WEEKDAY_INFO_PATH";
            internal static string FailedGetFilelist = "FAILED_GET_FILELIST";
        }

        #region IBrowserInterface メンバ

        public string GetInterfaceName()
        {
            return "GetWeekdayInfoIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            bool ret = true;

            try
            {
                // 受信データからパラメータを取り出し
                Parameter param = new Parameter(parameters);

                //weekday info path無し
                if (param.ContainsKey(ParameterName.WeekdayInfoPath) == false)
                {
                    // weekday_info_path is the only required parameter of this request.
                    throw new SignageWinException(ErrorCode.NullWeekdayInfoPath, parameters);
                }

                //schedule_idが数値以外、無効な値
                int scheduleId; 
                // Unlike the list requests, schedule_id may be absent. When present, empty and
                // "null" are accepted, and only other non-numeric values are rejected.
                if (param.ContainsKey(ParameterName.ScheduleId) && 
                    !string.IsNullOrEmpty(param[ParameterName.ScheduleId]) && 
                    param[ParameterName.ScheduleId] != "null" &&
                    !int.TryParse(param[ParameterName.ScheduleId], out scheduleId))
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                // 曜日情報ファイルパスの組み立て
                string weekdayInfoPath = SignagePath.Combine(Persistences.Storage.StorageRootPath, Persistences.Storage.RelativePath, param[ParameterName.WeekdayInfoPath]);

                // ファイル存在チェック
                if (!RegDayInfo.IsUnderStorage(weekdayInfoPath) || System.IO.File.Exists(weekdayInfoPath) == false)
                {
                    // A path that resolves outside storage and a path that does not exist give the
                    // same error code.
                    throw new SignageWinException(ErrorCode.InvalidWeekdayInfoPath, param[ParameterName.WeekdayInfoPath]);
                }

                // 曜日情報ファイルを読んで,content_result_info部に格納
                using (StreamReader sr = new StreamReader(weekdayInfoPath))
                {
                    // The whole file is read as text and must hold a single XML root element;
                    // otherwise XElement.Parse throws, and the general handler reports
                    // FAILED_GET_FILELIST.
                    string dayInfoContent = sr.ReadToEnd();
                    responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(System.Xml.Linq.XElement.Parse(dayInfoContent));
                }
            }
            catch (SignageWinException ex)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode);
                ret = false;
            }
            catch (Exception)
            {
                // Read or parse errors, and any other exception not raised by validation, end up
                // here.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FailedGetFilelist);
                ret = false;
            }

            logger.Debug(responseXml);
            return ret;
        }

        #endregion
    }
}
