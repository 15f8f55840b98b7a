/*
 * Drives the folder and file selection jobs from start to finish. Begin starts the app, closes any
 * form other than the main one, and runs the job through App.Call on a pool thread, where it
 * blocks on its dialog. The test finds the dialog with WaitForm, reads or sets its controls
 * through Ui, and presses buttons with Click. End then waits for the job and checks its success
 * flag before the XML response is examined. Parameter errors are checked through App.Fails alone,
 * without touching a dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using SignageWin.IF;
using Xunit;
using static SignageWin.Tests.App;

namespace SignageWin.Tests
{
    /// <summary>
    /// The folder and file selection jobs, each dialog driven as a user would on the UI thread of the
    /// running FormMain while the job waits on a worker thread.
    /// </summary>
    public class DialogTests
    {
        /// <summary>
        /// These are the job names passed to App.Call and App.Fails. A constant named File would
        /// hide System.IO.File, so File.WriteAllText in NewDir would no longer resolve to the
        /// class.
        /// </summary>
        private const string Folder = "OpenFolderSelectDialogIF.php", File_ = "OpenFileSelectDialogIF.php";
        /// <summary>
        /// Test folders go in a "dialogs" subfolder under XDG_CONFIG_HOME when that variable is
        /// set, and under the temp path otherwise.
        /// </summary>
        private static readonly string Work = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? Path.GetTempPath(), "dialogs");

        private static string NewDir(params string[] files)
        {
            // Each call makes a fresh folder named by the first 8 of the 32 hex digits of a new
            // GUID, so tests never share files. Each listed file holds its own name as text:
            // NewDir("a.png") gives <Work>/<8 hex>/a.png containing "a.png".
            var dir = Path.Combine(Work, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            foreach (var f in files) File.WriteAllText(Path.Combine(dir, f), f);
            return dir;
        }

        /// <summary>Starts the job as the page does; it stays waiting on its dialog.</summary>
        private static Task<Tuple<bool, XElement>> Begin(string name, string parameters)
        {
            App.Start();
            // This closes leftovers such as a dialog from an earlier failed test, so WaitForm
            // finds only the dialog this job opens. ToList copies OpenForms first because closing
            // a form removes it from that collection while the loop walks it.
            Ui(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != App.Main).ToList()) f.Close(); });
            // App.Call does not return until its dialog closes, so it runs off the test thread.
            // Its out flag and response come back together as a tuple.
            return Task.Run(() => { bool ok; var x = App.Call(name, parameters, out ok); return Tuple.Create(ok, x); });
        }

        private static XElement End(Task<Tuple<bool, XElement>> job, bool ok = true)
        {
            // A job still blocked after 30 seconds fails the test. On a flag mismatch the failure
            // message is the response XML, which carries the error code.
            Assert.True(job.Wait(TimeSpan.FromSeconds(30)), "job did not return");
            Assert.True(ok == job.Result.Item1, job.Result.Item2.ToString());
            return job.Result.Item2;
        }

        /// <summary>
        /// The search covers all descendants. Single throws when the name is missing or appears
        /// twice, so a renamed control fails the test at once.
        /// </summary>
        private static Control Named(Control parent, string name) => parent.Controls.Find(name, true).Single();

        /// <summary>Opens the tree from "/" down to the folder and selects it.</summary>
        private static void SelectFolder(Form dialog, string path) => Ui(() =>
        {
            var tree = (TreeView)Named(dialog, "treeView");
            // The tree is walked from the root node whose Tag is "/", expanding each node before
            // its children are matched by Text. For /tmp/dialogs/ab12cd34 it goes "/" → "tmp" →
            // "dialogs" → "ab12cd34", then selects the last node.
            var node = tree.Nodes.Cast<TreeNode>().Single(n => (string)n.Tag == "/");
            // RemoveEmptyEntries drops the empty piece in front of the leading slash and any empty
            // piece from a doubled or trailing slash.
            foreach (var name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                node.Expand();
                node = node.Nodes.Cast<TreeNode>().Single(n => n.Text == name);
            }
            tree.SelectedNode = node;
        });

        /// <summary>
        /// If selected_node is absent, the second Element call runs on null and throws.
        /// </summary>
        private static string Selected(XElement response) => (string)response.Element("selected_node").Element("path");

        [Fact]
        public void FolderDialogReturnsPickedFolder()
        {
            var dir = NewDir();
            var job = Begin(Folder, "bottom_access=0&title=Output&caption=Pick&ok_btn_text=Take");
            var dialog = WaitForm(f => f is FolderSelectDialog);
            // The title, caption and OK text come from the request. Without create_new_folder the
            // new-folder button is hidden, and its Visible value is compared as the string
            // "False".
            Assert.Equal(new[] { "Output", "Pick", "Take", "False" }, Ui(() => new[] { dialog.Text, Named(dialog, "captionLabel").Text,
                Named(dialog, "okButton").Text, Named(dialog, "newFolderButton").Visible.ToString() }));
            SelectFolder(dialog, dir);
            Click(Named(dialog, "okButton"));
            var response = End(job);
            Assert.Equal(dir, Selected(response));
            // A folder picked on disk is reported with type "HDD".
            Assert.Equal("HDD", (string)response.Element("selected_node").Element("type"));
        }

        [Fact]
        public void FolderDialogCancelReturnsEmptyPath()
        {
            // bottom_access=1 is accepted as well as 0. After Cancel, both path and type are empty
            // strings even though a folder was selected.
            var job = Begin(Folder, "bottom_access=1");
            var dialog = WaitForm(f => f is FolderSelectDialog);
            SelectFolder(dialog, NewDir());
            Click(Named(dialog, "cancelButton"));
            var response = End(job);
            Assert.Equal("", Selected(response));
            Assert.Equal("", (string)response.Element("selected_node").Element("type"));
        }

        [Fact]
        public void FolderDialogMakesNewFolderAndReturnsIt()
        {
            var dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "old"));
            // create_new_folder=true shows the button, and create_new_folder_text sets its text.
            var job = Begin(Folder, "bottom_access=0&create_new_folder=true&create_new_folder_text=Make");
            var dialog = WaitForm(f => f is FolderSelectDialog);
            SelectFolder(dialog, dir);
            Assert.Equal("Make", Ui(() => Named(dialog, "newFolderButton").Text));
            Click(Named(dialog, "newFolderButton"));
            var input = WaitForm(f => f.Name == "InputNewFolderDialog");
            // The input dialog must refuse two names: one made only of blanks, and "old", which
            // already exists in the selected folder. errorLabel is cleared first so the check sees
            // only the error from this attempt. The click runs inside the same Ui call, so the
            // dialog is still open when Visible is read.
            foreach (var bad in new[] { "  ", "old" })
            {
                Ui(() => { Named(input, "errorLabel").Text = ""; Named(input, "nameTextBox").Text = bad; ((Button)Named(input, "okButton")).PerformClick(); });
                Assert.NotEqual("", Ui(() => Named(input, "errorLabel").Text));
                Assert.True(Ui(() => input.Visible), "the input stays open on a wrong name");
            }
            Ui(() => Named(input, "nameTextBox").Text = "new one");
            Click(Named(input, "okButton"));
            // This waits up to 10 seconds (100 × 100 ms) for the input dialog to close before OK
            // is pressed on the folder dialog.
            for (int i = 0; i < 100 && Ui(() => input.Visible); i++) Thread.Sleep(100);
            Click(Named(dialog, "okButton"));
            // The new folder becomes the selection, so its full path is returned and it exists on
            // disk.
            Assert.Equal(Path.Combine(dir, "new one"), Selected(End(job)));
            Assert.True(Directory.Exists(Path.Combine(dir, "new one")));
        }

        [Theory]
        [InlineData(null, "PERMISSION_DENIED")]
        [InlineData("read", null)]
        public void FolderDialogChecksWritePermissionUnlessRead(string mode, string errorCode)
        {
            // /proc takes no new file, even from root
            var job = Begin(Folder, "bottom_access=0" + (mode == null ? "" : "&mode=" + mode));
            var dialog = WaitForm(f => f is FolderSelectDialog);
            // SelectFolder walks "/" → "proc".
            SelectFolder(dialog, "/proc");
            Click(Named(dialog, "okButton"));
            // End expects the job to succeed only in the case where no error code is expected.
            var response = End(job, errorCode == null);
            if (errorCode == null) Assert.Equal("/proc", Selected(response));
            else Assert.Equal(errorCode, (string)response.Element("result").Element("error_cd"));
        }

        /// <summary>
        /// A missing bottom_access gives NULL_BOTTOM_ACCESS even when mode is given. An empty
        /// value, "null" and 2 each give INVALID_BOTTOM_ACCESS.
        /// </summary>
        [Theory]
        [InlineData("mode=read", "NULL_BOTTOM_ACCESS")]
        [InlineData("bottom_access=", "INVALID_BOTTOM_ACCESS")]
        [InlineData("bottom_access=null", "INVALID_BOTTOM_ACCESS")]
        [InlineData("bottom_access=2", "INVALID_BOTTOM_ACCESS")]
        public void FolderDialogBottomAccessErrors(string parameters, string errorCode)
        {
            App.Fails(Folder, parameters, errorCode);
        }

        /// <summary>
        /// The file dialog is recognised by its runtime type name, DialogForm, not by a type
        /// reference.
        /// </summary>
        private static Form FileDialog() => WaitForm(f => f.GetType().Name == "DialogForm");
        /// <summary>
        /// A direct child Button is found by its caption, "Open" or "Cancel". A missing or repeated
        /// caption throws.
        /// </summary>
        private static Control FileButton(Form dialog, string text) => Ui(() => dialog.Controls.OfType<Button>().Single(b => b.Text == text));

        /// <summary>Types into the dialog's file name box and presses Open.</summary>
        private static void Open(Form dialog, string name)
        {
            // The name box is the one control whose exact type is ComboBox and whose style is not
            // DropDownList. The DropDownList one is the filter box read in the filter test.
            Ui(() => dialog.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = name);
            Click(FileButton(dialog, "Open"));
        }

        /// <summary>
        /// This returns each file_path text under file_path_list in response order. An empty list
        /// gives an empty array.
        /// </summary>
        private static string[] Files(XElement response) => response.Element("file_path_list").Elements("file_path").Select(e => (string)e).ToArray();

        [Fact]
        public void FileDialogReturnsChosenFileWithTheRequestFilter()
        {
            var dir = NewDir("a.png", "b.txt");
            // The filter is label|pattern pairs. "Image|*.png;*.bmp|All|*.*" gives the entries
            // Image and All, checked next. It is escaped for the parameter string, where | is
            // written %7C as in the error cases below.
            var job = Begin(File_, "multi_select=0&title=Media&extension=" + Uri.EscapeDataString("Image|*.png;*.bmp|All|*.*"));
            var dialog = FileDialog();
            Assert.Equal("Media", Ui(() => dialog.Text));
            Assert.Equal(new[] { "Image", "All" }, Ui(() => dialog.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDownList).Items.Cast<object>().Select(o => o.ToString()).ToArray()));
            Open(dialog, Path.Combine(dir, "a.png"));
            Assert.Equal(new[] { Path.Combine(dir, "a.png") }, Files(End(job)));
        }

        [Fact]
        public void FileDialogWithOnlyAllFilesFilterReturnsAnyFile()
        {
            var dir = NewDir("b.txt");
            var job = Begin(File_, "multi_select=0&extension=" + Uri.EscapeDataString("All|*.*"));
            Open(FileDialog(), Path.Combine(dir, "b.txt"));
            Assert.Equal(new[] { Path.Combine(dir, "b.txt") }, Files(End(job)));
        }

        [Fact]
        public void FileDialogMultiSelectReturnsAllChosenFiles()
        {
            var dir = NewDir("a.png", "b.bmp", "c.png");
            var job = Begin(File_, "multi_select=1&extension=" + Uri.EscapeDataString("Image|*.png;*.bmp"));
            // In multi-select the name box holds each full path in double quotes, separated by a
            // space. Names are sorted so the check does not depend on response order.
            Open(FileDialog(), "\"" + Path.Combine(dir, "a.png") + "\" \"" + Path.Combine(dir, "b.bmp") + "\"");
            Assert.Equal(new[] { "a.png", "b.bmp" }, Files(End(job)).Select(f => Path.GetFileName(f)).OrderBy(f => f).ToArray());
        }

        [Fact]
        public void FileDialogCancelReturnsNoFile()
        {
            // An empty multi_select value still lets the dialog open and the job succeed. Cancel
            // returns an empty file_path_list.
            var job = Begin(File_, "multi_select=&extension=" + Uri.EscapeDataString("Image|*.png"));
            Click(FileButton(FileDialog(), "Cancel"));
            Assert.Empty(Files(End(job)));
        }

        [Fact]
        public void FileDialogRefusesTypedFileOfOtherExtension()
        {
            var dir = NewDir("b.txt");
            var job = Begin(File_, "multi_select=0&extension=" + Uri.EscapeDataString("Image|*.png"));
            // A typed .txt file under an Image|*.png filter ends the job as a failure rather than
            // returning the file.
            Open(FileDialog(), Path.Combine(dir, "b.txt"));
            Assert.Equal("INVALIT_EXTENSION", (string)End(job, false).Element("result").Element("error_cd"));
        }

        /// <summary>
        /// The cases are: multi_select missing, extension missing, a non-numeric multi_select, an
        /// extension with no label|pattern pair, and a pattern "png" with no wildcard.
        /// </summary>
        [Theory]
        [InlineData("extension=All%7C*.*", "NULL_MULTI_SELECT")]
        [InlineData("multi_select=1", "NULL_EXTENSION")]
        [InlineData("multi_select=yes&extension=All%7C*.*", "INVALIT_MULTI_SELECT")]
        [InlineData("multi_select=0&extension=png", "INVALIT_EXTENSION")]
        [InlineData("multi_select=0&extension=Image%7Cpng", "INVALIT_EXTENSION")]
        public void FileDialogParameterErrors(string parameters, string errorCode)
        {
            App.Fails(File_, parameters, errorCode);
        }
    }
}
