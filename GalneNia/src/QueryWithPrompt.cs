/*
 * Shows a modal dialog with a question, an optional list of entries, Yes/No/Cancel buttons and a
 * "do not show again" checkbox. The constructor builds the controls, fills them from its
 * arguments, and attaches the tooltip to the checkbox. The tooltip belongs to components, which
 * Dispose releases with the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GalneNia
{
    /// <summary>
    /// Modal yes/no/cancel dialog. Each button's DialogResult closes the form with that value. The
    /// caller reads the answer from ShowDialog and the checkbox state from GetDontShowAgain.
    /// </summary>
    public class QueryWithPrompt : Form
    {
        private IContainer components;
        private Button btnCancel;

        private SplitContainer splitContainer1;
        private CheckBox chkDontShowAgain;
        private Label lblQuery;
        private Button btnNo;
        private Button btnYes;
        private Label lblProjects;
        private ListBox lstRoots;

        public QueryWithPrompt(string title, string query, string listbox, string tooltip)
        {
            InitializeComponent();
            this.Text = title;
            lblQuery.Text = query;
            // The list is a ';'-separated string with empty entries dropped, so "a;;b;" shows two
            // rows. An empty string hides the list box.
            if (listbox.Length > 0)
            {
                string[] items = listbox.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                lstRoots.Items.AddRange(items);
            }
            else
            {
                lstRoots.Visible = false;
            }
            // InitializeComponent does not assign components, so the container is created here
            // before the ToolTip registers with it.
            components = new Container();
            ToolTip tt = new ToolTip(components);
            tt.SetToolTip(chkDontShowAgain, tooltip);
        }

        public bool GetDontShowAgain()
        {
            return this.chkDontShowAgain.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            // components is null only if the constructor threw before creating it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Panel2 holds the buttons and keeps its height, so resizing the form changes only the
        /// question area, where the list is anchored on all sides and stretches.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnCancel = new System.Windows.Forms.Button();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.lstRoots = new System.Windows.Forms.ListBox();
            this.lblQuery = new System.Windows.Forms.Label();
            this.btnNo = new System.Windows.Forms.Button();
            this.chkDontShowAgain = new System.Windows.Forms.CheckBox();
            this.btnYes = new System.Windows.Forms.Button();
            this.lblProjects = new System.Windows.Forms.Label();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(323, 13);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 27);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.lstRoots);
            this.splitContainer1.Panel1.Controls.Add(this.lblQuery);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.btnNo);
            this.splitContainer1.Panel2.Controls.Add(this.chkDontShowAgain);
            this.splitContainer1.Panel2.Controls.Add(this.btnCancel);
            this.splitContainer1.Panel2.Controls.Add(this.btnYes);
            this.splitContainer1.Size = new System.Drawing.Size(414, 181);
            this.splitContainer1.SplitterDistance = 130;
            this.splitContainer1.TabIndex = 14;
            this.splitContainer1.TabStop = false;
            // 
            // lstRoots
            // 
            this.lstRoots.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstRoots.FormattingEnabled = true;
            this.lstRoots.Location = new System.Drawing.Point(11, 47);
            this.lstRoots.Name = "lstRoots";
            this.lstRoots.Size = new System.Drawing.Size(391, 69);
            this.lstRoots.TabIndex = 1;
            // 
            // lblQuery
            // 
            this.lblQuery.AutoSize = true;
            this.lblQuery.Location = new System.Drawing.Point(7, 20);
            this.lblQuery.Name = "lblQuery";
            this.lblQuery.Size = new System.Drawing.Size(104, 13);
            this.lblQuery.TabIndex = 0;
            this.lblQuery.Text = "This is the question?";
            // 
            // btnNo
            // 
            this.btnNo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnNo.DialogResult = System.Windows.Forms.DialogResult.No;
            this.btnNo.Location = new System.Drawing.Point(235, 13);
            this.btnNo.Name = "btnNo";
            this.btnNo.Size = new System.Drawing.Size(80, 27);
            this.btnNo.TabIndex = 2;
            this.btnNo.Text = "&No";
            this.btnNo.UseVisualStyleBackColor = true;
            // 
            // chkDontShowAgain
            // 
            this.chkDontShowAgain.AutoSize = true;
            this.chkDontShowAgain.Location = new System.Drawing.Point(10, 21);
            this.chkDontShowAgain.Name = "chkDontShowAgain";
            this.chkDontShowAgain.Size = new System.Drawing.Size(134, 17);
            this.chkDontShowAgain.TabIndex = 1;
            this.chkDontShowAgain.Text = "&Do not show this again";
            this.chkDontShowAgain.UseVisualStyleBackColor = true;
            // 
            // btnYes
            // 
            this.btnYes.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnYes.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.btnYes.Location = new System.Drawing.Point(147, 13);
            this.btnYes.Name = "btnYes";
            this.btnYes.Size = new System.Drawing.Size(80, 27);
            this.btnYes.TabIndex = 0;
            this.btnYes.Text = "&Yes";
            this.btnYes.UseVisualStyleBackColor = true;
            // 
            // lblProjects
            // 
            this.lblProjects.AutoSize = true;
            this.lblProjects.Location = new System.Drawing.Point(18, 207);
            this.lblProjects.Name = "lblProjects";
            this.lblProjects.Size = new System.Drawing.Size(48, 13);
            this.lblProjects.TabIndex = 13;
            this.lblProjects.Text = "Projects:";
            // 
            // QueryWithPrompt
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(414, 181);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.lblProjects);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(430, 220);
            this.Name = "QueryWithPrompt";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "QueryWithPrompt";
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
