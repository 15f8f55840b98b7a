/*
 * Returns the day-information list for a schedule. TimeTable rows from the repository are filtered
 * by schedule id and optionally by a search string. Each row becomes a day_info_path built from
 * the schedule id and the row's sequence number. SignageWinException failures return their own
 * error code and any other exception becomes FAILED_GET_FILELIST, so Request always produces a
 * response, which it logs at debug level.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SignageWin.Exceptions;
using SignageWin.IO;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using log4net;

namespace SignageWin.BrowserInterface
{
    public class GetDayList : IBrowserInterface
    {
        // 日情報リスト取得I/F
        //  |-request--------|-------------------response--------------------------|
        //  |
        //  |------GetDayListIF.php?schedule_id=09（正常） --------->
        //                                                       <-- REP_RESULT:OK\t
        //                                                           <day_info_list>
        //                                                           <day_info_path> --|
        //                                                           <day_info_path> --|
        //  |------GetDayListIF.php?schedule_id=無し（異常）-------->
        //                                                    <-- REP_RESULT:FAIL\t
        //                                                        ERR_CODE:NULL_SCHEDULE_ID --|

        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string Search = "search";
        }
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string FailedGetFilelist = "FAILED_GET_FILELIST";
        }

        /// <summary>
        /// Supplied by the first constructor; the parameterless one builds a
        /// Repository&lt;SignageContext, TimeTable&gt;.
        /// </summary>
        private IRepository<TimeTable> repository;

        public GetDayList(IRepository<TimeTable> repository) {
            this.repository = repository;
        }

        public GetDayList() : this(new Repository<SignageContext, TimeTable>()) {
        }

        #region IBrowserInterface member
        public string GetInterfaceName()
        {
            return "GetDayListIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            bool ret = true;

            try
            {
                // 受信データからスケジュールIDを取り出し
                Parameter param = new Parameter(parameters);
                //schedule_idが設定されていないならエラー
                if (param.ContainsKey(ParameterName.ScheduleId) == false)
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                //schedule_idが空・"null"以外で数値でないならエラー
                int scheduleId;
                // Empty or "null" values are allowed and mean "no schedule"; any other non-numeric
                // value is rejected.
                if (!string.IsNullOrEmpty(param[ParameterName.ScheduleId]) && param[ParameterName.ScheduleId] != "null" &&
                    !int.TryParse(param[ParameterName.ScheduleId], out scheduleId))
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                //日情報リスト取得
                var list = repository.ListAll().AsEnumerable();
                // All rows come from ListAll and are filtered in memory. If parsing fails,
                // TryParse sets scheduleId to 0, and that 0 is later written into every path for
                // the "no schedule" case.
                if (int.TryParse(param[ParameterName.ScheduleId], out scheduleId))
                {
                    list = list.Where(tt => tt.ScheduleId != null && tt.ScheduleId.Value.Equals(scheduleId));
                }
                else
                {
                    // For an empty or "null" schedule_id, only rows with no schedule id are
                    // listed.
                    list = list.Where(tt => tt.ScheduleId == null);
                }

                if (param.ContainsKey(ParameterName.Search))
                {
                    string search = param[ParameterName.Search];
                    // Example: search "3" matches a row with Id 3 through its text "03", and
                    // matches a row named "Holiday3" through its name.
                    if (!string.IsNullOrEmpty(search) && search != "null")
                    {
                        list = list.Where(tt => 
                            string.Format("{0:D2}", tt.Id).Contains(search) ||
                            tt.Name.Contains(search)
                            );
                    }
                }
                // レスポンスXML作成
                XElement msg = new XElement("day_info_list",
                                             list.Select(timeTable => new XElement[]{
                                                          new XElement("day_info_path",
                                                          SignagePath.Combine(scheduleId.ToString(), "info", "day",
                                                              string.Format("day_{0:D2}.list", timeTable.SequenceNumber)
                                                              ))
                })); 
                // Example: schedule_id=09 and SequenceNumber 4 give the path parts "9", "info",
                // "day" and "day_04.list". The schedule id is written without padding, while the
                // sequence number gets two digits.
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(msg);
            }
            catch (SignageWinException ex)
            {
                ret = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode);
            }
            catch (Exception)
            {
                // Any other failure, such as a repository error, is reported as
                // FAILED_GET_FILELIST instead of leaving Request.
                ret = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FailedGetFilelist);
            }

            logger.Debug(responseXml);
            return ret;
        }
        #endregion
    }
}
