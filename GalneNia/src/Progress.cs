/*
 * Shows a progress bar for a BackgroundWorker, with Skip and Cancel buttons and a "do not show
 * again" checkbox. The caller advances the bar with Tick and, once the form closes, reads
 * mSkipped, mCancelled and GetDontShowAgain. Every exit path calls CancelAsync on the shared
 * worker.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GalneNia
{
    /// <summary>
    /// Progress dialog driven by a BackgroundWorker. Skip and Cancel both request cancellation and
    /// close the form; mSkipped and mCancelled tell the two apart. The worker must support
    /// cancellation, or CancelAsync throws.
    /// </summary>
    public class Progress : Form
    {
        public bool mCancelled;
        public bool mSkipped;
        private BackgroundWorker mWorker;

        public Progress(string title, string dont_show_message, string dont_show_desc, BackgroundWorker worker, int size)
        {
            mWorker = worker;
            InitializeComponent();
            Text = title;
            // size is the number of Tick calls that fills the bar. Each Tick adds 1, and steps
            // past Maximum stay at Maximum.
            progressBar1.Maximum = size;
            progressBar1.Value = 0;
            progressBar1.Step = 1;
            chkDontShowAgain.Text = dont_show_message;
            // Created after InitializeComponent so the tooltip belongs to this container and is
            // disposed with the form in Dispose.
            components = new Container();
            ToolTip tip = new ToolTip(components);
            tip.SetToolTip(chkDontShowAgain, dont_show_desc);
        }

        public bool GetDontShowAgain()
        {
            return chkDontShowAgain.Checked;
        }

        public void Tick()
        {
            progressBar1.PerformStep();
            Logger.GetInstance().LogInfo1("Tick progress =" + progressBar1.Value);
        }

        private void btnSkip_Click(object sender, EventArgs e)
        {
            // The flag is set before Close, because Close raises FormClosed with UserClosing and
            // the handler checks this flag to avoid cancelling a second time.
            mSkipped = true;
            mWorker.CancelAsync();
            Close();
        }

        public void Kill()
        {
            // Kill is public, so code can cancel the worker the same way the Cancel button does.
            // Setting the flag first keeps FormClosed from repeating the cancellation.
            mCancelled = true;
            mWorker.CancelAsync();
            Close();
        }

        /// <summary>
        /// Escape also reaches here, because btnCancel is the form's CancelButton.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            Kill();
        }

        private void Progress_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Close called from code also reports UserClosing, so this branch runs after Skip and
            // Cancel too. The flag check below is what tells the cases apart.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Logger.GetInstance().LogError("Progress_FormClosed - Closed");
                // The title-bar close box cancels a running worker as the Cancel button does.
                if (!mSkipped && !mCancelled && mWorker.IsBusy)
                {
                    mCancelled = true;
                    mWorker.CancelAsync();
                }
                return;
            }
            Logger.GetInstance().LogError("Progress_FormClosed - OTHER");
        }

        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnCancel = new Button();
            this.progressBar1 = new ProgressBar();
            this.btnSkip = new Button();
            this.chkDontShowAgain = new CheckBox();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(339, 37);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(12, 12);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(402, 19);
            this.progressBar1.TabIndex = 1;
            // 
            // btnSkip
            // 
            this.btnSkip.DialogResult = DialogResult.OK;
            this.btnSkip.Location = new Point(246, 37);
            this.btnSkip.Name = "btnSkip";
            this.btnSkip.Size = new Size(75, 23);
            this.btnSkip.TabIndex = 2;
            this.btnSkip.Text = "&Skip";
            this.btnSkip.UseVisualStyleBackColor = true;
            this.btnSkip.Click += new EventHandler(this.btnSkip_Click);
            // 
            // chkDontShowAgain
            // 
            this.chkDontShowAgain.AutoSize = true;
            this.chkDontShowAgain.Location = new Point(12, 43);
            this.chkDontShowAgain.Name = "chkDontShowAgain";
            this.chkDontShowAgain.Size = new Size(134, 17);
            this.chkDontShowAgain.TabIndex = 3;
            this.chkDontShowAgain.Text = "&Do not show this again";
            this.chkDontShowAgain.UseVisualStyleBackColor = true;
            // 
            // Progress
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(426, 71);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.chkDontShowAgain);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSkip);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "Progress";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.Text = "Progress";
            this.TopMost = true;
            this.FormClosed += new FormClosedEventHandler(this.Progress_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Button btnCancel;
        private ProgressBar progressBar1;
        private Button btnSkip;
        private CheckBox chkDontShowAgain;
    }
}
