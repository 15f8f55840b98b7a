/*
 * Returns a distribution-environment record as success XML, chosen by schedule id, or the record
 * with no schedule id. The repository is passed in; the parameterless constructor uses a
 * Repository over SignageContext. schedule_id must be present. Empty, "null" and "undefined"
 * select the record without a schedule id, and any other value must parse as an int. The record is
 * serialized by XmlStringFactory, parsed back into an XElement and wrapped in a success response.
 */
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using log4net;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Persistences.Xml;
using SignageWin.Repositories;


namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// 配信環境情報取得
    /// </summary>
    public class GetEnvironment : IBrowserInterface
    {
        /// <summary>
        /// ログ出力
        /// </summary>
        private static readonly ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
        }

        /// <summary>
        /// 連携用スケジュール非存在エラー
        /// </summary>
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
        }

        /// <summary>
        /// Environment is the entity type here; this file does not import System, so the name does
        /// not refer to System.Environment.
        /// </summary>
        private IRepository<Environment> repository;

        public GetEnvironment(IRepository<Environment> repository)
        {
            this.repository = repository;
        }

        /// <summary>
        /// 既定
        /// </summary>
        public GetEnvironment() : this(new Repository<SignageContext, Environment>())
        {
        }

        public string GetInterfaceName()
        {
            return "GetEnvironmentIF.php";
        }
        public bool Request(string parameters, out string responseXml)
        {
            logger.Debug(parameters);
            var result = true;
            try
            {
                var req = new Parameter(parameters);

               
                //解析結果チェック
                if (!req.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }

                //環境情報取得
                Environment environment;

                // Empty, "null" and "undefined" all mean "no schedule" and select the environment
                // whose ScheduleId is unset.
                if (!string.IsNullOrEmpty(req[ParameterName.ScheduleId]) && req[ParameterName.ScheduleId] != "null" && req[ParameterName.ScheduleId] != "undefined")
                {
                    var scheduleId = 0;
                    // For example "3" selects the environment whose ScheduleId is 3, while a
                    // non-numeric value raises InvalidScheduleId.
                    if (int.TryParse(req[ParameterName.ScheduleId], out scheduleId))
                       environment =
                        repository.Single(env => env.ScheduleId.Value.Equals(scheduleId));
                    else
                    {
                        throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                    }
                }
                else
                {
                    environment = repository.Single(env => !env.ScheduleId.HasValue);
                }

                //テーブル情報取得
                var xml = XmlStringFactory.CreateXmlString(environment, 0);

                // Parses the serialized string back into an element so it can go to the
                // CreateSuccessXml overload that takes an XElement. Malformed output would throw
                // here, outside the handled exception type.
                var reader = new System.IO.StringReader(xml);
                var environmentResult = XElement.Load(reader);

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(environmentResult);
            }
            catch (SignageWinException e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
                result = false;
            }
            logger.Debug(responseXml);
            return result;
        }
	}
}
