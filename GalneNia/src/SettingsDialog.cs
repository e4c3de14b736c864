/*
 * Builds the settings form once in code and moves values between it and a SolutionSettings copy by
 * reflection. AddSetting records each bound control in m_Controls under a property name;
 * LoadControls reads those properties into the controls, and StoreControls writes them back. Any
 * edit runs OnValueChanged, which stores every control and rebuilds the read-only command-line
 * preview, and m_Loading silences that path while the code itself fills controls. The root folder
 * list and the five annotation check boxes sit outside the dictionary and are copied by hand in
 * the same two methods. OK stores once more, hands the copy to the main instance and updates F5
 * handling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace GalneNia
{
    /// <summary>
    /// Edits a copy of the open solution's settings: OK stores the copy, Cancel drops it. The same
    /// instance is shown again and again, so the copy is taken each time the dialog becomes
    /// visible.
    /// </summary>
    public class SettingsDialog : Form
    {
        /// <summary>
        /// Owns the tooltip, so disposing the container also frees it.
        /// </summary>
        private IContainer components = new Container();
        private ToolTip m_ToolTip;
        private TableLayoutPanel m_Table = new TableLayoutPanel();
        private TextBox m_CommandLine = new TextBox();
        private ListBox m_RootList = new ListBox();
        /// <summary>
        /// Indexed in step with s_AnnoTypes: 0 Basic, 1 File, 2 Lookup, 3 Environment, 4 Registry.
        /// </summary>
        private CheckBox[] m_AnnoChecks = new CheckBox[5];
        /// <summary>
        /// Keys must be exact SolutionSettings property names, because LoadControls and
        /// StoreControls look them up with GetProperty. If a name does not match, GetProperty
        /// returns null and the next call on it throws.
        /// </summary>
        private Dictionary<string, Control> m_Controls = new Dictionary<string, Control>();
        private Font m_BoldFont;
        private SolutionSettings m_Settings;
        /// <summary>
        /// True while the code itself sets control values, so the change events this raises do not
        /// write a half-loaded form back into m_Settings.
        /// </summary>
        private bool m_Loading;

        /// <summary>
        /// This order also fixes the flags array in LoadControls and the AnnotationDetail
        /// constructor arguments in StoreControls, so all three must change together.
        /// </summary>
        private static readonly string[] s_AnnoTypes = { "Basic", "File", "Lookup", "Environment", "Registry" };

        public SettingsDialog()
        {
            Logger.GetInstance().LogInfo1("SettingsDialog.SettingsDialog - ENTER");
            m_ToolTip = new ToolTip(components);
            if (Main.m_MainInstance.GetFont() != null)
            {
                this.Font = Main.m_MainInstance.GetFont();
            }
            this.Text = Translate("MessageSolutionSettings", "Settings");
            this.ClientSize = new Size(640, 560);
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;

            // Created after the font may have been replaced, so headings match the add-in's font.
            m_BoldFont = new Font(this.Font, FontStyle.Bold);
            m_Table.ColumnCount = 2;
            m_Table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            m_Table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The table grows to fit its rows and is docked at the top of a scrolling panel, so a
            // tall table scrolls instead of squeezing its rows.
            m_Table.AutoSize = true;
            m_Table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            m_Table.Dock = DockStyle.Top;

            AddHeading("MessageCluster", "Cluster");
            AddSetting("ClusterManager", new TextBox(), null);
            AddSetting("Resource", new TextBox(), null);
            AddSetting("BuildClass", new TextBox(), null);
            AddSetting("BuildLabel", new TextBox(), null);
            // The spin control goes through the Text branch of LoadControls and StoreControls, so
            // MaxAgents travels as a string.
            NumericSpin maxAgents = new NumericSpin();
            maxAgents.Minimum = 0;
            maxAgents.Maximum = 1024;
            // Pins the current size as a minimum so the auto-sizing layout cannot shrink the
            // control.
            maxAgents.MinimumSize = maxAgents.Size;
            AddSetting("MaxAgents", maxAgents, null);

            AddHeading("MessageBasic", "Basic");
            m_RootList.Size = new Size(300, 80);
            // The root list is not registered with AddSetting. Its contents are joined into the
            // Root property by hand, and its buttons call OnValueChanged themselves.
            AddRow("Root", Flow(FlowDirection.LeftToRight, m_RootList, Flow(FlowDirection.TopDown,
                MakeButton("Add", "Add", OnAddRoot), MakeButton(null, "Delete", OnDeleteRoot))));
            AddSetting("AddEmakeRootsAutomatically", new CheckBox(), null);
            AddSetting("PromptToAddEmakeRoots", new CheckBox(), null);
            AddSetting("VirtualizeToolchain", new CheckBox(), null);
            AddSetting("RegistryRoot", new TextBox(), null);
            AddSetting("EnableJobcache", new CheckBox(), null);
            // The combo's selected index is stored as an int, so the item order here must match
            // the numbers the F5Behavior property uses: 0 Prompt, 1 Default, and so on.
            AddSetting("F5Behavior", MakeCombo(Translate("F5_Item0", "Prompt"), Translate("F5_Item1", "Default"),
                Translate("F5_Item2", "Debug project"), Translate("F5_Item3", "Start debugging")), null);
            AddSetting("Optimization", MakeCombo(Translate("DisplayNameOptimizationNone", "None"),
                Translate("DisplayNameOptimizationForceZ7", "Force /Z7"),
                Translate("DisplayNameOptimizationSplitPDBs", "Split PDBs")), null);

            AddHeading("MessageAnnotation", "Annotation");
            TextBox annotationFile = new TextBox();
            annotationFile.Width = 300;
            // The text box is the bound control, while the table row shows it in a flow panel
            // alongside the browse button.
            AddSetting("AnnotationFile", annotationFile,
                Flow(FlowDirection.LeftToRight, annotationFile, MakeButton(null, "...", OnBrowseAnnotationFile)));
            AddSetting("AnnotationUpload", new CheckBox(), null);
            FlowLayoutPanel annoPanel = Flow(FlowDirection.TopDown);
            for (int i = 0; i < s_AnnoTypes.Length; i++)
            {
                m_AnnoChecks[i] = new CheckBox();
                m_AnnoChecks[i].AutoSize = true;
                m_AnnoChecks[i].Text = Translate("DisplayNameAnnotationType" + s_AnnoTypes[i], s_AnnoTypes[i]);
                SetTip(m_AnnoChecks[i], "AnnotationType" + s_AnnoTypes[i]);
                // Wired here because these check boxes bypass AddSetting.
                m_AnnoChecks[i].CheckedChanged += new EventHandler(OnValueChanged);
                annoPanel.Controls.Add(m_AnnoChecks[i]);
            }
            annoPanel.Controls.Add(Flow(FlowDirection.LeftToRight,
                MakeButton("SelectAllAnno", "Select all", delegate { SetAnnotationDetail(true); }),
                MakeButton("SelectNoneAnno", "Select none", delegate { SetAnnotationDetail(false); })));
            AddRow("AnnotationDetail", annoPanel);

            AddHeading("MessageAcceleratorInsight", "Insight");
            AddSetting("MonitorBuild", new CheckBox(), null);
            AddSetting("Monitor", new TextBox(), null);
            AddSetting("MonitorPort", new TextBox(), null);
            AddSetting("IntegrateIDE", new CheckBox(), null);

            AddHeading("MessageAdvanced", "Advanced");
            AddSetting("ElectrifyRemote", new TextBox(), null);
            AddSetting("MaxSourceFiles", new TextBox(), null);
            AddSetting("ExcludeEnv", new TextBox(), null);
            AddSetting("EnvironmentalVariables", MakeMultiline(), null);
            AddSetting("EMakeOptions", MakeMultiline(), null);

            // Only this scrolling area takes spare height; the preview and the buttons keep their
            // own sizes.
            Panel scroll = new Panel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            scroll.Controls.Add(m_Table);

            Label commandLabel = new Label();
            commandLabel.AutoSize = true;
            commandLabel.Text = Translate("DisplayNameCommandLine", "Command line");
            SetTip(commandLabel, "CommandLine");
            m_CommandLine.Multiline = true;
            m_CommandLine.ReadOnly = true;
            m_CommandLine.ScrollBars = ScrollBars.Vertical;
            m_CommandLine.Dock = DockStyle.Fill;

            Button ok = MakeButton("OK", "OK", OnOK);
            // No click handler: DialogResult.Cancel closes the form, and since edits live only in
            // the cloned copy, nothing reaches the stored settings.
            Button cancel = MakeButton("Cancel", "Cancel", null);
            cancel.DialogResult = DialogResult.Cancel;
            this.AcceptButton = ok;
            this.CancelButton = cancel;
            // RightToLeft places Cancel at the far right with OK to its left.
            FlowLayoutPanel buttons = Flow(FlowDirection.RightToLeft, cancel, ok);
            buttons.Anchor = AnchorStyles.Right;

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The command-line preview keeps a fixed 70 px height and scrolls inside that space.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(scroll, 0, 0);
            layout.Controls.Add(commandLabel, 0, 1);
            layout.Controls.Add(m_CommandLine, 0, 2);
            layout.Controls.Add(buttons, 0, 3);
            this.Controls.Add(layout);
            Logger.GetInstance().LogInfo1("SettingsDialog.SettingsDialog - EXIT");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                // The bold font is not in the container, so it is released separately.
                m_BoldFont.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Takes a fresh copy of the current settings each time the dialog is shown.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            // Only runs when the dialog becomes visible. Hiding it reloads nothing, so a later
            // show always starts from the settings current at that moment.
            if (this.Visible)
            {
                Logger.GetInstance().LogInfo1("SettingsDialog.OnVisibleChanged - ENTER");
                SolutionSettings current = Main.m_MainInstance.GetSolutionSettings();
                // Edits go to a clone, so the live settings only change on OK. When there are no
                // settings yet, defaults are edited instead.
                m_Settings = (current != null) ? (SolutionSettings)current.Clone() : new SolutionSettings();
                LoadControls();
                RefreshCommandLine();
                Logger.GetInstance().LogInfo1("SettingsDialog.OnVisibleChanged - EXIT");
            }
            base.OnVisibleChanged(e);
        }

        /// <summary>
        /// Falls back to the given text when there is no translation, e.g.
        /// Translate("MessageCluster", "Cluster") gives "Cluster".
        /// </summary>
        private static string Translate(string key, string fallback)
        {
            if (Main.m_MainInstance.HaveTranslation(key))
            {
                return Main.m_MainInstance.GetString(key);
            }
            return fallback;
        }

        /// <summary>
        /// A tooltip is set only when a "Description" key exists, e.g. "DescriptionMaxAgents";
        /// otherwise the control has none.
        /// </summary>
        private void SetTip(Control control, string setting)
        {
            if (Main.m_MainInstance.HaveTranslation("Description" + setting))
            {
                m_ToolTip.SetToolTip(control, Main.m_MainInstance.GetString("Description" + setting));
            }
        }

        private void AddHeading(string key, string fallback)
        {
            Label heading = new Label();
            heading.AutoSize = true;
            heading.Text = Translate(key, fallback);
            heading.Font = m_BoldFont;
            // The 10 px top margin sets each section apart from the rows above it.
            heading.Margin = new Padding(3, 10, 3, 3);
            m_Table.Controls.Add(heading, 0, m_Table.RowCount);
            m_Table.SetColumnSpan(heading, 2);
            m_Table.RowCount++;
        }

        /// <summary>
        /// A check box carries its own label across both columns; any other control gets a label
        /// in the first column.
        /// </summary>
        private void AddRow(string setting, Control control)
        {
            // Looks up the key "DisplayName" + setting and falls back to the raw name, e.g.
            // "MaxAgents".
            string text = Translate("DisplayName" + setting, setting);
            if (control is CheckBox)
            {
                control.Text = text;
                control.AutoSize = true;
                m_Table.Controls.Add(control, 0, m_Table.RowCount);
                m_Table.SetColumnSpan(control, 2);
            }
            else
            {
                Label label = new Label();
                label.AutoSize = true;
                label.Anchor = AnchorStyles.Left;
                label.Text = text;
                SetTip(label, setting);
                m_Table.Controls.Add(label, 0, m_Table.RowCount);
                // Only text and combo boxes stretch across the second column; panels and spin
                // controls keep their own width.
                if (control is TextBox || control is ComboBox)
                {
                    control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                }
                m_Table.Controls.Add(control, 1, m_Table.RowCount);
            }
            // The control gets the tooltip as well, so a check box, which has no separate label,
            // still shows it.
            SetTip(control, setting);
            m_Table.RowCount++;
        }

        /// <summary>
        /// Ties control to the SolutionSettings property of the same name; row is what goes in the
        /// table when it is not the control itself. Text is taken when a field is left, so the
        /// command line is not rebuilt on every key.
        /// </summary>
        private void AddSetting(string setting, Control control, Control row)
        {
            // The indexer overwrites a key that already exists, so registering a setting twice
            // leaves only the last control bound.
            m_Controls[setting] = control;
            if (control is CheckBox)
            {
                ((CheckBox)control).CheckedChanged += new EventHandler(OnValueChanged);
            }
            else if (control is ComboBox)
            {
                ((ComboBox)control).SelectedIndexChanged += new EventHandler(OnValueChanged);
            }
            else
            {
                // Covers text boxes and the spin control. Validated fires when focus leaves the
                // control, so typing alone does not rebuild the preview.
                control.Validated += new EventHandler(OnValueChanged);
            }
            AddRow(setting, (row != null) ? row : control);
        }

        private static FlowLayoutPanel Flow(FlowDirection direction, params Control[] controls)
        {
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.FlowDirection = direction;
            // No wrapping keeps a panel's controls on a single line or column.
            panel.WrapContents = false;
            panel.AutoSize = true;
            panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Zero margin lets nested panels line up with the table cell's edges.
            panel.Margin = new Padding(0);
            panel.Controls.AddRange(controls);
            return panel;
        }

        private Button MakeButton(string setting, string fallback, EventHandler click)
        {
            Button button = new Button();
            // When setting is null the text is used as given, with no translation and no tooltip,
            // e.g. "Delete" and "...".
            button.Text = (setting != null) ? Translate("DisplayName" + setting, fallback) : fallback;
            button.AutoSize = true;
            if (setting != null)
            {
                SetTip(button, setting);
            }
            if (click != null)
            {
                button.Click += click;
            }
            return button;
        }

        private static ComboBox MakeCombo(params string[] items)
        {
            ComboBox combo = new ComboBox();
            // DropDownList allows no typed text, so SelectedIndex is the combo's only value.
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Items.AddRange(items);
            return combo;
        }

        private static TextBox MakeMultiline()
        {
            TextBox text = new TextBox();
            text.Multiline = true;
            text.AcceptsReturn = true;
            text.ScrollBars = ScrollBars.Vertical;
            text.Height = 60;
            return text;
        }

        private void LoadControls()
        {
            Logger.GetInstance().LogInfo1("SettingsDialog.LoadControls - ENTER");
            m_Loading = true;
            foreach (KeyValuePair<string, Control> pair in m_Controls)
            {
                // The casts below need a bool property for a check box, an int for a combo and a
                // string for anything else; any other type throws InvalidCastException.
                object value = typeof(SolutionSettings).GetProperty(pair.Key).GetValue(m_Settings, null);
                if (pair.Value is CheckBox)
                {
                    ((CheckBox)pair.Value).Checked = (bool)value;
                }
                else if (pair.Value is ComboBox)
                {
                    ComboBox combo = (ComboBox)pair.Value;
                    int index = (int)value;
                    // An index out of range shows as no selection, e.g. 5 on a three-item combo
                    // gives -1, and StoreControls would then write -1 back.
                    combo.SelectedIndex = (index >= 0 && index < combo.Items.Count) ? index : -1;
                }
                else
                {
                    pair.Value.Text = (string)value;
                }
            }

            m_RootList.Items.Clear();
            // Empty entries are dropped, so "C:\a;;C:\b;" lists two folders, which StoreControls
            // rejoins as "C:\a;C:\b".
            m_RootList.Items.AddRange(m_Settings.Root.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));

            AnnotationDetail detail = m_Settings.AnnotationDetail;
            bool[] flags = { detail.Basic, detail.File, detail.Lookup, detail.Environment, detail.Registry };
            for (int i = 0; i < flags.Length; i++)
            {
                m_AnnoChecks[i].Checked = flags[i];
            }
            m_Loading = false;
            Logger.GetInstance().LogInfo1("SettingsDialog.LoadControls - EXIT");
        }

        /// <summary>
        /// Copies every control into the edited copy. The copy always gets a new AnnotationDetail,
        /// because Clone is shallow and the original's must stay as it is.
        /// </summary>
        private void StoreControls()
        {
            Logger.GetInstance().LogInfo1("SettingsDialog.StoreControls - ENTER");
            foreach (KeyValuePair<string, Control> pair in m_Controls)
            {
                object value;
                if (pair.Value is CheckBox)
                {
                    value = ((CheckBox)pair.Value).Checked;
                }
                else if (pair.Value is ComboBox)
                {
                    // -1 when nothing is selected.
                    value = ((ComboBox)pair.Value).SelectedIndex;
                }
                else
                {
                    value = pair.Value.Text;
                }
                typeof(SolutionSettings).GetProperty(pair.Key).SetValue(m_Settings, value, null);
            }

            string[] roots = new string[m_RootList.Items.Count];
            m_RootList.Items.CopyTo(roots, 0);
            // An empty list yields an empty Root string.
            m_Settings.Root = String.Join(";", roots);

            m_Settings.AnnotationDetail = new AnnotationDetail(m_AnnoChecks[0].Checked, m_AnnoChecks[1].Checked,
                m_AnnoChecks[2].Checked, m_AnnoChecks[3].Checked, m_AnnoChecks[4].Checked);
            Logger.GetInstance().LogInfo1("SettingsDialog.StoreControls - EXIT");
        }

        private void RefreshCommandLine()
        {
            Logger.GetInstance().LogInfo1("SettingsDialog.RefreshCommandLine - ENTER");
            try
            {
                // Any exception text goes into the preview box, so a bad value shows up there
                // instead of breaking the dialog.
                m_CommandLine.Text = m_Settings.GenerateCommandLine("build", true, IntPtr.Zero, false);
            }
            catch (Exception e)
            {
                m_CommandLine.Text = e.Message;
            }
            Logger.GetInstance().LogInfo1("SettingsDialog.RefreshCommandLine - EXIT");
        }

        private void OnValueChanged(object sender, EventArgs e)
        {
            // m_Settings is null until the first show, so change events raised during construction
            // are ignored.
            if (m_Loading || m_Settings == null)
            {
                return;
            }
            // Stores every control rather than only the sender, so any single change rewrites the
            // whole copy.
            StoreControls();
            RefreshCommandLine();
        }

        private void SetAnnotationDetail(bool value)
        {
            // Suppresses the five CheckedChanged events, which would otherwise each rebuild the
            // copy, and then stores and refreshes once.
            m_Loading = true;
            foreach (CheckBox check in m_AnnoChecks)
            {
                check.Checked = value;
            }
            m_Loading = false;
            OnValueChanged(this, EventArgs.Empty);
        }

        private void OnAddRoot(object sender, EventArgs e)
        {
            using (FolderBrowserDialog browser = new FolderBrowserDialog())
            {
                // A path already in the list with the same text is not added again, and cancelling
                // the browser changes nothing.
                if (browser.ShowDialog(this) == DialogResult.OK && !m_RootList.Items.Contains(browser.SelectedPath))
                {
                    m_RootList.Items.Add(browser.SelectedPath);
                    OnValueChanged(sender, e);
                }
            }
        }

        private void OnDeleteRoot(object sender, EventArgs e)
        {
            // Does nothing when no entry is selected.
            if (m_RootList.SelectedIndex >= 0)
            {
                m_RootList.Items.RemoveAt(m_RootList.SelectedIndex);
                OnValueChanged(sender, e);
            }
        }

        private void OnBrowseAnnotationFile(object sender, EventArgs e)
        {
            using (SaveFileDialog browser = new SaveFileDialog())
            {
                Control file = m_Controls["AnnotationFile"];
                browser.Filter = Main.m_MainInstance.GetString("MessageAnnotationFileFilter");
                // Choosing an existing file gives no overwrite warning; this method only copies
                // the chosen path into the text box.
                browser.OverwritePrompt = false;
                // The browser opens at the path currently typed in.
                browser.FileName = file.Text;
                if (browser.ShowDialog(this) == DialogResult.OK)
                {
                    file.Text = browser.FileName;
                    OnValueChanged(sender, e);
                }
            }
        }

        private void OnOK(object sender, EventArgs e)
        {
            Logger.GetInstance().LogInfo1("SettingsDialog.OnOK - ENTER");
            // Pressing Enter fires OK through AcceptButton without focus leaving the text box, so
            // that box's Validated may not have run. Storing here captures its text.
            StoreControls();
            Main.m_MainInstance.SetSolutionSettings(m_Settings);
            // A failure here is only logged: the settings are already handed over and the dialog
            // still closes.
            try
            {
                Main.m_MainInstance.SetF5Behavior();
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogError("SettingsDialog.OnOK: " + ex.Message);
            }
            // Setting DialogResult closes the form when it is shown modally.
            this.DialogResult = DialogResult.OK;
            Logger.GetInstance().LogInfo1("SettingsDialog.OnOK - EXIT");
        }
    }
}
