/*
 * Stores one key/value pair sent from the browser and answers with success or failure XML. The
 * parameter string is parsed, both "key" and "value" are required, and the value either overwrites
 * the entry already stored for that key or is added as a new entry, then saved through the
 * context. Missing parameters are thrown as SignageWinException so that its error code reaches the
 * failure XML; any other exception leaves the method.
 */
using System;
using System.Reflection;
using log4net;
using SignageWin.Exceptions;
using SignageWin.Persistences.Entities;

namespace SignageWin.BrowserInterface
{
    public class SetValue : IBrowserInterface
    {
        #region メンバ
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Kept for the lifetime of this instance, so every request made through it shares the same
        /// context.
        /// </summary>
        private SignageContext context;
        private class ParameterName
        {
            internal static String Key = "key";
            internal static String Value = "value";
        }
        private class ErrorCode
        {
            internal static String NullKey = "NULL_KEY";
            internal static String NullValue = "NULL_VALUE";
        }
        #endregion メンバ

        #region コンストラクタ
        public SetValue(SignageContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Builds its own context when none is supplied.
        /// </summary>
        public SetValue()
            : this(new SignageContext())
        {
        }
        #endregion コンストラクタ

        #region インターフェース実装
        /// <summary>
        /// インターフェース名取得
        /// </summary>
        /// <returns>インターフェース名</returns>
        public string GetInterfaceName() { return "SetValueIF.php"; }

        /// <summary>
        /// 要求
        /// </summary>
        /// <param name="parameters">パラメータ</param>
        /// <param name="responseXml">レスポンスxml</param>
        /// <returns>成功ならtrue,失敗ならfalse</returns>
        public bool Request(String parameters, out String responseXml) {
            Boolean result = true;

            try {
                Parameter parameter = new Parameter(parameters);

                // Key is checked before value, so a request missing both reports NULL_KEY.
                if (!parameter.ContainsKey(ParameterName.Key)) {
                    throw new SignageWinException(ErrorCode.NullKey, parameters);
                }

                if (!parameter.ContainsKey(ParameterName.Value)) {
                    throw new SignageWinException(ErrorCode.NullValue, parameters);
                }

                String key = parameter[ParameterName.Key];
                // A null result means no entry exists for this key yet.
                KeyValue keyValue = context.KeyValues.Find(key);

                if (keyValue == null) {
                    keyValue = new KeyValue {
                        Key = parameter[ParameterName.Key],
                        Value = parameter[ParameterName.Value]
                    };

                    context.KeyValues.Add(keyValue);
                }
                else {
                    keyValue.Value = parameter[ParameterName.Value];
                }

                // Persists whichever of the add or the overwrite happened above.
                context.SaveChanges();

                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException ex) {
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ex.ErrorCode, null);
            }

            // Logged at debug level on both the success and the failure path.
            logger.Debug(responseXml);
            return result;
        }
        #endregion
    }
}
