/*
 * Shows a modal progress dialog whose title, caption, status text, cancel label and bar maximum
 * come from public fields that the Load handler applies, so the caller must set them before
 * showing it. A worker reports through ProgressChanged and TaskComplete, which may be called from
 * any thread and are re-run on the UI thread. TaskComplete ends the dialog with OK and the cancel
 * button ends it with Cancel; that result is the only signal back to the caller.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using log4net;

namespace SignageWin
{
    public class ProgressBarDialog : Form
    {
        private static readonly ILog logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // UIスレッドへのデリゲートで用いたいので、Delegate宣言
        private delegate void ProgressChangedCallback(object sender, EventArgs e);
        /// <summary>
        /// Signatures match ProgressChanged and TaskComplete, so each method can wrap itself for
        /// Control.Invoke.
        /// </summary>
        private delegate void TaskCompleteCallback(object sender, EventArgs e);

        // ダイアログのタイトル
        public String Title = "進行状況";
        // 説明文
        public String Caption = "";
        //処理状況
        public String ProceedingText = "";
        // キャンセルボタンの表示
        public String CancelBtnText = "";

        /// <summary>
        /// Captions of this length or more get the fixed tall layout in the Load handler; shorter
        /// ones make the form shorter.
        /// </summary>
        public int CaptionMaxLen = 48;

        // プログレスパーの最大値
        public int ProgressBarMax = 10;

        private IContainer components;

        private ProgressBar ProgressBar;
        private Label Description;
        private Button BtnCancel;
        private Label Proceeding;

        public ProgressBarDialog()
        {
            InitializeComponent();
        }

        private void ProgressBarDialog_Load(object sender, EventArgs e)
        {
            this.Text = Title;
            int vSpace;
            if (CancelBtnText != "")
            {
                BtnCancel.Text = CancelBtnText;
            }
            else
            {
                BtnCancel.Text = SignageWin.Properties.Resources.Cancel;
            }
            Proceeding.Text = ProceedingText;
            Description.Text = Caption;

            if (Caption == "" || Caption.Length < CaptionMaxLen)
            {                
                // Example at the designed label height of 82: vSpace = 82 / 3 - 5 = 22, the label
                // shrinks to 60, and the status label, bar and button each move up 22 (bar 92 to
                // 70); the form loses 22 in height but never goes below 187.
                if (Description.Size.Height > 60)
                {
                    vSpace = Description.Size.Height;
                    vSpace = vSpace / 3 - 5;
                    if (vSpace < 22)
                    {
                        vSpace = 22;
                    }
                    Size sz1 = new Size(Description.Size.Width, Description.Size.Height - vSpace);
                    if (sz1.Height < 60)
                    {
                        sz1.Height = 60;
                    }
                    Description.Size = sz1;
                    Size sz = new Size(this.Size.Width, this.Size.Height - vSpace);
                    if (sz.Height < 187)
                    {
                        sz.Height = 187;
                    }
                    this.MinimumSize = sz;
                    this.Size = sz;
                    this.Proceeding.Location =
                        new Point(this.Proceeding.Location.X, this.Proceeding.Location.Y - vSpace);
                    this.ProgressBar.Location =
                        new Point(this.ProgressBar.Location.X, this.ProgressBar.Location.Y - vSpace);
                    this.BtnCancel.Location =
                        new Point(this.BtnCancel.Location.X, this.BtnCancel.Location.Y - vSpace);
                }
            }

            // Long captions restore the designed positions and a fixed 345 by 82 label that wraps
            // text, and only raise the minimum height to 209.
            if (Caption.Length >= CaptionMaxLen)
            {
                Size sz = new Size(345, 82);
                Description.AutoSize = false;
                Description.Size = sz;
                Size sz1 = new Size(this.Size.Width, 209);
                this.MinimumSize = sz1;
                this.Proceeding.Location = new Point(this.Proceeding.Location.X, 66);
                this.ProgressBar.Location = new Point(this.ProgressBar.Location.X, 92);
                this.BtnCancel.Location = new Point(this.BtnCancel.Location.X, 133);
            }
            
            // The bar range is read once here, so changing ProgressBarMax after the dialog has
            // loaded has no effect.
            this.ProgressBar.Minimum = 0;
            this.ProgressBar.Maximum = ProgressBarMax;
            this.ProgressBar.Value = 0;
        }

        /// <summary>
        /// Only closes the dialog; nothing here stops the worker, so the caller must act on the
        /// Cancel result.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        public void ProgressChanged(object sender, EventArgs e)
        {
            // Invoke blocks the calling thread until the UI thread has run the update, so reports
            // are applied in order.
            if (this.InvokeRequired == true)
            {
                ProgressChangedCallback callback = new ProgressChangedCallback(ProgressChanged);
                this.Invoke(callback, new Object[] { sender, e });
                return;
            }

            // 進捗度の変更
            if (EventArgs.Empty.Equals(e))
            {
                // EventArgs.Empty advances one step; more steps than ProgressBarMax would set
                // Value past Maximum, which ProgressBar rejects with an exception.
                this.ProgressBar.Value += 1;
            }
            else
            {
                // Any other argument must be ProgressChangedEventArgs; its percentage is scaled to
                // the range, e.g. 35% with Maximum 10 gives 3.5, truncated to 3.
                this.ProgressBar.Value = (int)(((ProgressChangedEventArgs)e).ProgressPercentage / 100.0 * this.ProgressBar.Maximum);
            }
            logger.DebugFormat("Progress : {0}/{1}",
                this.ProgressBar.Value, this.ProgressBar.Maximum);
        }

        public void TaskComplete(object sender, EventArgs e)
        {
            // インボークし直す
            if (this.InvokeRequired == true)
            {
                // Delegateを作る
                TaskCompleteCallback callback = new TaskCompleteCallback(TaskComplete);

                // UIスレッドを使用して実行する
                this.Invoke(callback, new Object[] { sender, e });
                return;
            }

            // 完了処理
            logger.Debug("Task Complete.");
            // Setting DialogResult on a modally shown form closes it, so ShowDialog returns OK.
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ProgressBar = new System.Windows.Forms.ProgressBar();
            this.Description = new System.Windows.Forms.Label();
            this.BtnCancel = new System.Windows.Forms.Button();
            this.Proceeding = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ProgressBar
            // 
            this.ProgressBar.Location = new System.Drawing.Point(14, 92);
            this.ProgressBar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.ProgressBar.Name = "ProgressBar";
            this.ProgressBar.Size = new System.Drawing.Size(345, 29);
            this.ProgressBar.TabIndex = 0;
            // 
            // Description
            // 
            this.Description.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Description.Location = new System.Drawing.Point(14, 7);
            this.Description.Name = "Description";
            this.Description.Size = new System.Drawing.Size(345, 82);
            this.Description.TabIndex = 1;
            this.Description.Text = "label1";
            // 
            // BtnCancel
            // 
            this.BtnCancel.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.BtnCancel.Location = new System.Drawing.Point(133, 133);
            this.BtnCancel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.BtnCancel.Name = "BtnCancel";
            this.BtnCancel.Size = new System.Drawing.Size(103, 27);
            this.BtnCancel.TabIndex = 2;
            this.BtnCancel.Text = "button1";
            this.BtnCancel.UseVisualStyleBackColor = true;
            this.BtnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // Proceeding
            // 
            this.Proceeding.Location = new System.Drawing.Point(312, 66);
            this.Proceeding.Name = "Proceeding";
            this.Proceeding.Size = new System.Drawing.Size(56, 23);
            this.Proceeding.TabIndex = 3;
            this.Proceeding.Text = "label2";
            // 
            // ProgressBarDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(373, 171);
            this.ControlBox = false;
            this.Controls.Add(this.Proceeding);
            this.Controls.Add(this.BtnCancel);
            this.Controls.Add(this.Description);
            this.Controls.Add(this.ProgressBar);
            this.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressBarDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "進行状況";
            this.Load += new System.EventHandler(this.ProgressBarDialog_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
