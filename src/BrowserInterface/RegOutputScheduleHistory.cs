/*
 * Closes all open output history records. Request gets the Output repository from the content
 * factory and marks every Output whose EndFlag is false as ended. It saves once and replies with
 * success XML. A SignageWinException is reported as failure XML carrying its code.
 */
using System.Reflection;
using System.Xml.XPath;
using log4net;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// Handles RegOutputScheduleHistoryIF.php. The request string is parsed into a Parameter, but
    /// none of its values is read.
    /// </summary>
    public class RegOutputScheduleHistory : IBrowserInterface
    {
        /// <summary>
        /// log4net logger for the current class.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// コンテンツファクトリ
        /// </summary>
        private RegContentFactory factory;

        /// <summary>
        /// コンテンツファクトリを指定してこのクラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="factory">コンテンツファクトリ</param>
        public RegOutputScheduleHistory(RegContentFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// コンテンツファクトリインスタンスを生成し、コンテンツファクトリを指定してこのクラスのインスタンスを初期化します。
        /// </summary>
        public RegOutputScheduleHistory() : this(new RegContentFactory()) { }

        /// <summary>
        /// Webインターフェース名を返却する。
        /// </summary>
        /// <returns>Webインターフェース名</returns>
        public string GetInterfaceName()
        {
            return "RegOutputScheduleHistoryIF.php";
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
                Parameter parameter = new Parameter(parameters);
                // The content factory chooses the repository by entity type, and the as cast gives
                // the Output-typed view of it.
                IRepository<Output> repository = factory.CreateRepository(typeof(Output)) as IRepository<Output>;

                // Selects only open records. For example, with three outputs of which two are
                // open, those two get EndFlag set. With none open, the loop does nothing and Save
                // is still called.
                var outputs = repository.FindAll(o => !o.EndFlag);
                foreach (var output in outputs)
                {
                    output.EndFlag = true;
                }

                // Save runs once, after every matching record has been flagged.
                repository.Save(true);

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException e)
            {
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
            }
            logger.Debug(responseXml);
            return result;
        }
    }
}
