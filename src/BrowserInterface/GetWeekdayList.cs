/*
 * Lists the schedule files of weekday-style schedules. ScheduleTimeTable rows whose type is
 * neither EveryDay nor OnlyOnce are narrowed to the requested schedule. Each row becomes a
 * weekday_info_path ending in its ScheduleExecute value plus ".sch", and the paths are wrapped in
 * a single weekday_info carrying the two-digit schedule id. A schedule_id of "null" gives an empty
 * list, other non-numeric values fail with INVALID_SCHEDULE_ID, unexpected exceptions become
 * FAILED_GET_FILELIST, and the response is logged at debug level.
 */
using System;
using System.Collections.Generic;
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
    public class GetWeekdayList : IBrowserInterface
    {
        // 輪番リスト取得I/F
        //  |-request---------------|-------------------response---------------------------------------------|
        //  |
        //  |------GetWeekdayListIF.php?schedule_id=09（正常） ---->
        //                                                   <-- REP_RESULT:OK\t
        //                                                       <weekday_info_list>
        //                                                       <weekday_info>
        //                                                       <schedule_id> -- |
        //                                                       <weekday_path_list>
        //                                                       <weekday_info_path>
        //                                                       <weekday_info_path> -- |
        //                                                       <weekday_info_path> -- |
        //                                                       <weekday_info_path> -- |
        //                                                       <重複曜日パス> -- |
        //  |-------GetWeekdayListIF.php?schedule_id=08（異常）-----> 
        //                                                 <-- REP_RESULT:FAIL \t
        //                                                     ERR_CODE:INVALID_SCHEDULE_ID -- |

        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Source of schedule rows; the parameterless constructor creates a
        /// Repository&lt;SignageContext, ScheduleTimeTable&gt;.
        /// </summary>
        private IRepository<ScheduleTimeTable> repository;
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
        }
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string FailedGetFilelist = "FAILED_GET_FILELIST";
        }

        public GetWeekdayList(IRepository<ScheduleTimeTable> repository) {
            this.repository = repository;
        }

        public GetWeekdayList() : this(new Repository<SignageContext, ScheduleTimeTable>()) {        }

        #region IBrowserInterface member
        public string GetInterfaceName()
        {
            return "GetWeekdayListIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            bool ret = true;

            try
            {
                // 受信データからスケジュールIDを取り出し
                Parameter param = new Parameter(parameters);
                
                // 日時スケジュール取得
                var list = repository.Where(sch => sch.ScheduleType != ScheduleKind.EveryDay &&
                                                   sch.ScheduleType != ScheduleKind.OnlyOnce);

                // スケジュールIDを引き数から取得
                // schedule_idが設定されていない場合はエラー
                if (param.ContainsKey(ParameterName.ScheduleId) == false)
                {
                    // The type filter is set up before this check, but a missing key still ends
                    // the request with NULL_SCHEDULE_ID.
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                // schedule_idが数値以外ならエラー、"null"なら空のリスト
                int scheduleId;

                // Unlike the other list requests, an empty value is not accepted: "" fails to
                // parse, is not "null", and so gives INVALID_SCHEDULE_ID.
                if (int.TryParse(param[ParameterName.ScheduleId], out scheduleId) == false)
                {
                    if (param[ParameterName.ScheduleId].Equals("null") == false)
                    {
                        throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                    }
                    else
                    {
                        // For "null", scheduleId stays 0 and no rows are listed, so the response
                        // carries schedule_id "00" and an empty weekday_path_list.
                        list = new List<ScheduleTimeTable>().AsEnumerable();
                    }
                }
                else
                {
                    // Example: "09" gives 9 and keeps only the weekday-style rows of schedule 9.
                    list = list.Where(sch => sch.ScheduleId.Equals(scheduleId));
                }


                // レスポンスXML作成
                XElement msg = new XElement("weekday_info_list",
                    new XElement("weekday_info",
                        new XElement("schedule_id", string.Format("{0:D2}",scheduleId)),
                        new XElement("weekday_path_list",
                                     list.Select(st => 
                                            new XElement("weekday_info_path", 
                                                SignagePath.Combine(scheduleId.ToString(), "info","schedule",st.ScheduleExecute + ".sch") 
                                        )))
                    )
                );
                // Example: schedule 9 with ScheduleExecute "20151101" yields schedule_id "09" and
                // a path combined from "9", "info", "schedule" and "20151101.sch".
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(msg);
            }
            catch (SignageWinException ex)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode);
                ret = false;
            }
            catch (Exception)
            {
                // Repository errors and any other exception not raised by validation map to
                // FAILED_GET_FILELIST.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.FailedGetFilelist);
                ret = false;
            }
            logger.Debug(responseXml);
            return ret;
        }

        #endregion
    }
}
