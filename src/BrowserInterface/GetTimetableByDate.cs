/*
 * Answers a browser request for the timetables that apply on one date. It validates and parses the
 * date parameter, then builds a projector_info_list XML with one projector_info per equipment
 * record, ordered by Id. Each projector carries its assigned schedule when that schedule has a
 * timetable entry keyed by the date as yyyyMMdd or by the date's weekday name. The schedule comes
 * with the XML path of the timetable chosen for that day. Validation failures become error-code
 * fail XML instead of being thrown to the caller.
 */
using log4net;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// タイムテーブル取得処理。
    /// </summary>
    public class GetTimetableByDate : IBrowserInterface
    {
        /// <summary>
        /// ロガー。
        /// </summary>
        private static readonly ILog logger =  LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// リポジトリファクトリ。
        /// </summary>
        private RegContentFactory factory;

        /// <summary>
        /// パラメータ名。
        /// </summary>
        private class ParameterName
        {
            /// <summary>
            /// 日付。
            /// </summary>
            internal static string Date = "date";
        }

        /// <summary>
        /// エラーコード。
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// 日付未送信。
            /// </summary>
            internal static string NullDate = "NULL_DATE";

            /// <summary>
            /// 日付不正。
            /// </summary>
            internal static string InvalidDate = "INVALID_DATE";
        }

       /// <summary>
       /// コンストラクタ。
       /// </summary>
       /// <param name="factory">リポジトリファクトリ。</param>
        public GetTimetableByDate(RegContentFactory factory)
        {
            // The factory supplies the equipment, schedule and timetable repositories that Request
            // creates on every call; the parameterless constructor passes a new RegContentFactory
            // here.
            this.factory = factory;
        }

        /// <summary>
        /// デフォルトコンストラクタ。
        /// </summary>
        public GetTimetableByDate() : this(new RegContentFactory())
        {
        }

        /// <summary>
        /// インターフェース名取得APIを取得する。
        /// </summary>
        /// <returns>インターフェース名取得API [GetTimetableByDateIF.php]</returns>
        public string GetInterfaceName()
        {
            return "GetTimetableByDateIF.php";
        }

        /// <summary>
        /// リクエスト処理。
        /// </summary>
        /// <param name="parameters">リクエストパラメータ</param>
        /// <param name="responseXml">レスポンスパラメータ</param>
        /// <returns>true：成功、false：失敗</returns>
        public bool Request(string parameters, out string responseXml)
        {
            // Stays true unless a SignageWinException is caught; the caller receives it together
            // with the success or fail XML.
            var result = true;

            // Only SignageWinException is caught below, so errors raised while reading the
            // parameter string or querying the repositories propagate to the caller.
            try
            {
                var param = new Parameter(parameters);

                //////////////////////////////////////////////
                // バリデーション
                //////////////////////////////////////////////
                // 日付
                if (!param.ContainsKey(ParameterName.Date))
                {
                    // A request without a date key fails with NULL_DATE, and the raw parameter
                    // string travels with the exception.
                    throw new SignageWinException(ErrorCode.NullDate, parameters);
                }

                // The parsed date becomes two lookup keys below: eight digits of year, month and
                // day from ToString("yyyyMMdd"), and the DayOfWeek enum name such as Monday, which
                // does not depend on the current culture.
                DateTime date;
                // TryParse follows the current culture's date formats; text it cannot read,
                // including an empty value, yields INVALID_DATE.
                if (!DateTime.TryParse(param[ParameterName.Date], out date))
                {
                    throw new SignageWinException(ErrorCode.InvalidDate, parameters);
                }

                // yyyymmddの形式にしとく
                string scheduleExecute = date.ToString("yyyyMMdd");

                // 曜日を文字列にかえて保持。
                string weekDay = date.DayOfWeek.ToString();

                // New repositories are created from the factory on every request, and all three
                // are used together in the query below.
                var equipRepository = factory.CreateRepository(typeof(Equipment)) as IRepository<Equipment>;
                var scheduleRepository = factory.CreateRepository(typeof(Schedule)) as IRepository<Schedule>;
                // A projector gets a schedule only when the schedule's Id equals the projector's
                // ScheduleId and one of its timetable entries has ScheduleExecute equal to the
                // yyyyMMdd string or the weekday name. A projector without a ScheduleId or without
                // such an entry gets a projector_info with only id and name. timetable_path looks
                // up the entry keyed by the exact date first and falls back to the weekday entry,
                // so a date-specific timetable takes precedence over the weekly one.
                var scheduleTimeTableRepository = factory.CreateRepository(typeof(ScheduleTimeTable)) as IRepository<ScheduleTimeTable>;
 
                // プロジェクター情報取得
                var xml = new XElement("projector_info_list", equipRepository.ListAll().OrderBy(p => p.Id).Select(p => 
                    new XElement[]
                    {
                       new XElement("projector_info",
                                        new XElement("projector_id", p.Id),
                                        new XElement("projector_name", p.DeviceName),
                                        // スケジュール情報の検索条件
                                        // projectorに設定されているテーブルスケジュールが指定された日付に実行されるか否か
                                        scheduleRepository.FindAll(s => p.ScheduleId != null && p.ScheduleId == s.Id
                                                           && s.ScheduleTimeTables.Any(st => st.ScheduleExecute.Equals(scheduleExecute) || st.ScheduleExecute.Equals(weekDay))).Select(sch => 
                                                               new XElement[]
                                                               {
                                                                   new XElement("schedule_info",
                                                                                new XElement("schedule_id", sch.Id),
                                                                                new XElement("schedule_name", sch.Name),
                                                                                new XElement("timetable_path",
                                                                                             scheduleTimeTableRepository.SingleOrDefault(st => st.ScheduleId == sch.Id && st.ScheduleExecute.Equals(scheduleExecute)) != null ?
                                                                                             scheduleTimeTableRepository.SingleOrDefault(st => st.ScheduleId == sch.Id && st.ScheduleExecute.Equals(scheduleExecute)).TimeTable.GetXmlFilePath() :
                                                                                             scheduleTimeTableRepository.SingleOrDefault(st => st.ScheduleId == sch.Id && st.ScheduleExecute.Equals(weekDay)).TimeTable.GetXmlFilePath()))
                                                               }.ToArray())
                                        )
                    }.ToArray()).ToArray());

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(xml);
            }
            catch (SignageWinException se)
            {
                result = false;
                // The fail XML carries only the exception's error code; the offending parameter
                // string is not put into the response.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(se.ErrorCode);
            }

            // Both the success and the fail response are logged at Debug level before the result
            // is returned.
            logger.Debug(responseXml);

            return result;
        }
    }
}
