/*
 * Checks the Facade calls the page makes: setting the main window title, writing page log lines to
 * the "JavaScript" log4net logger, closing the application, and answering a failing request. Log
 * output is caught by adding a MemoryAppender to the loggers involved for one test and removing it
 * in finally, so later tests' logging is not collected. The close and answer paths are checked
 * with a WebBrowser that has no document loaded, where JavaScript.Invoke returns null instead of
 * reaching a page.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using SignageWin.BrowserInterface;
using Xunit;
using static SignageWin.Tests.App;

namespace SignageWin.Tests
{
    /// <summary>Issue 4: the Facade the page calls (title, log, closing) and the page call without an engine.</summary>
    public class FacadeTests
    {
        [Fact]
        public void SetAppTitleSetsTheMainWindowTitle()
        {
            // The previous title is kept and restored in finally, so other tests still see the
            // original window text.
            var before = Ui(() => FormMain.Instance.Text);
            var title = "Title " + Guid.NewGuid().ToString("N");
            try
            {
                // The Facade is made and called on the UI thread because SetAppTitle changes a
                // form.
                Ui(() => new Facade(new WebBrowser()).SetAppTitle(title));
                Assert.Equal(title, Ui(() => FormMain.Instance.Text));
            }
            finally
            {
                Ui(() => FormMain.Instance.Text = before);
            }
        }

        /// <summary>
        /// Priority names map to log4net levels in either case ("info", "WARN"). An unknown name
        /// such as "trace" is logged at WARN.
        /// </summary>
        [Theory]
        [InlineData("debug", "DEBUG")]
        [InlineData("info", "INFO")]
        [InlineData("WARN", "WARN")]
        [InlineData("error", "ERROR")]
        [InlineData("fatal", "FATAL")]
        [InlineData("trace", "WARN")]
        public void WriteLogReachesTheJavaScriptLoggerAtItsLevel(string priority, string level)
        {
            App.Start();
            var logger = (Logger)LogManager.GetLogger("JavaScript").Logger;
            var memory = new MemoryAppender();
            logger.AddAppender(memory);
            try
            {
                var message = "page says " + Guid.NewGuid().ToString("N");
                // No browser is needed for WriteLog, so null is passed.
                new Facade(null).WriteLog(priority, message);
                // Single requires exactly one captured event, so a duplicated write fails the
                // test.
                var e = memory.GetEvents().Single();
                Assert.Equal(level, e.Level.Name);
                Assert.Equal("JavaScript", e.LoggerName);
                Assert.Equal(message, e.RenderedMessage);
            }
            finally
            {
                logger.RemoveAppender(memory);
            }
        }

        [Fact]
        public void CloseApplicationRepliesSuccess()
        {
            // Success means the result element carries no error_cd.
            var response = App.Ok("CloseApplicationIF.php", "");
            Assert.Null(response.Element("result").Element("error_cd"));
        }

        [Fact]
        public void UserCloseIsHeldBackAndHandedToThePage()
        {
            // FormClosing → JavaScript.Invoke("app.closeApplicationWindow"): under Mono there is no document
            var args = new FormClosingEventArgs(CloseReason.UserClosing, false);
            // OnFormClosing is protected, so it is reached by reflection and raised with
            // CloseReason.UserClosing, the reason a user-initiated close carries.
            var onClosing = typeof(Form).GetMethod("OnFormClosing", BindingFlags.Instance | BindingFlags.NonPublic);
            Ui(() => onClosing.Invoke(App.Main, new object[] { args }));
            // Setting Cancel keeps the main window open; closing is left to the page's
            // closeApplicationWindow function.
            Assert.True(args.Cancel);
            Assert.True(Ui(() => App.Main.Visible));
            // With no document loaded, both the close call and the CSMethodResponse call return
            // null instead of throwing.
            Assert.Null(Ui(() => new JavaScript(new WebBrowser()).Invoke("app.closeApplicationWindow")));
            Assert.Null(Ui(() => new JavaScript(new WebBrowser()).Invoke("CSMethodResponse", null, null, "<response/>", "")));
        }

        [Fact]
        public void RequestThatThrowsIsLoggedAndStillAnswersThePage()
        {
            // a day file that is not XML: GetDayInfo's read throws; the answer ends in JavaScript.Invoke (no document under Mono)
            var memory = new MemoryAppender();
            // Both the Facade and JavaScript loggers, looked up by type, share the one appender so
            // that all events land in one list.
            var loggers = new[] { typeof(Facade), typeof(JavaScript) }.Select(t => (Logger)LogManager.GetLogger(t).Logger).ToArray();
            foreach (var l in loggers) l.AddAppender(memory);
            try
            {
                var browser = Ui(() => new WebBrowser());
                // The day path names a bitmap, so reading it as a day file fails.
                new Facade(browser).CSMethodRequest("GetDayInfoIF.php", null, null, null, "schedule_id=&day_info_path=0/contents/still/circular_light_1.bmp");
                // The answer to the page arrives after CSMethodRequest returns, so this polls up
                // to 10 seconds (100 × 100 ms) for its final log line.
                for (int i = 0; i < 100 && !memory.GetEvents().Any(e => e.RenderedMessage == "No document to call CSMethodResponse"); i++)
                    System.Threading.Thread.Sleep(100);
                // The error event names the exception type XmlException in its message.
                Assert.Contains(memory.GetEvents(), e => e.Level.Name == "ERROR" && e.RenderedMessage.Contains("XmlException"));
                Assert.Contains(memory.GetEvents(), e => e.RenderedMessage == "No document to call CSMethodResponse");
            }
            finally
            {
                foreach (var l in loggers) l.RemoveAppender(memory);
            }
        }
    }
}
