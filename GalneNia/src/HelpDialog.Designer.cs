namespace GalneNia {
    partial class HelpDialog {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.okButton = new System.Windows.Forms.Button();
            this.grpResources = new System.Windows.Forms.GroupBox();
            this.lblDocs = new System.Windows.Forms.Label();
            this.lblDocsOnline = new System.Windows.Forms.LinkLabel();
            this.lblAsk = new System.Windows.Forms.Label();
            this.lblAskOnline = new System.Windows.Forms.LinkLabel();
            this.tableLayoutPanel1.SuspendLayout();
            this.grpResources.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.okButton, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.grpResources, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(344, 142);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.okButton.Location = new System.Drawing.Point(266, 116);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 25;
            this.okButton.Text = "&OK";
            // 
            // grpResources
            // 
            this.grpResources.Controls.Add(this.lblDocs);
            this.grpResources.Controls.Add(this.lblDocsOnline);
            this.grpResources.Controls.Add(this.lblAsk);
            this.grpResources.Controls.Add(this.lblAskOnline);
            this.grpResources.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpResources.Location = new System.Drawing.Point(3, 3);
            this.grpResources.Name = "grpResources";
            this.grpResources.Size = new System.Drawing.Size(338, 94);
            this.grpResources.TabIndex = 26;
            this.grpResources.TabStop = false;
            this.grpResources.Text = "Resources";
            // 
            // lblDocs
            // 
            this.lblDocs.AutoSize = true;
            this.lblDocs.Location = new System.Drawing.Point(22, 63);
            this.lblDocs.Name = "lblDocs";
            this.lblDocs.Size = new System.Drawing.Size(115, 13);
            this.lblDocs.TabIndex = 3;
            this.lblDocs.Text = "Online Documentation:";
            this.lblDocs.Click += new System.EventHandler(this.lblDocs_Click);
            // 
            // lblDocsOnline
            // 
            this.lblDocsOnline.AutoSize = true;
            this.lblDocsOnline.Location = new System.Drawing.Point(167, 63);
            this.lblDocsOnline.Name = "lblDocsOnline";
            this.lblDocsOnline.Size = new System.Drawing.Size(119, 13);
            this.lblDocsOnline.TabIndex = 2;
            this.lblDocsOnline.TabStop = true;
            this.lblDocsOnline.Text = "docs.vendor.example";
            this.lblDocsOnline.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblDocsOnline_LinkClicked);
            // 
            // lblAsk
            // 
            this.lblAsk.AutoSize = true;
            this.lblAsk.Location = new System.Drawing.Point(22, 36);
            this.lblAsk.Name = "lblAsk";
            this.lblAsk.Size = new System.Drawing.Size(93, 13);
            this.lblAsk.TabIndex = 1;
            this.lblAsk.Text = "Community Forum:";
            this.lblAsk.Click += new System.EventHandler(this.lblAsk_Click);
            // 
            // lblAskOnline
            // 
            this.lblAskOnline.AutoSize = true;
            this.lblAskOnline.Location = new System.Drawing.Point(169, 36);
            this.lblAskOnline.Name = "lblAskOnline";
            this.lblAskOnline.Size = new System.Drawing.Size(113, 13);
            this.lblAskOnline.TabIndex = 0;
            this.lblAskOnline.TabStop = true;
            this.lblAskOnline.Text = "ask.vendor.example";
            this.lblAskOnline.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblAskOnline_LinkClicked);
            // 
            // HelpDialog
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.okButton;
            this.ClientSize = new System.Drawing.Size(344, 142);
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(350, 170);
            this.Name = "HelpDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Help";
            this.Load += new System.EventHandler(this.HelpDialog_Load);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.grpResources.ResumeLayout(false);
            this.grpResources.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.GroupBox grpResources;
        private System.Windows.Forms.LinkLabel lblAskOnline;
        private System.Windows.Forms.Label lblAsk;
        private System.Windows.Forms.Label lblDocs;
        private System.Windows.Forms.LinkLabel lblDocsOnline;
    }
}
