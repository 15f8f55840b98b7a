/*
 * Updates a schedule's environment settings from a browser request; Environment here is the entity
 * type, through the alias among the usings. Request requires schedule_id and environment_info and
 * parses environment_info into an Environment entity through the factory. It loads the stored row
 * for the schedule and copies five values onto it, saves the repository, then writes the entity,
 * serialized again as XML, through Storage. It only updates the row found by the lookup and never
 * adds one. The reply is logged and returned with true, or with false and an error code.
 */
using System;
using System.Linq;
using SignageWin.Persistences;
using SignageWin.Exceptions;
using SignageWin.Persistences.Xml;
using SignageWin.Persistences.Xml.Common;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using System.IO;
using System.Reflection;
using Environment = SignageWin.Persistences.Entities.Environment;

namespace SignageWin.BrowserInterface
{
    public class UpdEnvironment : IBrowserInterface
    {
        #region ロガー

        private static readonly
            log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        private RegContentFactory factory;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="factory">コンテンツ情報取得インスタンス</param>
        public UpdEnvironment(RegContentFactory factory)
        {
            this.factory = factory;
        }
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public UpdEnvironment()
            : this(new RegContentFactory())
        {
        }

        /// <summary>
        /// インターフェース名を返します。
        /// </summary>
        /// <returns>インターフェース名</returns>
        public string GetInterfaceName()
        {
            return @"UpdEnvironmentIF.php";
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
            // Set to false by either catch and returned after the reply is logged.
            bool res = true;
            try
            {
                Parameter request = new Parameter(parameters);
                int scheduleId = 0;

                // リクエスト情報を取得し、値があるかチェック。
                if (!request.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                if (!request.ContainsKey(ParameterName.EnviromnentInfo))
                {
                    throw new SignageWinException(ErrorCode.NullEnvironmentInfo, parameters);
                }
                // The key must exist, but its value may be empty or "null", both meaning schedule
                // 0. For example, "3" gives 3, while "x" raises INVALID_SCHEDULE_ID.
                if ((!string.IsNullOrEmpty(request[ParameterName.ScheduleId]))
                    && (request[ParameterName.ScheduleId] != "null")
                    && (!int.TryParse(request[ParameterName.ScheduleId],out scheduleId))
                    )
                {
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                // 情報を取得
                string info = request[ParameterName.EnviromnentInfo];
                // XmlBaseを作る
                XmlBase xmlBase = this.factory.CreateXmlBase(new StringReader(info));

                // Entityを作る
                var entity = this.factory.CreateEntity(xmlBase, scheduleId) as Environment;

                // Repository取得
                IRepository<Environment> repo =
                    this.factory.CreateRepository(typeof(Environment)) as IRepository<Environment>;
                // Schedule 0 selects the row whose ScheduleId is null; any other value selects the
                // row with that id. Parsing runs first, so an exception from environment_info ends
                // the request before this lookup.
                var envData = repo.Single(env => scheduleId.Equals(0) ? (env.ScheduleId == null) : (env.ScheduleId.Value.Equals(scheduleId)));

                // Each value is passed as text to CheckSetValue, which raises
                // INVALID_ENVIRONMENT_INFO with that text as the message when it is empty.
                CheckSetValue(entity.DateChangeTime.ToString(), ErrorCode.InvalidEnvironmentInfo, entity.DateChangeTime.ToString());
                CheckSetValue(entity.StartDayOfWeek.ToString(), ErrorCode.InvalidEnvironmentInfo, entity.StartDayOfWeek.ToString());
                CheckSetValue(entity.StartTime.ToString(), ErrorCode.InvalidEnvironmentInfo,
                    entity.StartTime.ToString());
                CheckSetValue(entity.EndTime.ToString(), ErrorCode.InvalidEnvironmentInfo,
                    entity.EndTime.ToString());

                // Only these five fields are copied, so the row keeps its Id and ScheduleId.
                envData.DateChangeTime = entity.DateChangeTime;
                envData.EndTime = entity.EndTime;
                envData.StartTime = entity.StartTime;
                envData.StartDayOfWeek = entity.StartDayOfWeek;
                envData.FixableLoadingTime = entity.FixableLoadingTime;

                // The database is saved before the file is written. A failure while writing leaves
                // the saved values in place and answers UPDATE_FAILED_ENVIRONMENT.
                repo.Save();

                Storage storage = Storage.CreateInstance(xmlBase, scheduleId, "01");
                // The file holds the parsed entity serialized again, not the raw environment_info
                // text, and Storage is built from the parsed XML and the schedule id.
                storage.CreateXml(
                    SignageWin.Persistences.Xml.XmlStringFactory.CreateXmlString(entity));
                // ここにレスポンスを設定する。
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml();
            }
            catch (SignageWinException se)
            {
                // Only the error code reaches the reply; the message given to the exception is
                // dropped.
                res = false;
                // ここにレスポンスがNGの場合を記載する。
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(se.ErrorCode);
            }
            catch (Exception e)
            {
                res = false;
                // ここにレスポンスがNGの場合を記載する。
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.UpdateFailedEnvironment);
            }
            // Logged on both paths, since it sits after the try.
            logger.Debug(responseXml);
            return res;
        }

        /// <summary>
        /// Throws errorCode with errorMessage when val is null or empty, and otherwise does
        /// nothing.
        /// </summary>
        private void CheckSetValue(string val, string errorCode, string errorMessage)
        {
            if (string.IsNullOrEmpty(val))
            {
                throw new SignageWinException(errorCode, errorMessage);
            }
        }

        /// <summary>
        /// パラメータ名リスト
        /// </summary>
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string EnviromnentInfo = "environment_info";
        }

        /// <summary>
        /// エラーコード定義
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// environment_infoタグ、データの設定がない場合
            /// </summary>
            internal static string NullEnvironmentInfo = "NULL_ENVIRONMENT_INFO";
            /// <summary>
            /// schedule_idタグ、データの設定がない場合
            /// </summary>
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            /// <summary>
            /// environment_infoタグに不正の場合
            /// </summary>
            internal static string InvalidEnvironmentInfo = "INVALID_ENVIRONMENT_INFO";
            /// <summary>
            /// schedule_idタグ、不正の場合
            /// </summary>
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";

            /// <summary>
            /// 日付変更、不正の場合
            /// </summary>
            internal static string InvalidDaychange = "INVALID_DAYCHANGE";

            /// <summary>
            /// 起動曜日  不正の場合
            /// </summary>
            internal static string InvalidStartWeek = "INVALID_START_WEEK";

            /// <summary>
            /// 起動時刻 不正の場合
            /// </summary>
            internal static string InvalidSignageStart = "INVALID_SIGNAGE_START";
            /// <summary>
            /// 終了時刻 不正の場合
            /// </summary>
            internal static string InvalidSignageEnd = "INVALID_SIGNAGE_END";
            /// <summary>
            /// 終了時刻 不正の場合
            /// </summary>
            internal static string InvalidSignageTime = "INVALID_SIGNAGE_TIME";

            /// <summary>
            /// 登録失敗時
            /// </summary>
            internal static string UpdateFailedEnvironment = "UPDATE_FAILED_ENVIRONMENT";
            
            /// <summary>
            /// XMLのフォーマットが不正
            /// </summary>
            internal static string InvalidXmlFormat = "INVALID_XML_FORMAT";
        }
    }
}
