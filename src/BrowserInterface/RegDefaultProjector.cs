/*
 * Ensures the equipment store holds at least one projector. A request against an empty Equipment
 * repository adds one entry named from the DefaultProjectorName resource, marks it Original and
 * saves it. When any equipment already exists, nothing changes. The reply is success XML, or
 * failure XML carrying a SignageWinException's code.
 */
using System;
using System.Reflection;
using System.Xml.XPath;
using log4net;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Repositories;
using SignageWin.Persistences.Entities;
using SignageWin.Properties;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// RegDefaultProjectorIFを表すクラスです。
    /// </summary>
    public class RegDefaultProjector : IBrowserInterface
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
        public RegDefaultProjector(IRepository<Equipment> repository)
        {
            this.repository = repository;
        }

        /// <summary>
        /// リポジトリインスタンスを生成し、リポジトリを指定してこのクラスのインスタンスを初期化します。
        /// </summary>
        public RegDefaultProjector() : this(new Repository<SignageContext, Equipment>()) { }

        /// <summary>
        /// Webインターフェース名を返却する。
        /// </summary>
        /// <returns>Webインターフェース名</returns>
        public string GetInterfaceName()
        {
            return "RegDefaultProjectorIF.php";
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
                // IDなしプロジェクタ(1件)がない場合追加
                if (repository.Count() == 0)
                {
                    repository.Add(new Equipment { DeviceName = Resources.DefaultProjectorName, Original = true});
                    repository.Save(true);
                }
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException e)
            {
                // Only SignageWinException is turned into failure XML. Any other exception leaves
                // Request and reaches its caller.
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
            }
            logger.Debug(responseXml);
            return result;
        }
    }
} 
