/*
 * Builds the add-in's dialogs directly, outside the IDE, and checks their layout and the progress
 * window's cancellation. The constructor gives every test a logger, translated captions and the
 * dialog font that Main would set, writing Main's private m_Font field by reflection. Find looks
 * up controls by name anywhere below a form.
 */
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GalneNia.Tests
{
    /// <summary>The add-in's dialogs laid out with its own captions and font (WinForms: run under xvfb-run -a).</summary>
    public class DialogTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this setup runs before every one.
        /// </summary>
        public DialogTests()
        {
            TestSupport.EnsureLogger();
            Main main = new Main();
            main.SetupTranslation();
            // The dialog font Main.OnConnection gives the dialogs.
            typeof(Main).GetField("m_Font", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, SystemFonts.DialogFont);
        }

        static Control Find(Control parent, string name)
        {
            // Searches all nested controls and takes the first match; a missing name throws on the
            // index.
            return parent.Controls.Find(name, true)[0];
        }

        [Fact]
        public void SettingsShowMaximumAgentsAtItsDesignedWidth()
        {
            using (SettingsDialog dialog = new SettingsDialog())
            {
                dialog.Show();
                // 131 pixels is the spin box's designed width, checked after the form lays out
                // with the dialog font.
                Assert.True(Find(dialog, "NumericSpin").Width >= 131);
            }
        }

        [Fact]
        public void HelpCaptionsEndBeforeTheirLinks()
        {
            using (HelpDialog dialog = new HelpDialog())
            {
                dialog.Show();
                // Each caption's right edge must not pass its link's left edge, so the two never
                // overlap.
                Assert.True(Find(dialog, "lblAsk").Right <= Find(dialog, "lblAskOnline").Left);
                Assert.True(Find(dialog, "lblDocs").Right <= Find(dialog, "lblDocsOnline").Left);
            }
        }

        [Fact]
        public void ClosingTheProgressWindowCancelsTheRootScan()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            // The work loops until cancellation is requested, so only a cancel from the Progress
            // window can end it.
            worker.DoWork += (sender, e) =>
            {
                while (!worker.CancellationPending)
                {
                    System.Threading.Thread.Sleep(10);
                }
            };
            Progress progress = new Progress("Roots", "", "", worker, 10);
            progress.Show();
            worker.RunWorkerAsync();
            // The title-bar close box closes the form with no button pressed.
            progress.Close();

            // Closing without a button must still mark the window cancelled and ask the worker to
            // stop.
            Assert.True(progress.mCancelled);
            Assert.True(worker.CancellationPending);
        }
    }
}
