namespace GalneNia
{
    partial class NumericSpin
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.spinControl = new System.Windows.Forms.NumericUpDown();
            this.txtNumber = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.spinControl)).BeginInit();
            this.SuspendLayout();
            // 
            // spinControl
            // 
            this.spinControl.Location = new System.Drawing.Point(114, 0);
            this.spinControl.Maximum = new decimal(new int[] {
            128,
            0,
            0,
            0});
            this.spinControl.Name = "spinControl";
            this.spinControl.Size = new System.Drawing.Size(18, 20);
            this.spinControl.TabIndex = 0;
            this.spinControl.TabStop = false;
            this.spinControl.ValueChanged += new System.EventHandler(this.spinControl_ValueChanged);
            // 
            // txtNumber
            // 
            this.txtNumber.Location = new System.Drawing.Point(1, 0);
            this.txtNumber.Name = "txtNumber";
            this.txtNumber.Size = new System.Drawing.Size(116, 20);
            this.txtNumber.TabIndex = 1;
            this.txtNumber.TextChanged += new System.EventHandler(this.txtNumber_TextChanged);
            this.txtNumber.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtNumber_KeyDown);
            this.txtNumber.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtNumber_KeyPress);
            this.txtNumber.KeyUp += new System.Windows.Forms.KeyEventHandler(this.txtNumber_KeyUp);
            this.txtNumber.Validating += new System.ComponentModel.CancelEventHandler(this.txtNumber_Validating);
            // 
            // NumericSpin
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.txtNumber);
            this.Controls.Add(this.spinControl);
            this.Name = "NumericSpin";
            this.Size = new System.Drawing.Size(131, 21);
            this.Load += new System.EventHandler(this.NumericSpin_Load);
            ((System.ComponentModel.ISupportInitialize)(this.spinControl)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.NumericUpDown spinControl;
        private System.Windows.Forms.TextBox txtNumber;
    }
}
