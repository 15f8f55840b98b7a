/*
 * Answers the browser call named GetScheduleListIF.php by listing schedule info file paths for
 * schedule time-table rows in a requested date range. Request validates the parameters, then
 * narrows a repository query step by step: by schedule id or unassigned rows, the display window,
 * a name search, and the start and end dates. It groups the remaining rows by schedule id and
 * renders one schedule_info element per group. Validation failures raised as SignageWinException
 * become a failure response that holds only the error code.
 */
using SignageWin.Exceptions;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using log4net;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SignageWin.IO;

namespace SignageWin.BrowserInterface
{
    public class GetScheduleList : IBrowserInterface
    {
        private readonly IRepository<ScheduleTimeTable> repository;

        public GetScheduleList(IRepository<ScheduleTimeTable> repository)
        {
            this.repository = repository;
        }

        public GetScheduleList()
            : this(new Repository<SignageContext, ScheduleTimeTable>())
        {

        }

        public string GetInterfaceName()
        {
            return "GetScheduleListIF.php";
        }


        public bool Request(string parameters, out string responseXml)
        {
            var success = true;
            try
            {
                var parameter = new Parameter(parameters);
                // The query starts from every row. Each later Where only adds a deferred filter,
                // so nothing is enumerated until the XElement constructor walks the groups.
                IEnumerable<ScheduleTimeTable> query = repository.Where(e => true);

                if (!parameter.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }

                if (!parameter.ContainsKey(ParameterName.StartDate))
                {
                    throw new SignageWinException(ErrorCode.NullStartDate, parameters);
                }

                if (!parameter.ContainsKey(ParameterName.EndDate))
                {
                    throw new SignageWinException(ErrorCode.NullEndDate, parameters);
                }


                // The display window from ScheduleTimeTable is formatted like ScheduleExecute, so
                // both bounds can be compared with the stored text directly. These two bounds are
                // used only in the numeric-id branch.
                var fromDate = ScheduleTimeTable.GetBeginDisplayDate().ToString(ScheduleTimeTable.ScheduleExecuteDateFormat);
                var toDate = ScheduleTimeTable.GetEndDisplayDate().ToString(ScheduleTimeTable.ScheduleExecuteDateFormat);
                int scheduleId;
                // A numeric id selects that schedule's rows inside the display window. The literal
                // texts "undefined" or "null" instead select rows whose TimeTable has no
                // ScheduleId. Anything else, such as "abc", fails with INVALID_SCHEDULE_ID.
                if (int.TryParse(parameter[ParameterName.ScheduleId], out scheduleId))
                {
                    query = query.Where(s => s.ScheduleId.Equals(scheduleId) && fromDate.CompareTo(s.ScheduleExecute) <= 0
                                                                             && s.ScheduleExecute.CompareTo(toDate) <= 0
                    );
                }
                else if (parameter[ParameterName.ScheduleId].Equals("undefined") || parameter[ParameterName.ScheduleId].Equals("null"))
                {
                    query = query.Where(st => !st.TimeTable.ScheduleId.HasValue);
                }
                else
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                DateTime startDate;
                // Both dates must match ScheduleExecuteDateFormat exactly under the ja-JP culture.
                // The parsed values serve only the order check in CompareDate, while the filters
                // below compare the original parameter text.
                if (!DateTime.TryParseExact(parameter[ParameterName.StartDate], ScheduleTimeTable.ScheduleExecuteDateFormat, new CultureInfo("ja-JP"), DateTimeStyles.None, out startDate))
                {
                    throw new SignageWinException(ErrorCode.InvalidStartDate, parameters);
                }

                DateTime endDate;
                if (!DateTime.TryParseExact(parameter[ParameterName.EndDate], ScheduleTimeTable.ScheduleExecuteDateFormat, new CultureInfo("ja-JP"), DateTimeStyles.None, out endDate))
                {
                    throw new SignageWinException(ErrorCode.InvalidEndDate, parameters);
                }
                CompareDate(startDate, endDate);

                if (parameter.ContainsKey(ParameterName.Search))
                {
                    var search = parameter[ParameterName.Search];
                    // The search text is matched as a substring of the schedule name. When the
                    // parameter is absent, no name filter is applied.
                    query = query.Where(s => s.Schedule.Name.Contains(search));
                }

                //スケジュール実行日時が開始日より前のデータを除外する。
                if (parameter.ContainsKey(ParameterName.StartDate))
                {
                    var startDateString = parameter[ParameterName.StartDate];
                    query = query.Where(s => s.ScheduleExecute.CompareTo(startDateString) >= 0);
                }

                //スケジュール実行日時が終了日より後のデータを除外する。
                if (parameter.ContainsKey(ParameterName.EndDate))
                {
                    var endDateString = parameter[ParameterName.EndDate];
                    query = query.Where(s => s.ScheduleExecute.CompareTo(endDateString) <= 0);
                }

                // Rows are grouped by ScheduleId, so each group becomes one schedule_info element
                // and each row in it one schedule_info_path.
                var groupQuery = query.GroupBy(sc => sc.ScheduleId);

                var xmlschedulelist = new XElement("schedule_info_list",
                    groupQuery.Select(gs =>
                         new[]
                            {
                                new XElement("schedule_info",
                                        new XElement(ParameterName.ScheduleId, string.Format("{0:D2}",gs.Key)),
                                        new XElement("schedule_path_list",
                                            gs.AsEnumerable().Select(inner =>  new[]
                                                    {
                                                        new XElement("schedule_info_path",
                                                            SignagePath.Combine(gs.Key.ToString(), "info", "schedule", inner.ScheduleExecute + ".sch" )
                                                        )
                                                    }
                                            )
                                        )
                                )
                            }
                        )
               );

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(xmlschedulelist);
            }
            catch (SignageWinException e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, null);
                success = false;
            }

            logger.Debug(responseXml);
            return success;
        }

        /// <summary>
        /// Equal dates pass. Only a start later than the end throws LARGE_STARTDATE, with the end
        /// date as the exception detail, which CreateFailXml does not receive.
        /// </summary>
        private void CompareDate(DateTime startDate, DateTime endDate)
        {
            if (startDate > endDate)
                throw new SignageWinException(ErrorCode.LargeStartDate, endDate.ToString());
        }



        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string Search = "search";
            internal static string StartDate = "start_date";
            internal static string EndDate = "end_date";
        }

        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullStartDate = "NULL_START_DATE";
            internal static string NullEndDate = "NULL_END_DATE";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidStartDate = "INVALID_START_DATE";
            internal static string InvalidEndDate = "INVALID_END_DATE";
            internal static string FaildGetFilelist = "FAILED_GET_FILELIST";
            internal static string LargeStartDate = "LARGE_STARTDATE";
        }
    }
}
