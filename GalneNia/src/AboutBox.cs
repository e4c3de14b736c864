/*
 * Builds an about dialog entirely in code as a one-column table that gains one row per control.
 * AddRow appends a row style, places the control at the current RowCount and then increments it,
 * so controls stack in the order they are added. Text comes from the add-in's string table and the
 * executing assembly's version. The two tool-version lines appear only when the command object
 * exists. The details box is the one stretching row and absorbs spare height, while every other
 * row sizes to its content.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace GalneNia
{
    /// <summary>
    /// Names the add-in, its version and the versions of the build tools it found.
    /// </summary>
    public class AboutBox : Form
    {
        private TableLayoutPanel m_Layout = new TableLayoutPanel();
        /// <summary>
        /// Owned by this dialog and released in Dispose.
        /// </summary>
        private Font m_BoldFont;

        public AboutBox()
        {
            Logger.GetInstance().LogInfo1("AboutBox.AboutBox - ENTER");
            Main main = Main.m_MainInstance;
            if (main.GetFont() != null)
            {
                this.Font = main.GetFont();
            }
            // Derived only after the font may have been replaced, so the bold text matches the
            // add-in's font rather than the form default.
            m_BoldFont = new Font(this.Font, FontStyle.Bold);
            // Removes ampersands, which act as mnemonic markers in menu text, e.g. "&About"
            // becomes "About" in the title bar.
            this.Text = main.GetString("AboutCaption").Replace("&", "");
            this.ClientSize = new Size(460, 360);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;

            m_Layout.Dock = DockStyle.Fill;
            m_Layout.ColumnCount = 1;

            PictureBox logo = new PictureBox();
            logo.Image = Bitmaps.ObteTec_Logo;
            logo.SizeMode = PictureBoxSizeMode.AutoSize;
            AddRow(logo, SizeType.AutoSize);

            // AddLabel returns the label so the caller can restyle it after it has been placed.
            AddLabel(main.GetString("FriendlyName")).Font = m_BoldFont;
            AddLabel("Version " + Assembly.GetExecutingAssembly().GetName().Version);
            AddLabel(main.GetString("Description"));
            AddLabel(main.GetString("Copyright"));
            if (main.GetCommands() != null)
            {
                AddLabel("emake " + main.GetCommands().GetEmakeVersion());
                AddLabel("einsight " + main.GetCommands().GetInsightVersion());
            }

            TextBox details = new TextBox();
            details.Multiline = true;
            details.ReadOnly = true;
            details.TabStop = false;
            details.ScrollBars = ScrollBars.Vertical;
            details.Dock = DockStyle.Fill;
            details.Text = main.GetString("AboutBoxDetails");
            // This is the only Percent row, so it takes all height left over after the AutoSize
            // rows.
            AddRow(details, SizeType.Percent);

            Button ok = new Button();
            ok.Text = "&OK";
            ok.DialogResult = DialogResult.OK;
            ok.Anchor = AnchorStyles.Right;
            AddRow(ok, SizeType.AutoSize);
            // OK is both accept and cancel button, so Enter and Escape each close the dialog with
            // DialogResult.OK.
            this.AcceptButton = ok;
            this.CancelButton = ok;

            this.Controls.Add(m_Layout);
            Logger.GetInstance().LogInfo1("AboutBox.AboutBox - EXIT");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_BoldFont.Dispose();
            }
            base.Dispose(disposing);
        }

        private void AddRow(Control control, SizeType size)
        {
            // The 100F only has an effect on Percent rows; AutoSize rows ignore it.
            m_Layout.RowStyles.Add(new RowStyle(size, 100F));
            m_Layout.Controls.Add(control, 0, m_Layout.RowCount);
            m_Layout.RowCount++;
        }

        private Label AddLabel(string text)
        {
            Label label = new Label();
            label.AutoSize = true;
            // A height of 0 leaves the height unlimited, while the 440 px width cap makes long
            // text wrap inside the 460 px client area.
            label.MaximumSize = new Size(440, 0);
            label.Text = text;
            AddRow(label, SizeType.AutoSize);
            return label;
        }
    }
}
