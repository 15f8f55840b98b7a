using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using SignageWin;
using SignageWin.BrowserInterface;
using SignageWin.Persistences;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SignageWin.Tests
{
    /// <summary>
    /// Starts the program once per run, as Program.Main does (storage folder, the real FormMain on a
    /// UI thread: migration and seeding), and calls the jobs as the page does.
    /// XDG_CONFIG_HOME (set by tests/run.sh) puts the storage and database in a temporary folder.
    /// </summary>
    public static class App
    {
        private static readonly object gate = new object();
        public static Form Main { get; private set; }

        public static void Start()
        {
            lock (gate)
            {
                if (Main != null) return;
                log4net.Config.XmlConfigurator.Configure();
                Directory.CreateDirectory(Storage.SignageExeRoot);
                var loaded = new ManualResetEvent(false);
                var ui = new Thread(() =>
                {
                    var form = new FormMain();
                    form.Load += (s, e) => loaded.Set();
                    Application.Run(form);
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                Assert.True(loaded.WaitOne(TimeSpan.FromSeconds(60)), "FormMain did not load");
                Main = FormMain.Instance;
            }
        }

        /// <summary>Runs on the UI thread of the running FormMain.</summary>
        public static T Ui<T>(Func<T> f)
        {
            Start();
            return (T)Main.Invoke(f);
        }

        public static void Ui(Action a) => Ui(() => { a(); return 0; });

        /// <summary>A click that may open a modal form: posted, so the caller does not wait in it.</summary>
        public static void Click(Control button) => Main.BeginInvoke((Action)(() => ((IButtonControl)button).PerformClick()));

        /// <summary>Waits up to 30 s for a visible form that matches.</summary>
        public static Form WaitForm(Func<Form, bool> match)
        {
            for (int i = 0; i < 300; i++)
            {
                var form = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f)));
                if (form != null) return form;
                Thread.Sleep(100);
            }
            throw new TimeoutException("dialog did not open");
        }

        /// <summary>The page's CSMethodRequest: the handler runs on a worker thread.</summary>
        public static XElement Call(string name, string parameters, out bool ok)
        {
            Start();
            string xml = null;
            ok = Task.Run(() => new BrowserInterfaceFactory().CreateInstance(name).Request(parameters, out xml)).Result;
            return XDocument.Parse(xml).Root;
        }

        public static XElement Ok(string name, string parameters)
        {
            bool ok;
            var response = Call(name, parameters, out ok);
            Assert.True(ok, response.ToString());
            Assert.Equal("true", (string)response.Element("result").Element("result_cd"));
            return response;
        }

        /// <summary>Asserts the job fails with the error code and returns the response.</summary>
        public static XElement Fails(string name, string parameters, string errorCode)
        {
            bool ok;
            var response = Call(name, parameters, out ok);
            Assert.False(ok, response.ToString());
            Assert.Equal(errorCode, (string)response.Element("result").Element("error_cd"));
            return response;
        }

        /// <summary>Reads one value from the program's database (foreign keys off: no cascades); @p0, @p1… take the values.</summary>
        public static object Scalar(string sql, params object[] args) => ScalarIn(Db, sql, args);

        /// <summary>Scalar on another database file.</summary>
        public static object ScalarIn(string db, string sql, params object[] args)
        {
            using (var c = new SQLiteConnection("Data Source=" + db))
            using (var cmd = new SQLiteCommand(sql, c))
            {
                c.Open();
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                var v = cmd.ExecuteScalar();
                return v is int ? (long)(int)v : v;
            }
        }

        /// <summary>The page's parameter string from name, value pairs.</summary>
        public static string P(params string[] nameValues) =>
            string.Join("&", Enumerable.Range(0, nameValues.Length / 2).Select(i => nameValues[2 * i] + "=" + Uri.EscapeDataString(nameValues[2 * i + 1])));

        public static string Root => Path.Combine(Storage.StorageRootPath, Storage.RelativePath);
        public static string Db => Path.Combine(Storage.SignageExeRoot, "Signage.sqlite");
    }
}
