/*
 * Returns a default-setting record serialized as XML, chosen by schedule id, or the record with no
 * schedule id. Each request gets the DefaultSetting repository from the RegContentFactory passed
 * in; the parameterless constructor creates a new factory. schedule_id must be present. The values
 * empty, "null" and "undefined" select the record whose ScheduleId is unset; any other value must
 * parse as an int. On success the serialized setting is returned as it is, without the
 * ResponseWebIFXmlFactory success wrapper.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Persistences.Xml;
using SignageWin.Repositories;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// 初期設定情報取得
    /// </summary>
    public class GetDefault : IBrowserInterface
    {
        /// <summary>
        /// Supplies the DefaultSetting repository on each request.
        /// </summary>
        private RegContentFactory factory;

        /// <summary>
        /// ログ出力
        /// </summary>
        private static readonly ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <param name="factory">コンテンツファクトリー</param>
        public GetDefault(RegContentFactory factory)
        {
            this.factory = factory;
        }

        public GetDefault() :this(new RegContentFactory())
        {
        }

        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
        }

        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";

        }

        public string GetInterfaceName()
        {
            return "GetDefaultIF.php";
        }


        public bool Request(string parameters, out string responseXml)
        {
            logger.Debug(parameters);
            var result = true;
            try
            {
                var req = new Parameter(parameters);
                var repository = factory.CreateRepository(typeof(DefaultSetting)) as IRepository<DefaultSetting>;

                //解析結果チェック
                if (!req.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }

                //リクエストに指定のスケジュールが存在するか
                DefaultSetting defaultSetting;
                // The three sentinel values all mean "no schedule" and fall through to the record
                // with no schedule id.
                if (!string.IsNullOrEmpty(req[ParameterName.ScheduleId]) && req[ParameterName.ScheduleId] != "null" && req[ParameterName.ScheduleId] != "undefined")
                {
                    var scheduleId = 0;
                    // For example "7" selects the setting whose ScheduleId is 7, while "x" raises
                    // InvalidScheduleId.
                    if(int.TryParse(req[ParameterName.ScheduleId], out scheduleId))
                      defaultSetting =
                        repository.Single(ds => ds.ScheduleId.Value.Equals(scheduleId));
                    else
                        throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }
                else
                {
                    defaultSetting = repository.Single(d => !d.ScheduleId.HasValue);
                }

                //テーブル情報取得
                var xml = XmlStringFactory.CreateXmlString(defaultSetting, 0);

                // Returned without the success wrapper; only failures go through
                // ResponseWebIFXmlFactory.
                responseXml = xml;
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
