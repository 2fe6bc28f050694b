using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static VBIRecorder.Tests.TestData;

namespace VBIRecorder.Tests
{
    /// <summary>
    /// Drives the window through its controls, as a user would, under Xvfb.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        private readonly MainForm form;

        public MainFormTests()
        {
            Environment.SetEnvironmentVariable("VBI_INPUT", WriteSamples(5));
            form = new MainForm();
            form.Show();
            // Ready. in the log marks the live graph as running, and every test starts from that
            // state.
            Assert.True(WaitFor(() => Log.Text.Contains("Ready.")));
        }

        public void Dispose()
        {
            form.Close();
            form.Dispose();
        }

        /// <summary>
        /// Only the form's direct children are searched, and they are told apart by kind and
        /// caption. The path box is the one single-line text box, the log is the multi-line one,
        /// and the start/stop button is any button not captioned Browse.... First throws when
        /// nothing matches.
        /// </summary>
        private T Find<T>(Func<T, bool> match) where T : Control => form.Controls.OfType<T>().First(match);
        private TextBox FileBox => Find<TextBox>(t => !t.Multiline);
        private TextBox Log => Find<TextBox>(t => t.Multiline);
        private Button StartStop => Find<Button>(b => b.Text != "Browse...");
        private PictureBox Preview => Find<PictureBox>(p => true);

        [Fact]
        public void RecordsThenPlaysTheFileBackAndReturnsToRecording()
        {
            string file = NewPath();
            FileBox.Text = file;
            StartStop.PerformClick();
            Assert.Equal("Stop Recording", StartStop.Text);
            // The mode can't change while recording: the switch would stop the graph under it.
            Assert.False(Find<RadioButton>(r => r.Text == "Playback").Enabled);
            Assert.True(WaitFor(() => File.Exists(file) && new FileInfo(file).Length >= 5 * SampleSize));
            StartStop.PerformClick();
            // Stopping does not finish at once, so the caption is polled.
            Assert.True(WaitFor(() => StartStop.Text == "Start Recording"));
            // The live preview draws each of a sample's 18 lines as an 8-pixel band.
            Assert.Equal(18 * 8, Preview.Image.Height);

            Find<RadioButton>(r => r.Text == "Playback").PerformClick();
            StartStop.PerformClick();
            Assert.Equal("Stop Playback", StartStop.Text);
            Assert.True(WaitFor(() => Log.Text.Contains("Playback complete.") && StartStop.Text == "Start Playback"));

            Find<RadioButton>(r => r.Text == "Record").PerformClick();
            Assert.True(WaitFor(() => Log.Text.Contains("Ready.")));
            Assert.Equal("Start Recording", StartStop.Text);
        }

        [Fact]
        public void QuickSwitchBackToPlaybackStartsNoLiveGraph()
        {
            Find<RadioButton>(r => r.Text == "Playback").PerformClick();
            Find<RadioButton>(r => r.Text == "Record").PerformClick();
            Find<RadioButton>(r => r.Text == "Playback").PerformClick();

            // The assertion holds only if Ready. stays absent for the whole second, so the final
            // switch to Playback must keep the briefly chosen Record mode from bringing up its
            // live graph.
            Assert.False(WaitFor(() => Log.Text.Contains("Ready."), 1000));
        }

        [Fact]
        public void ShowLiveVbiHidesThePreviewAndShrinksTheWindow()
        {
            var showLive = Find<CheckBox>(c => c.Text == "Show live VBI");

            showLive.Checked = false;
            Assert.False(Preview.Visible);
            Assert.Equal(424, form.ClientSize.Height);

            showLive.Checked = true;
            Assert.True(Preview.Visible);
            Assert.Equal(615, form.ClientSize.Height);
        }

        [Fact]
        public void ThemeItemsRecolourTheFormAndMoveTheCheckMark()
        {
            // The first menu item's first drop-down is the theme submenu, and exactly one of its
            // three items is checked. Item 2 gives dark grey (30, 30, 30) and item 1 the system
            // Control colour.
            var view = (ToolStripMenuItem)form.MainMenuStrip.Items[0];
            var items = ((ToolStripMenuItem)view.DropDownItems[0]).DropDownItems.OfType<ToolStripMenuItem>().ToArray();
            bool[] Checks() => items.Select(i => i.Checked).ToArray();

            items[2].PerformClick();
            Assert.Equal(Color.FromArgb(30, 30, 30), form.BackColor);
            Assert.Equal(new[] { false, false, true }, Checks());

            items[1].PerformClick();
            Assert.Equal(SystemColors.Control, form.BackColor);
            Assert.Equal(new[] { false, true, false }, Checks());

            items[0].PerformClick();
            Assert.Equal(new[] { true, false, false }, Checks());
        }
    }
}
