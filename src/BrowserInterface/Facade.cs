/*
 * Connects script running in a WebBrowser control to the C# request handlers. Script calls
 * CSMethodRequest with an interface name and callbacks. The handler from BrowserInterfaceFactory
 * runs on a thread-pool task, and its XML is passed, together with the success or error callback,
 * to the script function CSMethodResponse on the control's UI thread. WriteLog sends script log
 * messages to a logger named JavaScript, and SetAppTitle sets the main form's caption.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// ComVisible exposes the public members to COM, which script hosted in a WebBrowser needs in
    /// order to call them.
    /// </summary>
    [ComVisible(true)]
    public class Facade
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly ILog jsLogger = LogManager.GetLogger("JavaScript");
        private WebBrowser webBrowser1;
        /// <summary>
        /// Combines the roaming application-data folder with two fixed subfolder names. The path is
        /// logged on construction and exposed through AppDataPath.
        /// </summary>
        private string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorvolin", "Content Management Software");

        public Facade(WebBrowser webBrowser)
        {
            logger.InfoFormat("AppDataPath : {0}", this.appDataPath);
            this.webBrowser1 = webBrowser;
        }

        public void SetAppTitle(string title)
        {
            FormMain.Instance.Text = title;
        }

        public void CSMethodRequest(string interfaceName, object successFunction, object errorFunction, object completeFunction, string parameters = "")
        {
            logger.InfoFormat("Call {0}({1})", interfaceName, parameters);

            IBrowserInterfaceFactory factory = new BrowserInterfaceFactory();
            // The handler is created on the calling thread, outside the try, so an exception from
            // the factory reaches the caller instead of becoming UNKNOWN_ERROR.
            IBrowserInterface bIf = factory.CreateInstance(interfaceName);

            string xml;
            Task.Run(() =>
                {
                    object responseFunction;
                    bool result;
                    try
                    {
                        result = bIf.Request(parameters, out xml);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e);
                        // Any exception from a handler becomes a failure reply, so script still
                        // receives its error callback.
                        xml = ResponseWebIFXmlFactory.CreateFailXml("UNKNOWN_ERROR");
                        result = false;
                    }
                    if (result)
                    {
                        responseFunction = successFunction;
                        logger.Debug("result true");
                    }
                    else
                    {
                        responseFunction = errorFunction;
                        logger.Debug("result false");
                    }

                    if (this.webBrowser1.InvokeRequired)
                    {
                        var d = new InvokeJavaScriptDelegate(this.InvokeCSMethodResponse);
                        // Invoke's params array becomes the delegate's two arguments:
                        // interfaceName, and an object[] holding the response callback, the
                        // complete callback, the XML and an empty string.
                        this.webBrowser1.Invoke(d, interfaceName, new object[] { responseFunction, completeFunction, xml, "" });
                    }
                    else
                    {
                        logger.InfoFormat("response {0}", interfaceName);
                        JavaScript js = new JavaScript(webBrowser1);
                        js.Invoke("CSMethodResponse", responseFunction, completeFunction, xml, "");
                    }
                });
        }

        /// <summary>
        /// Priority names are compared without regard to case, so "ERROR" logs at Error level.
        /// </summary>
        public void WriteLog(string priority, string message)
        {
            if (string.Compare(priority, "debug", true) == 0)
            {
                jsLogger.Debug(message);
            }
            else if (string.Compare(priority, "info", true) == 0)
            {
                jsLogger.Info(message);
            }
            else if (string.Compare(priority, "warn", true) == 0)
            {
                jsLogger.Warn(message);
            }
            else if (string.Compare(priority, "error", true) == 0)
            {
                jsLogger.Error(message);
            }
            else if (string.Compare(priority, "fatal", true) == 0)
            {
                jsLogger.Fatal(message);
            }
            else
            {
                // 指定が無い場合も Warn とする
                jsLogger.Warn(message);
            }
        }

        private delegate void InvokeJavaScriptDelegate(string interfaceName, object[] parameters);
        /// <summary>
        /// Runs on the UI thread, re-marshalling itself if needed, and passes the four values to
        /// CSMethodResponse. After that reply it exits the application when the name is
        /// CloseApplicationIF.php.
        /// </summary>
        private void InvokeCSMethodResponse(string interfaceName, object[] parameters)
        {
            logger.Debug(interfaceName);

            if (this.webBrowser1.InvokeRequired)
            {
                var d = new InvokeJavaScriptDelegate(this.InvokeCSMethodResponse);
                this.webBrowser1.Invoke(d, interfaceName, parameters);
            }
            else
            {
                logger.InfoFormat("response {0}", interfaceName);
                JavaScript js = new JavaScript(webBrowser1);
                js.Invoke("CSMethodResponse", parameters);
            }

            if (interfaceName.Equals(@"CloseApplicationIF.php"))
            {
                Application.Exit();
            }
        }

        public string AppDataPath
        {
            get
            {
                return this.appDataPath;
            }
        }
    }
}
