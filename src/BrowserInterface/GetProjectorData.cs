/*
 * Looks up a projector's name, id and MAC address over its HTTP web interface, using the address,
 * port and credentials given in the request. Request first checks the required parameters and the
 * dotted address, then fetches the projector info page. The projector must report success and must
 * not be in network standby. It then fetches the login page and accepts the call only if the
 * supplied user name equals the administrator login name found there. Both HTTP calls go through
 * RequestWebIFAsync and are waited on synchronously, and every failure ends as a fail XML with an
 * error code.
 */
using SignageWin.Exceptions;
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using log4net;

namespace SignageWin.BrowserInterface
{
    public class GetProjectorData : IBrowserInterface
    {
        #region Private Members

        /// <summary>
        /// Keys read from the parsed request parameters.
        /// </summary>
        class ParameterName
        {
            internal static string ProjectorIpAddress = "projector_ip_address";
            internal static string UserName = "user_name";
            internal static string UserPassword = "user_password";
            internal static string PortNumber = "port_number";
        }

        /// <summary>
        /// Error codes returned in the fail XML. Codes reported by the projector itself are also
        /// passed through unchanged.
        /// </summary>
        class ErrorCode
        {
            internal static string NullProjectorIpAddress = "NULL_PROJECTOR_IP_ADDRESS";
            internal static string NullUserName = "NULL_USER_NAME";
            internal static string NullUserPassword = "NULL_USER_PASSWORD";
            internal static string InvalidProjectorIpAddress = "INVALID_PROJECTOR_IP_ADDRESS";
            internal static string NotFound = "NOT_FOUND";
            internal static string NotAvailableUser = "NOT_AVAILABLE_USER";
            internal static string NotPermitted = "NOT_PERMITTED";
            internal static string FailedGetLoginInfo = "FAILED_GET_LOGIN_INFO";
            internal static string NetworkStandby = "NETWORK_STANDBY";
        }
        #endregion

        #region Implementation of IBrowserInterface

        public string GetInterfaceName()
        {
            // This name is also the page requested from the projector in Request, so changing it
            // changes the remote URL too.
            return "GetProjecterInfoIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            var result = true;
            try
            {
                var param = new Parameter(parameters);
                // For each required parameter, a missing key and an empty value are treated alike.
                // The port is not checked here.
                if (!param.ContainsKey(ParameterName.ProjectorIpAddress) ||
                    string.IsNullOrEmpty(param[ParameterName.ProjectorIpAddress]))
                {
                    throw new Exceptions.SignageWinException(ErrorCode.NullProjectorIpAddress,
                                                             parameters);
                }
                if (!param.ContainsKey(ParameterName.UserName) ||
                    string.IsNullOrEmpty(param[ParameterName.UserName]))
                {
                    throw new Exceptions.SignageWinException(ErrorCode.NullUserName,
                                                             parameters);
                }
                if (!param.ContainsKey(ParameterName.UserPassword) ||
                    string.IsNullOrEmpty(param[ParameterName.UserPassword]))
                {
                    throw new Exceptions.SignageWinException(ErrorCode.NullUserPassword,
                                                             parameters);
                }

                IPAddress ipAddress = null;
                // Called for its validation: a malformed address throws InvalidProjectorIpAddress
                // out of it. The empty case was already rejected above.
                TryParse(param[ParameterName.ProjectorIpAddress], out ipAddress);

                // Result blocks until the request ends. Network errors, a non-success HTTP status
                // and the ten-second timeout all surface as an AggregateException, which is mapped
                // below to NOT_FOUND.
                var response = RequestWebIFAsync(param, GetInterfaceName());
                var responseDoc = XDocument.Parse(response.Result);
                // XPathSelectElement returns null for a missing element. A response without this
                // path therefore fails on Value and ends in the general catch as NOT_FOUND.
                var validitiesResult = responseDoc.XPathSelectElement("/response/result/result_cd").Value;
                if (validitiesResult.Equals("false"))
                {
                    var errorCode = responseDoc.XPathSelectElement("/response/result/error_cd").Value;
                    // The projector's own error code becomes this call's error code.
                    throw new Exceptions.SignageWinException(errorCode, parameters);
                }

                var powerStatus = responseDoc.XPathSelectElement("/response/projecter_info/power_status").Value;
                if ("false".Equals(powerStatus))
                {
                    // A power status of "false" is reported as NETWORK_STANDBY, with an empty
                    // detail string.
                    throw new Exceptions.SignageWinException(ErrorCode.NetworkStandby, "");
                }
                // Name and MAC address are kept as whole elements, so they keep their tag names in
                // the output. The id is read as text and re-tagged as network_id below.
                var projectorName = responseDoc.XPathSelectElement("/response/projecter_info/projector_name");
                var networkId = responseDoc.XPathSelectElement("/response/projecter_info/projector_id").Value;
                var macAddress = responseDoc.XPathSelectElement("/response/projecter_info/mac_address");

                // The second call uses the same address, port and credentials, but through a fresh
                // client.
                var loginResponse = RequestWebIFAsync(param, "GetLoginIF.php");
                var loginResponseDoc = XDocument.Parse(loginResponse.Result);
                var loginResult = loginResponseDoc.XPathSelectElement("/response/result/result_cd").Value;
                if (!loginResult.Equals("true"))
                {
                    throw new Exceptions.SignageWinException(ErrorCode.FailedGetLoginInfo,
                                                             loginResponseDoc.ToString());
                }
                var loginName = loginResponseDoc.XPathSelectElement("/response/loginaccount/administrator/login_name").Value;
                // Ordinal, case-sensitive comparison. Any user other than the administrator
                // account gets NOT_PERMITTED, even though the projector accepted the credentials.
                if (!param[ParameterName.UserName].Equals(loginName))
                {
                    throw new Exceptions.SignageWinException(ErrorCode.NotPermitted,
                                                             loginResponseDoc.ToString());
                }

                var projectorData = new XElement("projector_data",
                                                 projectorName,
                                                 new XElement("network_id",networkId),
                                                 macAddress);
                // Reaching here means result_cd was not "false". The return value is true only
                // when it was exactly "true", while the body is a success XML either way.
                result = validitiesResult.Equals("true");
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(projectorData);
            }
            catch (Exceptions.SignageWinException e)
            {
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
            }
            catch (AggregateException)
            {
                // Failures of the HTTP task, including timeouts, are reported as the projector not
                // being found.
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.NotFound);
            }
            catch
            {
                // Any other exception, such as unparsable XML or a missing response element, is
                // also reported as NOT_FOUND.
                result = false;
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(ErrorCode.NotFound);
            }
            #region Logger Start
            logger.Debug(responseXml);
            #endregion

            return result;
        }
        #endregion

        #region Private Methods
        private readonly static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private async Task<string> RequestWebIFAsync(Parameter parameter, string WebIFName)
        {
            // Because this method is async, an exception here, like any other in this method, is
            // stored in the returned task. It reaches Request as an AggregateException.
            var ipAddress = IPAddress.Parse(parameter[ParameterName.ProjectorIpAddress]);
            var portNumber = parameter[ParameterName.PortNumber];
            var handler = new HttpClientHandler();
            handler.UseCookies = true;
            handler.CookieContainer = new CookieContainer();
            // A fixed cookie is attached for the projector's host. Its URI has no port, so the
            // cookie is sent with every request to that host.
            handler.CookieContainer.Add(new Uri("http://" + ipAddress.ToString()), new Cookie("jpijjmic", "ebnlgaeclk"));
            // These credentials are used when the projector challenges for authentication.
            handler.Credentials = new NetworkCredential(parameter[ParameterName.UserName],
                                                        parameter[ParameterName.UserPassword]);
            var httpClient = new HttpClient(handler);
            // After ten seconds the request is cancelled, which Request reports as NOT_FOUND.
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            // Sends a fixed desktop-browser User-Agent string with every request.
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/40.0.2214.115 Safari/537.36");
            var result = await httpClient.GetStringAsync("http://" +
                                                         ipAddress.ToString() + ":" +
                                                         portNumber +
                                                         "/signage/PjSignage/" +
                                                         WebIFName);
            return result;
        }
        /// <summary>
        /// Checks that the text has exactly four dot-separated parts, each a number from 0 to 255,
        /// and builds the address from them. It returns false only for null or empty input. Every
        /// malformed value throws SignageWinException with InvalidProjectorIpAddress, and parse
        /// errors are first logged as warnings.
        /// </summary>
        private bool TryParse(string ipString, out IPAddress ipAddress)
        {
            ipAddress = null;
            var result = false;
            if (string.IsNullOrEmpty(ipString))
            {
                return result;
            }
            try
            {
                var capturedSet = ipString.Split('.');
                if (capturedSet.Length != 4)
                {
                    throw new Exceptions.SignageWinException(ErrorCode.InvalidProjectorIpAddress,
                                                             ipString);
                }
                // A part such as 300 overflows Byte. An empty part, as from two adjacent dots,
                // fails as a format error. Both are rethrown as InvalidProjectorIpAddress.
                Byte ip1 = Byte.Parse(capturedSet[0]);
                Byte ip2 = Byte.Parse(capturedSet[1]);
                Byte ip3 = Byte.Parse(capturedSet[2]);
                Byte ip4 = Byte.Parse(capturedSet[3]);
                ipAddress = new IPAddress(new Byte[] { ip1, ip2, ip3, ip4 });
                result = true;
            }
            catch(ArgumentNullException ex)
            {
                logger.Warn(ex);
                throw new Exceptions.SignageWinException(ErrorCode.InvalidProjectorIpAddress,
                                                             ipString);
            }
            catch (FormatException ex)
            {
                logger.Warn(ex);
                throw new Exceptions.SignageWinException(ErrorCode.InvalidProjectorIpAddress,
                                                         ipString);
            }
            catch (OverflowException ex)
            {
                logger.Warn(ex);
                  throw new Exceptions.SignageWinException(ErrorCode.InvalidProjectorIpAddress,
                                                         ipString);
            }
            return result;
        }
        #endregion
    }
}
