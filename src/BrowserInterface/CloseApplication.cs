/*
 * Answers the close-application request with a success XML and ignores the parameters it is given.
 * Only a SignageWinException raised while building that XML turns the answer into a fail XML with
 * the exception's error code and a false result. The response is logged at debug level either way.
 */
using log4net;
using SignageWin.IO;
using SignageWin.Exceptions;
using System.Reflection;


namespace SignageWin.BrowserInterface
{
    public class CloseApplication : IBrowserInterface
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        public string GetInterfaceName()
        {
            return "CloseApplicationIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            var result = true;

            try
            {
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
               
            }
            catch (SignageWinException e)
            {
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, null);
            }
            logger.Debug(responseXml);
            return result;
        }
    }
}
