/*
 * Looks up a stored value by the "key" request parameter and returns it inside success XML, or
 * returns failure XML with an error code when that parameter is absent or no entry matches.
 * Request assigns responseXml on both the found and the SignageWinException path, logs it, and
 * returns whether the lookup succeeded.
 */
using System.Xml.Linq;

using SignageWin.Persistences.Entities;
using SignageWin.Persistences;
using SignageWin.Exceptions;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// 指定したキーに登録されている値を取得します
    /// </summary>
    public class GetValue : IBrowserInterface
    {
        public GetValue(SignageContext context)
        {
            this.context = context;
        }
        /// <summary>
        /// Creates its own SignageContext when none is supplied.
        /// </summary>
        public GetValue()
            : this(new SignageContext())
        {
        }
        private class ParameterName
        {
            public ParameterName() { }
            internal static string Key = "key";
        }
        private class ErrorCode
        {
            public ErrorCode() { }
            internal static string NullKey = "NULL_KEY";
            internal static string NotfoundValue = "NOTFOUND_KEY";
        }
        
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private SignageContext context;
        
        public string GetInterfaceName()
        {
            return "GetValueIF.php";
        }
        public bool Request(string parameters, out string responseXml)
        {
            var isSuccess = true;
            try
            {
                var parameter = new Parameter(parameters);
                if (parameter.ContainsKey(ParameterName.Key) == false)
                {
                    throw new SignageWinException(ErrorCode.NullKey, parameters);
                }
                // A null result means no entry matches the key, which is handled just below.
                var keyValue = context.KeyValues.Find(parameter[ParameterName.Key]);

                if (keyValue == null)
                {
                    throw new SignageWinException(ErrorCode.NotfoundValue, parameters);
                }
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(new XElement("value", keyValue.Value));
            }
            catch (SignageWinException e)
            {
                isSuccess = false;
                // Only the error code reaches the failure XML; the raw parameters given to the
                // exception are left out.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, null);
            }
            // Runs after both outcomes, so failure responses are logged too; other exception types
            // propagate before reaching here.
            logger.Debug(responseXml);
            return isSuccess;
        }
    }
}
