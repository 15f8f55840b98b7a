/*
 * Handles a request that assigns a time table to one weekday of a schedule, and answers with
 * response XML. Request reads schedule_id, week_id and weekday_info from the parameter string and
 * parses weekday_info into a WeekDay XML object through the factory. It then finds the time table
 * matching the schedule and sequence number, and either repoints the existing weekday entry or
 * adds a new one. The entry is serialized and written through Storage, the repository is saved,
 * and ResponseWebIFXmlFactory builds the reply. An exception becomes a failure reply instead of
 * leaving the method.
 */
using System;
using System.Linq;
using SignageWin.Persistences;
using SignageWin.Exceptions;
using SignageWin.Persistences.Xml;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using System.Xml.Linq;
using System.IO;

namespace SignageWin.BrowserInterface
{
    public class RegWeekdayInfo : IBrowserInterface
    {
        /// <summary>
        /// Supplies the XML parser and the repositories that Request uses. The parameterless
        /// constructor creates its own instance; the other lets a caller pass one in.
        /// </summary>
        private RegContentFactory factory;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="factory">コンテンツ情報取得インスタンス</param>
        public RegWeekdayInfo(RegContentFactory factory)
        {
            this.factory = factory;
        }
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RegWeekdayInfo()
            : this(new RegContentFactory())
        {
        }

        /// <summary>
        /// インターフェース名を返します。
        /// </summary>
        /// <returns>インターフェース名</returns>
        public string GetInterfaceName()
        {
            return @"RegWeekdayInfoIF.php";
        }

        /// <summary>
        /// リクエストを行い、
        /// レスポンスへの処理を行います。
        /// リクエストで渡されたXMLの値を、Entitiesへ格納し、
        /// マネージャがファイル生成を行います。
        /// エラー時はエラーコードを含むレスポンスXMLを返します
        /// </summary>
        /// <param name="parameters">リクエスト情報</param>
        /// <param name="responseXml">レスポンス情報</param>
        /// <returns>
        /// リクエストが正しく行われた場合はtrue
        /// それ以外はfalse
        /// </returns>
        public bool Request(string parameters, out string responseXml)
        {
            try
            {
                Parameter request = new Parameter(parameters);
                // Stays 0 unless schedule_id is present and parses, so an absent, empty or "null"
                // value all mean schedule 0.
                int scheduleId = 0;

                // リクエスト情報を取得し、値があるかチェック。
                if (!request.ContainsKey(ParameterName.WeekdayInfo))
                {
                    throw new SignageWinException(ErrorCode.NullWeekdayInfo, parameters);
                }
                if (!request.ContainsKey(ParameterName.WeekId))
                {
                    throw new SignageWinException(ErrorCode.NullWeekId, parameters);
                }
                // schedule_id is optional here. The conditions short-circuit, so TryParse runs
                // only for a present, non-empty value other than "null". For example, "12" sets
                // scheduleId to 12, while "abc" throws INVALID_SCHEDULE_ID.
                if ((request.ContainsKey(ParameterName.ScheduleId))
                    && (!string.IsNullOrEmpty(request[ParameterName.ScheduleId]))
                    && (request[ParameterName.ScheduleId] != "null")
                    && (!int.TryParse(request[ParameterName.ScheduleId],out scheduleId))
                    )
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }
                // XmlBaseを作る
                var xmlBase = this.factory.CreateXmlBase(new StringReader(request[ParameterName.WeekdayInfo])) as SignageWin.Persistences.Xml.WeekDay;
                xmlBase.WeekId = request[ParameterName.WeekId];

                // Repository,Entityを作る
                IRepository<ScheduleTimeTable> scheduleTimeTableRepository = this.factory.CreateRepository(typeof(ScheduleTimeTable)) as IRepository<ScheduleTimeTable>;
                IRepository<TimeTable> timeTableRepository = this.factory.CreateRepository(typeof(TimeTable)) as IRepository<TimeTable>;

                ScheduleTimeTable timeTableEntity = null;
                // An unknown week_id throws here, before any repository change, so nothing is
                // stored for it.
                ScheduleKind weekday = ConvertWeekId(request[ParameterName.WeekId]);
                // The time table is matched by the request's schedule and by the sequence number
                // carried in the weekday XML as Id. Its Id is what the weekday entry will point
                // to.
                TimeTable timeTableOnDB = timeTableRepository.Single(t => t.ScheduleId.HasValue
                    && (t.ScheduleId.Value.Equals(scheduleId) && t.SequenceNumber.Equals(xmlBase.Id)));
                // Each schedule has one entry per day. If the entry exists, it is repointed to the
                // found time table. Otherwise a new entry is added, with ScheduleExecute holding
                // the enum name, such as "Monday" for week_id "1".
                if (scheduleTimeTableRepository.Any(st => st.ScheduleId.Equals(scheduleId) && st.ScheduleType == weekday))
                {
                    timeTableEntity = scheduleTimeTableRepository.Single(st => st.ScheduleId.Equals(scheduleId) && st.ScheduleType == weekday);
                    timeTableEntity.TimeTableId = timeTableOnDB.Id;
                    timeTableEntity.TimeTable = timeTableOnDB;
                }
                else
                {
                    timeTableEntity = new ScheduleTimeTable()
                    {
                        ScheduleId = scheduleId,
                        ScheduleType = weekday,
                        ScheduleExecute = weekday.ToString(),
                        TimeTableId = timeTableOnDB.Id
                    };
                    scheduleTimeTableRepository.Add(timeTableEntity);
                }
                // The stored XML is rebuilt from the entity rather than copied from the request
                // text.
                string xmlString = SignageWin.Persistences.Xml.XmlStringFactory.CreateXmlString(timeTableEntity);
                Storage storage = Storage.CreateInstance(xmlBase, scheduleId, "01");
                storage.CreateXml(xmlString);
                // ここにレスポンスを設定する。
                XElement addNode = new XElement("weekly_info_path", xmlBase.ItemInfo);
                // The reply only reports xmlBase.ItemInfo as weekly_info_path. It is built before
                // the repository is saved; if saving throws, a catch replaces it with a failure
                // reply and false is returned, while the file written above remains.
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(addNode);
                scheduleTimeTableRepository.Save();
                // ここにレスポンスがOKの場合を記載する。
                return true;
            }
            catch (SignageWinException ext)
            {
                // ここにレスポンスがNGの場合を記載する。
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ext.ErrorCode);
                // Only the error code reaches the caller; the message passed to the exception does
                // not.
                return false;
            }
            catch (Exception e)
            {
                // ここにレスポンスがNGの場合を記載する。
                responseXml = ResponseWebIFXmlFactory.CreateFailXml("OTHER_ERROR");
                // Any other exception, including one from the repositories or storage, is answered
                // with OTHER_ERROR.
                return false;
            }
        }

        /// <summary>
        /// Maps week_id text to ScheduleKind, from "0" for Sunday to "6" for Saturday. The match is
        /// exact, so "01" or "7" fall to the default and raise INVALID_WEEK_ID with the value in
        /// the message.
        /// </summary>
        private ScheduleKind ConvertWeekId(string weekId)
        {
            switch (weekId)
            {
                case "0":
                    return ScheduleKind.Sunday;
                case "1":
                    return ScheduleKind.Monday;
                case "2":
                    return ScheduleKind.Tuesday;
                case "3":
                    return ScheduleKind.Wednesday;
                case "4":
                    return ScheduleKind.Thursday;
                case "5":
                    return ScheduleKind.Friday;
                case "6":
                    return ScheduleKind.Saturday;
                default:
                    throw new SignageWinException(ErrorCode.InvalidWeekId,"week_id:" + weekId);
            }
        }

        /// <summary>
        /// パラメータ名リスト
        /// </summary>
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string WeekdayInfo = "weekday_info";
            internal static string WeekId = "week_id";
        }

        /// <summary>
        /// エラーコード定義
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// weekday_infoタグ、データの設定がない場合
            /// </summary>
            internal static string NullWeekdayInfo = "NULL_WEEKDAY_INFO";
            /// <summary>
            /// week_idタグ、データの設定がない場合
            /// </summary>
            internal static string NullWeekId = "NULL_WEEK_ID";
            /// <summary>
            /// schedule_idタグの値が不正の場合
            /// </summary>
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            /// <summary>
            /// weekday_infoタグの値が不正の場合
            /// </summary>
            internal static string InvalidWeekdayInfo = "INVALID_WEEKDAY_INFO";
            /// <summary>
            /// week_idタグの値が不正の場合
            /// </summary>
            internal static string InvalidWeekId = "INVALID_WEEK_ID";
            /// <summary>
            /// weekday_info内のitem_infoタグ、tag属性が存在しない場合
            /// </summary>
            internal static string NotexistItemInfo = "NOTEXIST_ITEM_INFO";
            /// <summary>
            /// 登録失敗時
            /// </summary>
            internal static string FailedRegWeekdayInfo = "FAILED_REG_WEEKDAY_INFO";
            /// <summary>
            /// 空き容量なし
            /// </summary>
            internal static string EmptySpace = "EMPTY_SPACE";
            /// <summary>
            /// sd_root値不正
            /// </summary>
            internal static string SdRootInvalid = "SD_ROOT_INVALID";
        }
    }
}
