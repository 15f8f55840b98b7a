/*
 * Modal dialog that tracks sending schedules to devices in two phases on one bar. During
 * preparation ProgressChanged advances the bar against ProgressBarMax; when the caller sets
 * senddingToLan and SendCount, the next ProgressChanged greys out the preparation label,
 * highlights the sending label and restarts the bar with SendCount as its maximum. TaskComplete
 * then adds each finished send and closes the dialog with OK once the bar reaches SendCount.
 * Reports may come from any thread and are re-run on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using log4net;




namespace SignageWin
{
    public class ProgressBarDialogLan : Form
    {
        private static readonly ILog logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // UIスレッドへのデリゲートで用いたいので、Delegate宣言
        private delegate void ProgressChangedCallback(object sender, EventArgs e);
        private delegate void TaskCompleteCallback(object sender, EventArgs e);

        // ダイアログのタイトル
        public String Title = "進行状況";
        // 説明文
        public String Caption = "";
        // キャンセルボタンの表示
        public String CancelBtnText = "";
        /// <summary>
        /// Texts for the heading, preparation and sending labels, applied in the Load handler, so
        /// they must be set before the dialog is shown; empty strings blank the designed defaults.
        /// </summary>
        public String InfomationText = "";
        public String PreparationText = "";
        public String DescriptionText = "";

        public int CaptionMaxLen = 48;

        // プログレスパーの最大値
        public int ProgressBarMax = 10;

        /// <summary>
        /// One-shot request: the next ProgressChanged switches to the sending phase and clears it.
        /// </summary>
        public bool senddingToLan;
        public bool startSendLan;
        /// <summary>
        /// Number of sends expected; it becomes the bar maximum at the phase switch and is the
        /// exact total TaskComplete waits for.
        /// </summary>
        public int SendCount;

        private IContainer components;

        private ProgressBar ProgressBar;        
        private Button BtnCancel;
        private Label Infomation;
        private Label Description;
        private Label Preparation;

        public ProgressBarDialogLan()
        {
            InitializeComponent();
        }

        private void ProgressBarDialogLan_Load(object sender, EventArgs e)
        {
            this.Text = Title;

            if (CancelBtnText != "")
            {
                this.BtnCancel.Text = CancelBtnText;
            }
            else
            {
                this.BtnCancel.Text = SignageWin.Properties.Resources.Cancel;
            }
            this.Infomation.Text = InfomationText;
            this.Preparation.Text = PreparationText;
            this.Description.Text = DescriptionText;

            // The preparation range is read once here, so ProgressBarMax must be set before the
            // dialog loads.
            this.ProgressBar.Minimum = 0;
            this.ProgressBar.Maximum = ProgressBarMax;
            this.ProgressBar.Value = 0;
        }

        /// <summary>
        /// Only closes the dialog with Cancel; nothing here stops the sends.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        public void ProgressChanged(object sender, EventArgs e)
        {
            if (this.InvokeRequired == true)
            {
                ProgressChangedCallback callback = new ProgressChangedCallback(ProgressChanged);
                this.Invoke(callback, new Object[] { sender, e });
                return;
            }

            // 進捗度の変更 (a step that asks for the sending phase is not counted: the switch discards it)
            if (EventArgs.Empty.Equals(e))
            {
                if (senddingToLan == false) this.ProgressBar.Value += 1;
            }
            else
            {
                this.ProgressBar.Value = (int)(((ProgressChangedEventArgs)e).ProgressPercentage / 100.0 * this.ProgressBar.Maximum);
            }

            // The switch runs after the progress update above, so the value just set is discarded;
            // Value goes to 0 before the new maximum so the sending phase always starts empty.
            if (senddingToLan == true)
            {
                Preparation.ForeColor = System.Drawing.SystemColors.ActiveBorder;
                Description.ForeColor = System.Drawing.SystemColors.ControlText;
                ProgressBar.Value = 0;
                this.ProgressBar.Maximum = this.SendCount;
                logger.Debug("Starting Send TarFile");
                senddingToLan = false;
            }

            logger.DebugFormat("Progress : {0}/{1}",
                this.ProgressBar.Value, this.ProgressBar.Maximum);

        }

        public void TaskComplete(object sender, EventArgs e)
        {
            int CompValue = 0;
            String CompValueType = String.Empty;

            // インボークし直す
            if (this.InvokeRequired == true)
            {
                // Delegateを作る
                TaskCompleteCallback callback = new TaskCompleteCallback(TaskComplete);

                // UIスレッドを使用して実行する
                this.Invoke(callback, new Object[] { sender, e });
                return;
            }
            // An empty argument counts one finished send; otherwise ProgressPercentage is added as
            // a count, not a percentage, and UserState must be non-null because its text labels
            // the log line.
            if (EventArgs.Empty.Equals(e))
            {
                this.ProgressBar.Value += 1;
            }
            else
            {
                CompValue = ((ProgressChangedEventArgs)e).ProgressPercentage;
                CompValueType = ((ProgressChangedEventArgs)e).UserState.ToString();
                ProgressBar.Value += CompValue;
                logger.DebugFormat("",CompValue.ToString());
            }

        
            // 完了処理
            logger.DebugFormat("{2} Task Complete.[{0}/{1}]", ProgressBar.Value, SendCount, CompValueType);
            // Both ProgressChanged and this method add to the same bar, so every step after the
            // switch counts toward SendCount; OK is set only on an exact match, e.g. SendCount 3
            // closes on the third single-step call.
            if (ProgressBar.Value == SendCount)
            {
                this.DialogResult = DialogResult.OK;
                logger.DebugFormat("ALLTask Complete!!.[{0}/{1}]", ProgressBar.Value, SendCount);
            }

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
            this.BtnCancel = new System.Windows.Forms.Button();
            this.Infomation = new System.Windows.Forms.Label();
            this.Description = new System.Windows.Forms.Label();
            this.Preparation = new System.Windows.Forms.Label();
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
            // Infomation
            // 
            this.Infomation.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Infomation.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.Infomation.Location = new System.Drawing.Point(11, 9);
            this.Infomation.Name = "Infomation";
            this.Infomation.Size = new System.Drawing.Size(275, 21);
            this.Infomation.TabIndex = 8;
            this.Infomation.Text = "スケジュールを選択した機器に出力します";
            // 
            // Description
            // 
            this.Description.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Description.ForeColor = System.Drawing.SystemColors.ActiveBorder;
            this.Description.Location = new System.Drawing.Point(26, 61);
            this.Description.Name = "Description";
            this.Description.Size = new System.Drawing.Size(199, 21);
            this.Description.TabIndex = 7;
            this.Description.Text = "- 機器に出力しています";
            // 
            // Preparation
            // 
            this.Preparation.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Preparation.Location = new System.Drawing.Point(26, 40);
            this.Preparation.Name = "Preparation";
            this.Preparation.Size = new System.Drawing.Size(199, 21);
            this.Preparation.TabIndex = 6;
            this.Preparation.Text = "- 送信データを作成しています";
            // 
            // ProgressBarDialogLan
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(373, 171);
            this.ControlBox = false;
            this.Controls.Add(this.Infomation);
            this.Controls.Add(this.Description);
            this.Controls.Add(this.Preparation);
            this.Controls.Add(this.BtnCancel);
            this.Controls.Add(this.ProgressBar);
            this.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressBarDialogLan";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "進行状況";
            this.Load += new System.EventHandler(this.ProgressBarDialogLan_Load);
            this.ResumeLayout(false);

        }

        #endregion      
    }
}
