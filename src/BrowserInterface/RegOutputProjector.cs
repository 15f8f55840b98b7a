/*
 * Assigns one schedule to a list of projectors. Request reads schedule_id and a comma-separated
 * projector_id list and parses every ID before touching any entity. It then looks up each
 * projector in the Equipment repository, sets its ScheduleId, and saves once. A missing key, a
 * non-integer value or an unknown projector raises a SignageWinException whose code goes into the
 * failure XML.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.XPath;
using log4net;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Repositories;
using SignageWin.Persistences.Entities;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// RegOutputProjectorIFを表すクラスです。
    /// </summary>
    public class RegOutputProjector : IBrowserInterface
    {
        /// <summary>
        /// log4net logger for the current class.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// リポジトリ
        /// </summary>
        private IRepository<Equipment> repository;

        /// <summary>
        /// リポジトリを指定してこのクラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="repository">リポジトリ</param>
        public RegOutputProjector(IRepository<Equipment> repository)
        {
            this.repository = repository;
        }

        /// <summary>
        /// リポジトリインスタンスを生成し、リポジトリを指定してこのクラスのインスタンスを初期化します。
        /// </summary>
        public RegOutputProjector() : this(new Repository<SignageContext, Equipment>(new SignageContext())) { }

        /// <summary>
        /// Webインターフェース名を返却する。
        /// </summary>
        /// <returns>Webインターフェース名</returns>
        public string GetInterfaceName()
        {
            return "RegOutputProjectorIF.php";
        }

        /// <summary>
        /// Webインターフェースとして処理を実行する
        /// </summary>
        /// <param name="parameters">リクエストパラメータ</param>
        /// <param name="responseXml">レスポンスXML</param>
        /// <returns>処理が成功したかどうか</returns>
        public bool Request(string parameters, out string responseXml)
        {
            bool result = true;
            try
            {
                // パラメータ解析
                Parameter parameter = new Parameter(parameters);
                // The initial 0 is always overwritten by the TryParse call below.
                int scheduleId = 0;

                if (!parameter.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                if (!parameter.ContainsKey(ParameterName.ProjectorId))
                {
                    throw new SignageWinException(ErrorCode.NullProjectorId, parameters);
                }

                // schedule_id
                if (!int.TryParse(parameter[ParameterName.ScheduleId], out scheduleId))
                {
                    // An empty schedule_id fails here, because int.TryParse of "" returns false.
                    throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                }

                // プロジェクタID
                IList<int> projectorIds = new List<int>();
                // Split keeps empty pieces, so "1,,2" or a trailing comma yields "" and fails with
                // INVALID_PROJECTOR_ID. Surrounding spaces are accepted by int.TryParse, so "1, 2"
                // parses to 1 and 2.
                string projectorIdlist = parameter[ParameterName.ProjectorId];
                foreach (String projectorId in projectorIdlist.Split(','))
                {
                    int projectorIdTemp;

                    // プロジェクタID
                    if (!int.TryParse(projectorId, out projectorIdTemp))
                    {
                        throw new SignageWinException(ErrorCode.InvalidProjectorId, parameters);
                    }
                    // All tokens are parsed before any lookup, so one bad token rejects the
                    // request before any projector is modified. Duplicates such as "3,3" are kept
                    // and simply set the same projector twice.
                    projectorIds.Add(projectorIdTemp);
                }

                // ProjectorId
                foreach (var projectorId in projectorIds)
                {
                    // An ID with no matching projector aborts the request at this point, so the
                    // Save call below is never reached for this request.
                    var projector = repository.Find(projectorId);
                    if (projector == null)
                    {
                        throw new SignageWinException(ErrorCode.InvalidProjectorId, parameters);
                    }
                    projector.ScheduleId = scheduleId;
                }

                // A single Save after the loop writes every assignment from this request together.
                repository.Save(true);

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException e)
            {
                // Only SignageWinException is turned into failure XML. Other exceptions leave
                // Request and reach its caller.
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
            }
            logger.Debug(responseXml);
            return result;
        }

        /// <summary>
        /// インターフェースのパラメータ名を表します。
        /// </summary>
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string ProjectorId = "projector_id";
        }

        /// <summary>
        /// インターフェースのエラー種別を表します。
        /// </summary>
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string NullProjectorId = "NULL_PROJECTOR_ID";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string InvalidProjectorId = "INVALID_PROJECTOR_ID";
        }
    }
}
