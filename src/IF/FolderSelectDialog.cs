/*
 * A modal folder picker built in code. It lists the drives as a folder tree (on Linux the root "/",
 * the user's home folder and any removable mounts), loads sub folders only when a node is expanded,
 * and hides hidden and system folders. A removable drive shows no sub folders unless
 * ShowRemovableDiskSubFolders is set, so only its root can be picked. The caller may build the
 * dialog on a worker thread: the constructor creates no window handles and the tree is filled in
 * the Load handler, which runs on the thread that shows it. Texts and options are read in Load, so
 * set them before ShowDialog. OK copies the selected node's path into SelectedPath and ends the
 * dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using SignageWin.Properties;

namespace SignageWin.IF
{
    /// <summary>
    /// フォルダ選択ダイアログ
    /// </summary>
    public class FolderSelectDialog : Form
    {
        private static readonly ILog logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // 説明文（空なら表示しない）
        public string Caption { get; set; } = "";
        // OKボタンの表示
        public string OkBtnText { get; set; } = Resources.Ok;
        // キャンセルボタンの表示
        public string CancelBtnText { get; set; } = Resources.Cancel;
        // 新しいフォルダボタンを表示するか
        public bool CreateNewFolder { get; set; }
        // 新しいフォルダボタンの表示
        public string CreateNewFolderText { get; set; } = Resources.InputNewFolderDialogTitle;
        // リムーバブルディスクのサブフォルダを表示するか
        public bool ShowRemovableDiskSubFolders { get; set; }

        /// <summary>
        /// 選択されたフォルダのフルパス。OKで閉じたときだけ選択中のノードのパスが入る。
        /// </summary>
        public string SelectedPath { get; set; } = "";

        // 遅延読み込み用のダミーノード（Tagがnull）のテキスト
        private const string DummyNodeText = "...";

        // リムーバブルディスクのルートパス
        private readonly HashSet<string> removableRoots = new HashSet<string>(PathComparer);

        private Label captionLabel;
        private TreeView treeView;
        private Panel buttonPanel;
        private FlowLayoutPanel okCancelPanel;
        private Button newFolderButton;
        private Button okButton;
        private Button cancelButton;

        /// <summary>
        /// Windows paths compare ignoring case and others compare exactly. This comparer is used
        /// for removableRoots, for dropping duplicate Linux roots and for finding a newly created
        /// folder.
        /// </summary>
        private static StringComparer PathComparer =>
            Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        public FolderSelectDialog()
        {
            InitializeComponent();
        }

        private void FolderSelectDialog_Load(object sender, EventArgs e)
        {
            // A null caption counts as empty, and the label is hidden then.
            captionLabel.Text = Caption ?? "";
            captionLabel.Visible = !string.IsNullOrEmpty(Caption);
            // An empty or null text falls back to the resource string, so setting "" restores the
            // default.
            okButton.Text = string.IsNullOrEmpty(OkBtnText) ? Resources.Ok : OkBtnText;
            cancelButton.Text = string.IsNullOrEmpty(CancelBtnText) ? Resources.Cancel : CancelBtnText;
            newFolderButton.Text = string.IsNullOrEmpty(CreateNewFolderText)
                ? Resources.InputNewFolderDialogTitle : CreateNewFolderText;
            // CreateNewFolder only controls visibility; UpdateButtons still decides whether the
            // button is enabled.
            newFolderButton.Visible = CreateNewFolder;

            // The roots come before UpdateButtons because the buttons depend on the current
            // selection.
            LoadRoots();
            UpdateButtons();
        }

        #region ツリー

        /// <summary>
        /// ルートノード（ドライブ）を作る
        /// </summary>
        private void LoadRoots()
        {
            // removableRoots is cleared and refilled together with the nodes, because CreateNode
            // asks CanShowSubFolders while the roots are added.
            treeView.BeginUpdate();
            treeView.Nodes.Clear();
            removableRoots.Clear();

            // Starting from an empty array means a GetDrives failure still shows "/" and the home
            // folder on Linux, and leaves Windows with an empty tree.
            DriveInfo[] drives = new DriveInfo[0];
            try
            {
                drives = DriveInfo.GetDrives();
            }
            catch (Exception ex)
            {
                logger.Warn("GetDrives failed.", ex);
            }

            if (Path.DirectorySeparatorChar == '\\')
            {
                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        // Drives not ready, such as an empty card reader, are skipped before any
                        // property that needs the media is read.
                        if (!drive.IsReady)
                        {
                            continue;
                        }
                        string root = drive.RootDirectory.FullName;
                        // A removable drive is recorded before CreateNode, so its root gets no
                        // expand mark unless ShowRemovableDiskSubFolders is set.
                        if (drive.DriveType == DriveType.Removable)
                        {
                            removableRoots.Add(root);
                        }
                        string label = drive.VolumeLabel;
                        // With label DATA and name D:\ the text is "DATA (D:)"; with no label it
                        // is just "D:\".
                        string text = string.IsNullOrEmpty(label)
                            ? drive.Name : string.Format("{0} ({1})", label, drive.Name.TrimEnd('\\'));
                        treeView.Nodes.Add(CreateNode(text, root));
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Drive " + drive.Name + " skipped.", ex);
                    }
                }
            }
            else
            {
                // Linux: ルートとホームフォルダ、リムーバブルディスクのマウント先
                var roots = new List<string> { "/" };
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                {
                    roots.Add(home);
                }
                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        // On Linux, drive.Name is the mount point, which is used both as the node
                        // text and as its path.
                        if (drive.DriveType == DriveType.Removable && Directory.Exists(drive.Name))
                        {
                            removableRoots.Add(drive.Name);
                            roots.Add(drive.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Drive " + drive.Name + " skipped.", ex);
                    }
                }
                // Duplicates are dropped with the first one kept, e.g. when the home folder is
                // also listed as a mount point.
                foreach (string root in roots.Distinct(PathComparer))
                {
                    treeView.Nodes.Add(CreateNode(root, root));
                }
            }
            treeView.EndUpdate();
        }

        /// <summary>
        /// フォルダのノードを作る。サブフォルダがありそうならダミーの子を付けて展開可能にする。
        /// </summary>
        private TreeNode CreateNode(string text, string path)
        {
            // Tag holds the full path. Only the placeholder child has a null Tag, and LoadChildren
            // relies on that.
            TreeNode node = new TreeNode(text);
            node.Tag = path;
            // A folder without visible sub folders, or one whose sub folders are not to be shown,
            // gets no expand mark.
            if (CanShowSubFolders(path) && HasSubFolders(path))
            {
                node.Nodes.Add(new TreeNode(DummyNodeText));
            }
            return node;
        }

        private bool CanShowSubFolders(string path)
        {
            return ShowRemovableDiskSubFolders || !removableRoots.Contains(path);
        }

        private static bool HasSubFolders(string path)
        {
            try
            {
                // Any stops at the first visible sub folder, so large folders are not fully
                // listed. Because enumeration is lazy, access errors surface here and are caught.
                return GetSubFolders(path).Any();
            }
            catch (Exception)
            {
                // アクセスできないフォルダは展開しない
                return false;
            }
        }

        /// <summary>
        /// 表示するサブフォルダ（隠し・システムフォルダを除く）
        /// </summary>
        private static IEnumerable<DirectoryInfo> GetSubFolders(string path)
        {
            // Names starting with "." and folders with the Hidden or System attribute are left
            // out. Errors are not caught here, so callers handle them.
            return new DirectoryInfo(path).EnumerateDirectories()
                .Where(d => !d.Name.StartsWith(".")
                    && (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0);
        }

        /// <summary>
        /// 子ノードがまだダミーなら実際のサブフォルダに置き換える
        /// </summary>
        private void LoadChildren(TreeNode node, bool reload = false)
        {
            // A node still holds only the placeholder when it has exactly one child with a null
            // Tag. A loaded node with no children has Count 0 and is not loaded again unless
            // reload is set.
            bool notLoaded = node.Nodes.Count == 1 && node.Nodes[0].Tag == null;
            if (!notLoaded && !reload)
            {
                return;
            }
            string path = (string)node.Tag;
            List<TreeNode> children = new List<TreeNode>();
            // A removable root that may not show sub folders gets an empty list, so its
            // placeholder is removed and the expand mark disappears.
            if (CanShowSubFolders(path))
            {
                try
                {
                    // Display order ignores case in the current culture, unlike the ordinal
                    // comparisons used for paths.
                    foreach (DirectoryInfo dir in GetSubFolders(path)
                        .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        children.Add(CreateNode(dir.Name, dir.FullName));
                    }
                }
                catch (Exception ex)
                {
                    logger.Info(ex.Message);
                }
            }
            treeView.BeginUpdate();
            node.Nodes.Clear();
            node.Nodes.AddRange(children.ToArray());
            treeView.EndUpdate();
        }

        private void TreeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // Sub folders load on the UI thread, so the wait cursor covers the pause of a slow
            // drive.
            Cursor = Cursors.WaitCursor;
            LoadChildren(e.Node);
            Cursor = Cursors.Default;
        }

        private void TreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            UpdateButtons();
        }

        #endregion // ツリー

        #region ボタン

        private void UpdateButtons()
        {
            TreeNode node = treeView.SelectedNode;
            // OK needs a selected node.
            okButton.Enabled = node != null;
            // サブフォルダを表示しないフォルダには作らない（作っても見えないため）
            newFolderButton.Enabled = node != null && CanShowSubFolders((string)node.Tag);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            TreeNode node = treeView.SelectedNode;
            if (node == null)
            {
                return;
            }
            // SelectedPath changes only here, so after Cancel it keeps whatever value it had
            // before.
            SelectedPath = (string)node.Tag;
            // Setting DialogResult on a modal form closes it.
            this.DialogResult = DialogResult.OK;
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// 選択中のフォルダの下に新しいフォルダを作り、それを選択する
        /// </summary>
        private void NewFolderButton_Click(object sender, EventArgs e)
        {
            TreeNode node = treeView.SelectedNode;
            if (node == null)
            {
                return;
            }
            string parentPath = (string)node.Tag;
            // The input dialog creates the folder itself; this handler only refreshes the tree and
            // selects the result.
            using (InputNewFolderDialog dialog = new InputNewFolderDialog(parentPath))
            {
                dialog.Font = this.Font;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The reload is forced because the children may already be loaded without the new
                // folder, or the node may have had no children at all.
                LoadChildren(node, true);
                node.Expand();
                // The match is by full path with PathComparer. A name the tree filters out, such
                // as ".cache", is created but not found, so the selection stays on the parent.
                TreeNode created = node.Nodes.Cast<TreeNode>()
                    .FirstOrDefault(n => n.Tag != null && PathComparer.Equals((string)n.Tag, dialog.CreatedPath));
                if (created != null)
                {
                    treeView.SelectedNode = created;
                    created.EnsureVisible();
                }
            }
            // Focus returns to the tree so Enter and the arrow keys work right away.
            treeView.Focus();
        }

        #endregion // ボタン

        /// <summary>
        /// 新しいフォルダ名の入力ダイアログ。OKで名前を検査してフォルダを作り、
        /// 問題があればエラーを表示して開いたままにする。
        /// </summary>
        private class InputNewFolderDialog : Form
        {
            private readonly string parentPath;
            private TextBox nameTextBox;
            private Label errorLabel;

            // 作成したフォルダのフルパス
            public string CreatedPath { get; private set; }

            public InputNewFolderDialog(string parentPath)
            {
                this.parentPath = parentPath;

                Label messageLabel = new Label();
                messageLabel.Name = "messageLabel";
                messageLabel.Text = Resources.InputNewFolderDialogMessage;
                messageLabel.Location = new Point(12, 12);
                messageLabel.Size = new Size(316, 20);

                nameTextBox = new TextBox();
                nameTextBox.Name = "nameTextBox";
                nameTextBox.Location = new Point(12, 36);
                nameTextBox.Size = new Size(316, 24);
                nameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                errorLabel = new Label();
                errorLabel.Name = "errorLabel";
                errorLabel.ForeColor = Color.Red;
                errorLabel.Location = new Point(12, 64);
                errorLabel.Size = new Size(316, 36);

                Button okButton = new Button();
                okButton.Name = "okButton";
                okButton.Text = Resources.Ok;
                okButton.Location = new Point(132, 104);
                okButton.Size = new Size(95, 28);
                okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                // OK closes the dialog only from its handler, so a rejected name leaves the dialog
                // open.
                okButton.Click += OkButton_Click;

                Button cancelButton = new Button();
                cancelButton.Name = "cancelButton";
                cancelButton.Text = Resources.Cancel;
                cancelButton.Location = new Point(233, 104);
                cancelButton.Size = new Size(95, 28);
                cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                // Cancel closes through its DialogResult without a handler.
                cancelButton.DialogResult = DialogResult.Cancel;

                this.Name = "InputNewFolderDialog";
                this.Text = Resources.InputNewFolderDialogTitle;
                this.ClientSize = new Size(340, 144);
                this.Controls.Add(messageLabel);
                this.Controls.Add(nameTextBox);
                this.Controls.Add(errorLabel);
                this.Controls.Add(okButton);
                this.Controls.Add(cancelButton);
                // Enter in the text box triggers the same check as clicking OK.
                this.AcceptButton = okButton;
                this.CancelButton = cancelButton;
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.ShowInTaskbar = false;
                this.StartPosition = FormStartPosition.CenterParent;
            }

            private void OkButton_Click(object sender, EventArgs e)
            {
                // Leading and trailing spaces are removed, so a name of only spaces counts as
                // empty.
                string name = nameTextBox.Text.Trim();
                if (name.Length == 0)
                {
                    ShowError(Resources.InputNewFolderDialogErrorMessage1);
                    return;
                }
                string path = null;
                // "." and ".." are rejected along with characters invalid in file names. Both
                // leave path null and show the same message as a name that already exists.
                if (name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                {
                    path = Path.Combine(parentPath, name);
                }
                // A file of the same name also blocks the folder, since the two would share one
                // path.
                if (path == null || Directory.Exists(path) || File.Exists(path))
                {
                    ShowError(Resources.InputNewFolderDialogErrorMessage2);
                    return;
                }
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    // 権限がないなど
                    logger.Info(ex.Message);
                    // The system's own message, such as a permission error, is shown as is and the
                    // dialog stays open.
                    ShowError(ex.Message);
                    return;
                }
                CreatedPath = path;
                // CreatedPath is set before closing, so the caller reads it only after OK.
                this.DialogResult = DialogResult.OK;
            }

            private void ShowError(string message)
            {
                // The text is selected so the user can type over the rejected name.
                errorLabel.Text = message;
                nameTextBox.Focus();
                nameTextBox.SelectAll();
            }
        }

        #region コントロールの生成

        /// <summary>
        /// WinForms docks controls in reverse order of addition. The caption and button panel,
        /// added last, take the top and bottom edges, and the tree, added first, fills what is
        /// left. AcceptButton means Enter in the tree acts as OK.
        /// </summary>
        private void InitializeComponent()
        {
            this.captionLabel = new Label();
            this.treeView = new TreeView();
            this.buttonPanel = new Panel();
            this.okCancelPanel = new FlowLayoutPanel();
            this.newFolderButton = new Button();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // captionLabel
            // 
            this.captionLabel.Name = "captionLabel";
            this.captionLabel.Dock = DockStyle.Top;
            this.captionLabel.Height = 44;
            this.captionLabel.Padding = new Padding(4, 4, 4, 0);
            // 
            // treeView
            // 
            this.treeView.Name = "treeView";
            this.treeView.Dock = DockStyle.Fill;
            this.treeView.HideSelection = false;
            this.treeView.TabIndex = 0;
            this.treeView.BeforeExpand += new TreeViewCancelEventHandler(this.TreeView_BeforeExpand);
            this.treeView.AfterSelect += new TreeViewEventHandler(this.TreeView_AfterSelect);
            // 
            // newFolderButton
            // 
            this.newFolderButton.Name = "newFolderButton";
            this.newFolderButton.AutoSize = true;
            this.newFolderButton.MinimumSize = new Size(95, 28);
            this.newFolderButton.Location = new Point(0, 8);
            this.newFolderButton.TabIndex = 1;
            this.newFolderButton.UseVisualStyleBackColor = true;
            this.newFolderButton.Click += new EventHandler(this.NewFolderButton_Click);
            // 
            // okButton
            // 
            this.okButton.Name = "okButton";
            this.okButton.AutoSize = true;
            this.okButton.MinimumSize = new Size(95, 28);
            this.okButton.TabIndex = 2;
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new EventHandler(this.OkButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.AutoSize = true;
            this.cancelButton.MinimumSize = new Size(95, 28);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.CancelButton_Click);
            // 
            // okCancelPanel（右から キャンセル、OK の順）
            // 
            this.okCancelPanel.Name = "okCancelPanel";
            this.okCancelPanel.Dock = DockStyle.Right;
            this.okCancelPanel.FlowDirection = FlowDirection.RightToLeft;
            this.okCancelPanel.WrapContents = false;
            this.okCancelPanel.AutoSize = true;
            this.okCancelPanel.Padding = new Padding(0, 5, 0, 0);
            this.okCancelPanel.Controls.Add(this.cancelButton);
            this.okCancelPanel.Controls.Add(this.okButton);
            // 
            // buttonPanel
            // 
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Dock = DockStyle.Bottom;
            this.buttonPanel.Height = 44;
            this.buttonPanel.Controls.Add(this.okCancelPanel);
            this.buttonPanel.Controls.Add(this.newFolderButton);
            // 
            // FolderSelectDialog
            // 
            this.ClientSize = new Size(380, 440);
            this.MinimumSize = new Size(320, 300);
            this.Padding = new Padding(10, 6, 10, 4);
            this.Controls.Add(this.treeView);
            this.Controls.Add(this.buttonPanel);
            this.Controls.Add(this.captionLabel);
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.Font = new Font("メイリオ", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FolderSelectDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Select Folder";
            this.Load += new EventHandler(this.FolderSelectDialog_Load);
            this.ResumeLayout(false);
        }

        #endregion // コントロールの生成
    }
}
