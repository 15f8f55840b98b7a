/*
 * Handles one local request from the projector management page. The query string is parsed into a
 * Parameter, and the five required keys are checked for presence. The IP address and device name
 * are then normalised and validated. An existing Equipment is loaded by id, or a new one is
 * created, and every field is copied onto it and saved through the repository. Each rule violation
 * is raised as a SignageWinException whose ErrorCode becomes the failure XML, so Request reports
 * the outcome through its return value and out XML instead of throwing. The repository is
 * injected, so the same flow can run against any IRepository<Equipment>.
 */
using log4net;
using SignageWin;
using SignageWin.Exceptions;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
using System;
using System.Linq;
using System.Net;
using System.Reflection;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// プロジェクタ管理画面からのローカルリクエスト処理を行います。
    /// </summary>
    public class RegProjectorList : IBrowserInterface
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region 内部クラス

        /// <summary>
        /// ブラウザからのリクエストパラメータ名を表すクラスです。
        /// </summary>
        private class ParameterName
        {
            /// <summary>
            /// プロジェクタID
            /// </summary>
            internal static string ProjectorId = "projector_id";

            /// <summary>
            /// プロジェクタ機種名
            /// </summary>
            internal static string ProjectorDevice = "projector_device";

            /// <summary>
            /// IPアドレス
            /// </summary>
            internal static string ProjectorIpAddress = "projector_ip_address";

            /// <summary>
            /// ユーザ名
            /// </summary>
            internal static string UserName = "user_name";

            /// <summary>
            /// パスワード
            /// </summary>
            internal static string UserPassword = "user_password";

            /// <summary>
            /// ポート番号
            /// </summary>
            internal static string PortNumber = "port_number";

            /// <summary>
            /// プロジェクタ名
            /// </summary>
            internal static string ProjectorName = "projector_name";

            /// <summary>
            /// ネットワークID
            /// </summary>
            internal static string NetworkId = "network_id";

            /// <summary>
            /// MACアドレス
            /// </summary>
            internal static string MacAddress = "mac_address";
        }

        /// <summary>
        /// ブラウザからのリクエストのエラーメッセージを表すクラスです。
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// プロジェクタ機種名が未指定
            /// </summary>
            internal static string NullProjectorDevice = "NULL_PROJECTOR_DEVICE";

            /// <summary>
            /// プロジェクタIDが未指定
            /// </summary>
            internal static string NullProjectorId = "NULL_PROJECTOR_ID";

            /// <summary>
            /// IPアドレスが未指定
            /// </summary>
            internal static string NullProjectorIpAddress = "NULL_PROJECTOR_IP_ADDRESS";

            /// <summary>
            /// ユーザ名が未指定
            /// </summary>
            internal static string NullUserName = "NULL_USER_NAME";

            /// <summary>
            /// パスワードが未指定
            /// </summary>
            internal static string NullUserPassword = "NULL_USER_PASSWORD";

            /// <summary>
            /// IPアドレスのフォーマットが不正
            /// </summary>
            internal static string InvalidProjectorIpAddress = "INVALID_PROJECTOR_IP_ADDRESS";

            /// <summary>
            /// プロジェクタ名が不正
            /// </summary>
            internal static string InvalidProjectorName = "INVALID_PROJECTOR_NAME";

            /// <summary>
            /// 指定したプロジェクターIDの該当プロジェクターが見つかりません
            /// </summary>
            internal static string Notfound_Projector = "NOTFOUND_PROJECTOR";

            /// <summary>
            /// プロジェクターの上限台数を超えた場合
            /// </summary>
            internal static string LimitProjectorCount = "LIMIT_PROJECTOR_COUNT";
            
            /// <summary>
            /// プロジェクター名が登録済み
            /// </summary>
            internal static string AlreadyExistProjectorName = "ALREADY_EXIST_PROJECTOR_NAME";
        }
        #endregion

        /// <summary>
        /// 機器設定を操作するためのリポジトリクラスです。
        /// </summary>
        private IRepository<Equipment> repository;

        /// <summary>
        /// 既定のコンストラクタです。
        /// </summary>
        public RegProjectorList()
            : this(new Repository<SignageContext, Equipment>())
        {
        }

        /// <summary>
        /// 指定したリポジトリを利用して、<see cref="RegProjectorList"/>クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="repository">リポジトリ</param>
        public RegProjectorList(IRepository<Equipment> repository)
        {
            // The default constructor chains here with a SignageContext-backed repository; every
            // count, lookup, add and save in Request goes through this one instance.
            this.repository = repository;
        }

        /// <summary>
        /// 処理名を取得します。
        /// </summary>
        /// <returns></returns>
        public string GetInterfaceName()
        {
            // Returns a fixed name that identifies this handler; it does not depend on instance
            // state.
            return "RegProjectorListIF.php";
        }

        /// <summary>
        /// 指定したリクエストパラメータに基づいて処理ハンドラを実行し、結果としてレスポンスXMLを返します。
        /// </summary>
        /// <param name="parameters">リクエストパラメータ</param>
        /// <param name="responseXml">レスポンスXML</param>
        /// <returns></returns>
        public bool Request(string parameters, out string responseXml)
        {
            // Stays true unless a SignageWinException is caught below; responseXml is assigned on
            // both paths, so the out parameter is always set before the final log call.
            bool isSuccess = true;

            try
            {
                // The checks below only test that a key exists, so a key that is present with an
                // empty value passes them.
                var param = new Parameter(parameters);

                // Required keys are checked in a fixed order (device, id, IP address, user name,
                // password), so a request missing several of them reports only the first.
                // Projector name, network id, MAC address and port are read later without a
                // presence check.
                if (!param.ContainsKey(ParameterName.ProjectorDevice))
                {
                    throw new SignageWinException(ErrorCode.NullProjectorDevice, parameters);
                }

                // projector_id must be present even when adding; an empty value is what selects
                // the add path further down.
                if (!param.ContainsKey(ParameterName.ProjectorId))
                {
                    throw new SignageWinException(ErrorCode.NullProjectorId, parameters);
                }

                if (!param.ContainsKey(ParameterName.ProjectorIpAddress))
                {
                    throw new SignageWinException(ErrorCode.NullProjectorIpAddress, parameters);
                }

                if (!param.ContainsKey(ParameterName.UserName))
                {
                    throw new SignageWinException(ErrorCode.NullUserName, parameters);
                }

                if (!param.ContainsKey(ParameterName.UserPassword))
                {
                    throw new SignageWinException(ErrorCode.NullUserPassword, parameters);
                }

                // An empty address leaves ipAddress null, which is later stored as a null
                // IpAddress; a malformed one throws INVALID_PROJECTOR_IP_ADDRESS from TryParse, so
                // its bool result is not needed here.
                IPAddress ipAddress = null;
                TryParse(param[ParameterName.ProjectorIpAddress], out ipAddress);

                string deviceName = param[ParameterName.ProjectorDevice];

                // Names longer than 24 characters are cut to the first 24, matching MaxLength(24)
                // on Equipment.DeviceName; a 30-character name keeps characters 0 to 23.
                // Truncation happens before the character check and the duplicate check, so both
                // see the shortened name.
                if (deviceName.Length > 24)
                {
                    deviceName = deviceName.Substring(0, 24);
                }

                // 機器名として利用出来ない文字チェック
                // 禁止文字の詳細は下記を参照
                // http://msdn.microsoft.com/ja-jp/library/1f9ws0s7.aspx
                string invalidString = "\\/:*?\"<>|";
                // Any one of the nine characters in invalidString rejects the whole request with
                // INVALID_PROJECTOR_NAME; the name is never sanitised by removing them.
                foreach (char c in invalidString)
                {
                    if (deviceName.Contains(c.ToString()))
                    {
                        throw new SignageWinException(ErrorCode.InvalidProjectorName, parameters);
                    }
                }

                // Exactly one of the two branches below sets this; each either assigns a non-null
                // entity or throws, so the field assignments afterwards never see null.
                Equipment equipment = null;

                // プロジェクタ追加
                if (string.IsNullOrEmpty(param[ParameterName.ProjectorId]))
                {
                    // プロジェクター台数制約
                    if (repository.Count() >= 99)
                    {
                        // Count() >= 99 allows at most 99 stored projectors: with 98 saved the add
                        // goes through and makes 99, with 99 it is refused. The limit applies only
                        // to adds, never to updates.
                        throw new SignageWinException(ErrorCode.LimitProjectorCount, parameters);
                    }

                    // プロジェクター名重複チェック
                    if (repository.Any(e => e.DeviceName.Equals(deviceName)) == true)
                    {
                        // This exact-match name check runs only on the add path and compares the
                        // already truncated device name; the update path does not compare names.
                        throw new SignageWinException(ErrorCode.AlreadyExistProjectorName, parameters);
                    }

                    // The Equipment constructor already sets Original to false; the entity is
                    // registered with the repository here, and its fields are filled below before
                    // Save.
                    equipment = new Equipment();

                    repository.Add(equipment);
                }
                // プロジェクタ変更
                else
                {
                    // A non-numeric or out-of-range id matches no row either, so it is reported
                    // below in the same way.
                    int projectorId;
                    equipment = int.TryParse(param[ParameterName.ProjectorId], out projectorId) ? repository.Find(projectorId) : null;

                    if (equipment == null)
                    {
                        // An id that matches no row is reported as NOTFOUND_PROJECTOR instead of
                        // creating a new entity.
                        throw new SignageWinException(ErrorCode.Notfound_Projector, parameters);
                    }
                }

                // Every field is overwritten on both paths, so an update replaces all stored
                // values, including optional ones the request leaves empty.
                equipment.Name = param[ParameterName.ProjectorName];
                equipment.IpAddress = ipAddress != null ? ipAddress.ToString() : null;
                equipment.DeviceName = deviceName;               
                equipment.LoginId = param[ParameterName.UserName];
                equipment.Password = param[ParameterName.UserPassword];
                equipment.NetworkId = param[ParameterName.NetworkId];
                equipment.MacAddress = param[ParameterName.MacAddress];
                equipment.PortNumber = param[ParameterName.PortNumber];
                // Original is cleared on every save, also for an existing projector that had it
                // set.
                equipment.Original = false;

                // Every validation throw comes before Add or any field change, so a rejected
                // request never reaches this save.
                repository.Save(true);

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml();
            }
            catch (SignageWinException se)
            {
                // Validation failures are logged at warning level and turned into failure XML
                // carrying the error code; the method then returns false instead of throwing.
                logger.Warn(se);
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(se.ErrorCode);
                isSuccess = false;
            }

            // The response XML is logged at debug level for both outcomes.
            logger.Debug(responseXml);
            return isSuccess;
        }

        /// <summary>
        /// 指定したIPアドレスのstring表現をIPAddressに変換します。
        /// </summary>
        /// <param name="ipString">IPアドレスのstring表現</param>
        /// <param name="ipAddress">IPAddressクラス</param>
        private bool TryParse(string ipString, out IPAddress ipAddress)
        {
            ipAddress = null;
            bool isSuccess = false;

            // Null or empty input returns false with ipAddress null and no exception; this is the
            // only way the method returns false.
            if (string.IsNullOrEmpty(ipString))
            {
                return isSuccess;
            }

            try
            {
                string[] d = ipString.Split('.');
                if (d.Length != 4)
                {
                    throw new SignageWinException(
                        ErrorCode.InvalidProjectorIpAddress, 
                        ipString);
                }

                byte b1 = byte.Parse(d[0]);
                byte b2 = byte.Parse(d[1]);
                byte b3 = byte.Parse(d[2]);
                byte b4 = byte.Parse(d[3]);

                ipAddress = new IPAddress(new byte[] { b1, b2, b3, b4 });
                isSuccess = true;
            }
            catch (ArgumentNullException exception)
            {
                // Each parse failure is logged and rethrown as INVALID_PROJECTOR_IP_ADDRESS
                // carrying the input string, so Request sees one error code for every malformed
                // address.
                logger.Warn(exception);
                throw new SignageWinException(
                    ErrorCode.InvalidProjectorIpAddress, 
                    ipString);
            }
            catch (FormatException exception)
            {
                logger.Warn(exception);
                throw new SignageWinException(
                    ErrorCode.InvalidProjectorIpAddress, 
                    ipString);
            }
            catch (OverflowException exception)
            {
                logger.Warn(exception);
                throw new SignageWinException(
                    ErrorCode.InvalidProjectorIpAddress, 
                    ipString);
            }

            return isSuccess;
        }
    }
}
