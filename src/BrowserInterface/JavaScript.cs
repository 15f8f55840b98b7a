/*
 * Calls a function of the page shown in the WebBrowser. A plain name such as CSMethodResponse is
 * a global function; a dotted name such as app.closeApplicationWindow is looked up as a member of
 * the object the part before the last dot names. A page that is not loaded yet gets no call.
 */
using log4net;
using System.Reflection;
using System.Windows.Forms;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// ブラウザ上のJavaScript関数を呼び出す
    /// </summary>
    public class JavaScript
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private WebBrowser webBrowser;

        public JavaScript(WebBrowser webBrowser)
        {
            this.webBrowser = webBrowser;
        }

        /// <summary>
        /// JavaScript関数を呼び出す
        /// </summary>
        /// <param name="method">関数名 (オブジェクト.関数名 も可)</param>
        /// <param name="args">引数</param>
        /// <returns>関数の戻り値</returns>
        public object Invoke(string method, params object[] args)
        {
            var document = this.webBrowser.Document;
            if (document == null)
            {
                logger.WarnFormat("No document to call {0}", method);
                return null;
            }

            var dot = method.LastIndexOf('.');
            if (dot < 0)
            {
                return document.InvokeScript(method, args);
            }

            // "app.closeApplicationWindow" : app を評価して、そのメンバを呼び出す
            var target = document.InvokeScript("eval", new object[] { method.Substring(0, dot) });
            return target.GetType().InvokeMember(method.Substring(dot + 1), BindingFlags.InvokeMethod, null, target, args);
        }
    }
}
