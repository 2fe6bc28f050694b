/*
 * Runs a Windows Forms front end for a VBI capture recorder and a VBI file player, and shows their
 * status, elapsed time, log messages and frames. When the form loads, a Recorder graph starts and
 * feeds a live preview, and Start Recording only adds file output to it. Switching to playback
 * detaches and stops that recorder and parks it in staleRecorder. Switching back waits for it on a
 * pool thread, then starts a fresh graph on the UI thread. Recorder and Player events are
 * marshalled with BeginInvoke and drawn as grayscale rows into one indexed bitmap. Colours come
 * from ThemeManager and are reapplied on a menu choice or a system setting change.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DirectShowLib;

namespace VBIRecorder
{
    /// <summary>
    /// The form owns at most one Recorder and one Player at a time. The mode radio buttons decide
    /// which one the Start/Stop button and the Browse dialog act on.
    /// </summary>
    public class MainForm : Form
    {
        // ---- Controls ----
        private TextBox txtFilename;
        private Button btnBrowse;
        private CheckBox chkDebug;
        private CheckBox chkShowVbi;
        private Label lblStatus;
        private Label lblTime;
        private Button btnStartStop;
        private TextBox txtLog;
        private PictureBox pbVbi;
        private Panel sep1, sep2, sep3, sep4;
        private Label lblVis;
        private MenuStrip menuStrip;
        private ToolStripMenuItem menuSystem;
        private ToolStripMenuItem menuLight;
        private ToolStripMenuItem menuDark;
        private Label lblFile;
        /// <summary>
        /// This is the running capture graph. It is null in playback mode, and also between a
        /// switch back to record mode and the queued StartGraph call that replaces it.
        /// </summary>
        private Recorder recorder;
        /// <summary>
        /// Holds the recorder detached by SwitchToPlayMode until SwitchToRecordMode takes it and
        /// waits for its graph to stop.
        /// </summary>
        private Recorder staleRecorder;
        private RadioButton rbRecord;
        private RadioButton rbPlay;
        /// <summary>
        /// A new Player is created and wired up on each StartPlayback.
        /// </summary>
        private Player player;
        /// <summary>
        /// isRecording and isPlaying are set by the start methods and cleared only by ResetUI, so
        /// they stay true until the stop event arrives, not when Stop is clicked.
        /// </summary>
        private bool isRecording;
        private bool isPlaying;
        /// <summary>
        /// This bitmap is shared by the recorder and player frame paths and is shown in pbVbi.
        /// RenderVbiFrame swaps it out whenever a frame with a different line count arrives.
        /// </summary>
        private Bitmap bmpVbi;
        /// <summary>
        /// Each VBI line is drawn as this many identical bitmap rows, so a thin line stays visible
        /// after scaling.
        /// </summary>
        private const int VbiLineHeight = 8;
        /// <summary>
        /// Bytes per VBI line. The frame length divided by this gives the number of lines in the
        /// frame.
        /// </summary>
        private const int VbiSampleSize = 1440;
        private enum StatusState { Ready, Active, Error }
        /// <summary>
        /// Remembered so that ApplyTheme can recolour lblStatus for the current state after a theme
        /// change.
        /// </summary>
        private StatusState currentStatus = StatusState.Ready;
        /// <summary>
        /// Checked inside each queued recorder frame callback. Clearing it on a switch to playback
        /// drops frames that were already queued with BeginInvoke before DetachEvents ran, so they
        /// cannot overwrite the cleared playback display.
        /// </summary>
        private volatile bool recorderFramesEnabled = true;

        /// <summary>
        /// Controls must exist before ApplyTheme and InitVbiDisplay touch them. ApplyTheme skips
        /// the title bar here because there is no handle yet; OnHandleCreated applies it.
        /// </summary>
        public MainForm()
        {
            BuildUI();
            ApplyTheme();
            InitVbiDisplay();
            Load += (s, e) => StartGraph();
        }

        /// <summary>
        /// Lays out one fixed column, 480 px wide, at x = 12. Each row adds its height to a running
        /// y before the next row is placed.
        /// </summary>
        private void BuildUI()
        {
            Text = "VBI Recorder v1.0";
            ClientSize = new Size(504, 615);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9);

            // Menu
            menuStrip = new MenuStrip();
            var viewMenu = new ToolStripMenuItem("View");
            var themeMenu = new ToolStripMenuItem("Theme");
            // CheckOnClick is off because SetTheme sets all three check marks itself, which keeps
            // exactly one of them checked.
            menuSystem = new ToolStripMenuItem("System Default") { Checked = true, CheckOnClick = false };
            menuLight = new ToolStripMenuItem("Light") { Checked = false, CheckOnClick = false };
            menuDark = new ToolStripMenuItem("Dark") { Checked = false, CheckOnClick = false };
            menuSystem.Click += (s, e) => SetTheme(ThemeMode.System);
            menuLight.Click += (s, e) => SetTheme(ThemeMode.Light);
            menuDark.Click += (s, e) => SetTheme(ThemeMode.Dark);
            themeMenu.DropDownItems.AddRange(new ToolStripItem[] { menuSystem, menuLight, menuDark });
            viewMenu.DropDownItems.Add(themeMenu);
            menuStrip.Items.Add(viewMenu);
            var helpMenu = new ToolStripMenuItem("Help");
            var aboutItem = new ToolStripMenuItem("About VBI Recorder...");
            aboutItem.Click += (s, e) => ShowAbout();
            helpMenu.DropDownItems.Add(aboutItem);
            menuStrip.Items.Add(helpMenu);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;

            // y starts at 36 to leave room for the menu strip above the first row.
            int x = 12, y = 36;

            // Header
            var header = new Label { Text = "VBI Recorder v1.0  © Alex Sample 2024/2026", Location = new Point(x, y), AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            y += 22;
            var link = new LinkLabel { Text = "www.signal-history.example", Location = new Point(x, y), AutoSize = true };
            link.LinkClicked += (s, e) => System.Diagnostics.Process.Start("http://www.signal-history.example");
            y += 26;

            sep1 = new Panel { Location = new Point(x, y), Size = new Size(480, 1) };
            y += 10;

            // Mode
            var lblMode = new Label { Text = "Mode:", Location = new Point(x, y + 3), AutoSize = true };
            // Record starts checked, to match the recorder graph that StartGraph launches on Load.
            rbRecord = new RadioButton { Text = "Record", Location = new Point(86, y + 1), AutoSize = true, Checked = true };
            rbPlay = new RadioButton { Text = "Playback", Location = new Point(166, y + 1), AutoSize = true };
            // Both buttons share one handler, so a single switch fires it twice: once for the
            // button being unchecked and once for the one being checked.
            rbRecord.CheckedChanged += RbMode_CheckedChanged;
            rbPlay.CheckedChanged += RbMode_CheckedChanged;
            y += 28;

            // File picker
            lblFile = new Label { Text = "Output file:", Location = new Point(x, y + 3), AutoSize = true };
            txtFilename = new TextBox { Location = new Point(86, y), Width = 318 };
            btnBrowse = new Button { Text = "Browse...", Location = new Point(410, y - 1), Width = 82, Height = 25 };
            btnBrowse.Click += BtnBrowse_Click;
            y += 32;

            // Options
            chkDebug = new CheckBox { Text = "Debug output", Location = new Point(x, y), AutoSize = true };
            // Starts checked, which matches the initial 615 px client height that includes the
            // preview.
            chkShowVbi = new CheckBox { Text = "Show live VBI", Location = new Point(252, y), AutoSize = true, Checked = true };
            chkShowVbi.CheckedChanged += ChkShowVbi_CheckedChanged;
            y += 28;

            sep2 = new Panel { Location = new Point(x, y), Size = new Size(480, 1) };
            y += 10;

            // Status row
            var lblStatusCaption = new Label { Text = "Status:", Location = new Point(x, y + 1), AutoSize = true };
            lblStatus = new Label { Text = "Ready", Location = new Point(86, y + 1), AutoSize = true };
            y += 22;

            var lblTimeCaption = new Label { Text = "Time:", Location = new Point(x, y + 2), AutoSize = true };
            lblTime = new Label { Text = "00:00:00", Location = new Point(86, y + 2), AutoSize = true, Font = new Font("Courier New", 10, FontStyle.Bold) };
            y += 32;

            // Start/Stop
            btnStartStop = new Button
            {
                Text = "Start Recording",
                Location = new Point(172, y),
                Width = 160,
                Height = 32,
                BackColor = Color.FromArgb(0x00, 0x78, 0xD7),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnStartStop.FlatAppearance.BorderSize = 0;
            btnStartStop.Click += BtnStartStop_Click;
            y += 44;

            sep3 = new Panel { Location = new Point(x, y), Size = new Size(480, 1) };
            y += 8;

            // Log box
            txtLog = new TextBox
            {
                Location = new Point(x, y),
                Size = new Size(480, 118),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                BackColor = Color.Black,
                ForeColor = Color.Lime,
                Font = new Font("Courier New", 8)
            };
            y += 126;

            sep4 = new Panel { Location = new Point(x, y), Size = new Size(480, 1) };
            y += 8;

            // VBI preview
            lblVis = new Label { Text = "Live VBI signal:", Location = new Point(x, y), AutoSize = true };
            y += 18;

            // The box is 8 × 18 = 144 px tall. StretchImage scales the 1440-pixel-wide bitmap,
            // whatever its height, into 480 × 144.
            pbVbi = new PictureBox
            {
                Location = new Point(x, y),
                Size = new Size(480, VbiLineHeight * 18),
                BackColor = Color.Black,
                SizeMode = PictureBoxSizeMode.StretchImage
            };

            // ApplyTheme walks only this top-level Controls collection, so any control meant to be
            // themed has to be added here directly and not nested in a container.
            Controls.AddRange(new Control[]
            {
                header, link, sep1,
                lblMode, rbRecord, rbPlay,
                lblFile, txtFilename, btnBrowse,
                chkDebug, chkShowVbi,
                sep2,
                lblStatusCaption, lblStatus,
                lblTimeCaption, lblTime,
                btnStartStop,
                sep3,
                txtLog,
                sep4, lblVis, pbVbi
            });
        }

        /// <summary>
        /// With the preview rows laid out, sep4 lands at y = 424
        /// (36+22+26+10+28+32+28+10+22+32+44+8+126). A height of 424 therefore cuts the window off
        /// just above sep4. The full 615 covers lblVis, then pbVbi at 450 + 144 = 594, plus a
        /// margin.
        /// </summary>
        private void ChkShowVbi_CheckedChanged(object sender, EventArgs e)
        {
            bool show = chkShowVbi.Checked;
            sep4.Visible = show;
            lblVis.Visible = show;
            pbVbi.Visible = show;
            ClientSize = new Size(504, show ? 615 : 424);
        }

        /// <summary>
        /// ThemeManager.Mode has to be set first, because ApplyTheme reads the ThemeManager colours
        /// that follow from it.
        /// </summary>
        private void SetTheme(ThemeMode mode)
        {
            ThemeManager.Mode = mode;
            menuSystem.Checked = mode == ThemeMode.System;
            menuLight.Checked = mode == ThemeMode.Light;
            menuDark.Checked = mode == ThemeMode.Dark;
            ApplyTheme();
        }

        /// <summary>
        /// The branch order matters. LinkLabel derives from Label, so it has to be tested before
        /// the Label branch or it would lose its link colour.
        /// </summary>
        private void ApplyTheme()
        {
            if (IsHandleCreated)
                ThemeManager.ApplyTitleBar(Handle);

            BackColor = ThemeManager.FormBackground;
            menuStrip.BackColor = ThemeManager.MenuBackground;
            menuStrip.Renderer = ThemeManager.MenuRenderer;

            foreach (Control control in Controls)
            {
                if (control is Panel panel)
                    panel.BackColor = ThemeManager.SeparatorColor;
                else if (control is Button button)
                {
                    // The Start/Stop button keeps the blue or red colour set by the start methods
                    // and ResetUI, whatever the theme.
                    if (button == btnStartStop)
                        continue;

                    button.ForeColor = ThemeManager.ForegroundText;
                }
                else if (control is TextBox textBox)
                {
                    // The log keeps its fixed black-on-lime look in every theme.
                    if (textBox == txtLog)
                        continue;

                    textBox.BackColor = ThemeManager.InputBackground;
                    textBox.ForeColor = ThemeManager.ForegroundText;
                }
                else if (control is CheckBox checkBox)
                {
                    checkBox.ForeColor = ThemeManager.ForegroundText;
                    checkBox.BackColor = Color.Transparent;
                }
                else if (control is RadioButton rb)
                {
                    rb.ForeColor = ThemeManager.ForegroundText;
                    rb.BackColor = Color.Transparent;
                }
                else if (control is LinkLabel ll)
                {
                    ll.LinkColor = ThemeManager.IsDark ? Color.FromArgb(0x64, 0xB4, 0xFF) : Color.Blue;
                    ll.BackColor = Color.Transparent;
                }
                else if (control is Label label)
                {
                    // The status label takes its colour from the remembered state and not from the
                    // plain text colour, so an error stays red after a theme switch.
                    if (label == lblStatus)
                    {
                        label.ForeColor = currentStatus == StatusState.Error ? ThemeManager.StatusError
                            : currentStatus == StatusState.Active ? ThemeManager.StatusActive
                            : ThemeManager.StatusReady;
                        label.BackColor = Color.Transparent;
                        continue;
                    }

                    label.ForeColor = ThemeManager.ForegroundText;
                    label.BackColor = Color.Transparent;
                }
            }

            lblTime.ForeColor = ThemeManager.ForegroundText;
        }

        /// <summary>
        /// This is the first point where Handle exists, so the title bar can be themed here. The
        /// constructor's ApplyTheme call cannot do this yet.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ThemeManager.ApplyTitleBar(Handle);
        }

        /// <summary>
        /// Default processing runs first. The theme is then reapplied only for message 0x001A and
        /// only in System mode, because Light and Dark do not follow system settings.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0x001A && ThemeManager.Mode == ThemeMode.System)
                ApplyTheme();
        }

        /// <summary>
        /// Builds a new modal dialog on every call, and the using block disposes it. Its colours
        /// are read from ThemeManager once, when it opens.
        /// </summary>
        private void ShowAbout()
        {
            using (var dlg = new Form())
            {
                dlg.Text = "About VBI Recorder";
                dlg.ClientSize = new Size(400, 280);
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.Font = new Font("Segoe UI", 9);
                dlg.BackColor = ThemeManager.FormBackground;
                // Reading dlg.Handle creates the dialog's window before ShowDialog, so its title
                // bar can be themed.
                ThemeManager.ApplyTitleBar(dlg.Handle);

                int y = 16;

                var title = new Label { Text = "VBI Recorder v1.0", Location = new Point(16, y), AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = ThemeManager.ForegroundText, BackColor = Color.Transparent };
                y += 24;

                var copy = new Label { Text = "© 2024 Alex Sample", Location = new Point(16, y), AutoSize = true, ForeColor = ThemeManager.ForegroundText, BackColor = Color.Transparent };
                y += 20;

                var lnk = new LinkLabel { Text = "www.signal-history.example", Location = new Point(16, y), AutoSize = true, BackColor = Color.Transparent };
                lnk.LinkColor = ThemeManager.IsDark ? Color.FromArgb(0x64, 0xB4, 0xFF) : Color.Blue;
                lnk.LinkClicked += (s, e) => System.Diagnostics.Process.Start("http://www.signal-history.example");
                y += 28;

                var sep1 = new Panel { Location = new Point(16, y), Size = new Size(368, 1), BackColor = ThemeManager.SeparatorColor };
                y += 12;

                var hwLabel = new Label { Text = "Compatible Hardware", Location = new Point(16, y), AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = ThemeManager.ForegroundText, BackColor = Color.Transparent };
                y += 20;

                var hwNote = new Label { Text = "This software works only with the August VGB100\r\nUSB Video Capture Card.", Location = new Point(16, y), AutoSize = true, ForeColor = ThemeManager.ForegroundText, BackColor = Color.Transparent };
                y += 44;

                var hwLink = new LinkLabel { Text = "https://www.augustint.com/en/productmsg-90-124.html", Location = new Point(16, y), AutoSize = true, BackColor = Color.Transparent };
                hwLink.LinkColor = ThemeManager.IsDark ? Color.FromArgb(0x64, 0xB4, 0xFF) : Color.Blue;
                hwLink.LinkClicked += (s, e) => System.Diagnostics.Process.Start("https://www.augustint.com/en/productmsg-90-124.html");
                y += 28;

                var sep2 = new Panel { Location = new Point(16, y), Size = new Size(368, 1), BackColor = ThemeManager.SeparatorColor };
                y += 12;

                var disclaimer = new Label { Text = "This software is provided \"as is\", without warranty of any kind.", Location = new Point(16, y), AutoSize = true, ForeColor = ThemeManager.IsDark ? Color.FromArgb(0x85, 0x85, 0x85) : Color.Gray, BackColor = Color.Transparent };
                y += 28;

                // DialogResult.OK makes a click close the dialog. AcceptButton makes the Enter key
                // do the same.
                var okBtn = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(312, y), Width = 72, Height = 26 };

                dlg.Controls.AddRange(new Control[] { title, copy, lnk, sep1, hwLabel, hwNote, hwLink, sep2, disclaimer, okBtn });
                dlg.AcceptButton = okBtn;
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Playback needs an existing file, so it uses an open dialog. Recording uses a save dialog
        /// that appends .vbi when no extension is typed. Cancelling either dialog leaves the text
        /// box unchanged.
        /// </summary>
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            if (rbPlay.Checked)
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = "Select VBI file to play";
                    dlg.Filter = "VBI files (*.vbi)|*.vbi|All files (*.*)|*.*";
                    if (dlg.ShowDialog() == DialogResult.OK)
                        txtFilename.Text = dlg.FileName;
                }
            }
            else
            {
                using (var dlg = new SaveFileDialog())
                {
                    dlg.Title = "Select output file";
                    dlg.Filter = "VBI files (*.vbi)|*.vbi|All files (*.*)|*.*";
                    dlg.DefaultExt = "vbi";
                    if (dlg.ShowDialog() == DialogResult.OK)
                        txtFilename.Text = dlg.FileName;
                }
            }
        }

        /// <summary>
        /// Every handler posts its work to the UI thread with BeginInvoke, because Recorder raises
        /// these events from its own threads and the controls may only be touched on the UI thread.
        /// </summary>
        private void StartGraph()
        {
            recorder = new Recorder();
            recorder.StatusMessage += msg => BeginInvoke(new Action(() =>
            {
                SetStatus(msg, StatusState.Active);
                txtLog.AppendText(msg + "\r\n");
            }));
            recorder.ElapsedUpdated += elapsed => BeginInvoke(new Action(() =>
            {
                lblTime.Text = elapsed.ToString(@"hh\:mm\:ss");
            }));
            // The status and log always show the error. The message box and ResetUI only run
            // during a recording, so an error in preview-only mode just turns the status red.
            recorder.ErrorOccurred += err => BeginInvoke(new Action(() =>
            {
                SetStatus("Error", StatusState.Error);
                txtLog.AppendText("ERROR: " + err + "\r\n");
                if (isRecording)
                {
                    MessageBox.Show("Error: " + err, "VBI Recorder", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    ResetUI();
                }
            }));
            recorder.RecordingStopped += () => BeginInvoke(new Action(ResetUI));
            // The flag is tested when the posted action runs on the UI thread, not when the event
            // is raised.
            recorder.FrameReceived += frame => BeginInvoke(new Action(() =>
            {
                if (recorderFramesEnabled)
                    RenderVbiFrame(frame);
            }));
            // The graph starts once the form has loaded, so that its handlers can BeginInvoke, and
            // the live preview runs before any recording.
            // BeginRecording only adds file output to this running graph.
            recorder.StartGraph(chkDebug.Checked);
        }

        /// <summary>
        /// The mode and the matching busy flag choose the action. Because the mode buttons are
        /// locked while busy, the flag checked always belongs to the current mode.
        /// </summary>
        private void BtnStartStop_Click(object sender, EventArgs e)
        {
            if (rbPlay.Checked)
            {
                if (!isPlaying) StartPlayback();
                else StopPlayback();
                return;
            }

            if (!isRecording)
                StartRecording();
            else
                StopRecording();
        }

        /// <summary>
        /// isRecording is set before BeginRecording, so an error reported for this recording takes
        /// the message-box-and-reset path in the ErrorOccurred handler.
        /// </summary>
        private void StartRecording()
        {
            if (string.IsNullOrWhiteSpace(txtFilename.Text))
            {
                MessageBox.Show("Please select an output file.", "VBI Recorder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            isRecording = true;
            btnStartStop.Text = "Stop Recording";
            btnStartStop.BackColor = Color.FromArgb(0xC4, 0x2B, 0x1C);
            btnBrowse.Enabled = false;
            txtFilename.Enabled = false;
            chkDebug.Enabled = false;
            // The mode buttons are locked while recording, because a switch to playback stops the
            // graph under the recording. ResetUI unlocks them.
            rbRecord.Enabled = false;
            rbPlay.Enabled = false;
            SetStatus("Recording", StatusState.Active);
            lblTime.Text = "00:00:00";
            txtLog.Clear();

            // Debug is copied again here because the checkbox may have changed since the graph
            // started with its earlier value.
            recorder.Debug = chkDebug.Checked;
            recorder.BeginRecording(txtFilename.Text);
        }

        /// <summary>
        /// This only asks the recorder to stop. The button keeps reading "Stop Recording" until
        /// RecordingStopped posts ResetUI.
        /// </summary>
        private void StopRecording()
        {
            recorder?.StopRecording();
        }

        /// <summary>
        /// currentStatus must be updated together with the label, because ApplyTheme relies on it
        /// later to pick the colour.
        /// </summary>
        private void SetStatus(string text, StatusState state)
        {
            currentStatus = state;
            lblStatus.Text = text;
            lblStatus.ForeColor = state == StatusState.Error ? ThemeManager.StatusError :
                                   state == StatusState.Active ? ThemeManager.StatusActive :
                                   ThemeManager.StatusReady;
        }

        /// <summary>
        /// This is the shared idle state at the end of recording, playback and errors. The debug
        /// checkbox is re-enabled only in record mode, where it affects the graph.
        /// </summary>
        private void ResetUI()
        {
            isRecording = false;
            isPlaying = false;
            btnStartStop.Text = rbPlay.Checked ? "Start Playback" : "Start Recording";
            btnStartStop.BackColor = Color.FromArgb(0x00, 0x78, 0xD7);
            btnStartStop.Enabled = true;
            btnBrowse.Enabled = true;
            txtFilename.Enabled = true;
            chkDebug.Enabled = !rbPlay.Checked;
            rbRecord.Enabled = true;
            rbPlay.Enabled = true;
            lblTime.Text = "00:00:00";
            SetStatus("Ready", StatusState.Ready);
        }

        /// <summary>
        /// Gives pbVbi a blank 1440 × 288 image until the first frame arrives. The first frame with
        /// a different height replaces it.
        /// </summary>
        private void InitVbiDisplay()
        {
            int w = VbiSampleSize;
            int h = 288;

            bmpVbi?.Dispose();
            bmpVbi = new Bitmap(w, h, PixelFormat.Format8bppIndexed);
            // An 8 bpp indexed bitmap does not start with a grayscale palette. Mapping entry i to
            // (i, i, i) makes each sample byte its own brightness. The Palette getter returns a
            // copy, so the edited palette has to be assigned back.
            var pal = bmpVbi.Palette;
            for (int i = 0; i < 256; i++)
                pal.Entries[i] = Color.FromArgb(i, i, i);
            bmpVbi.Palette = pal;
            pbVbi.Image = bmpVbi;
        }

        /// <summary>
        /// Runs on the UI thread for both recorder and player frames. Bytes beyond the last whole
        /// line are ignored, and a frame shorter than one line draws nothing.
        /// </summary>
        private void RenderVbiFrame(byte[] frame)
        {
            int lineCount = frame.Length / VbiSampleSize;
            if (lineCount < 1) return;

            int w = VbiSampleSize;
            // For example, a 23040-byte frame gives 23040 / 1440 = 16 lines, so h = 16 × 8 = 128
            // rows. The bitmap is rebuilt only when this height differs from the current one.
            int h = lineCount * VbiLineHeight;
            if (bmpVbi == null || bmpVbi.Width != w || bmpVbi.Height != h)
            {
                bmpVbi?.Dispose();
                bmpVbi = new Bitmap(w, h, PixelFormat.Format8bppIndexed);
                var pal = bmpVbi.Palette;
                for (int i = 0; i < 256; i++)
                    pal.Entries[i] = Color.FromArgb(i, i, i);
                bmpVbi.Palette = pal;
            }

            // Line v fills rows v·8 through v·8+7 of this buffer, and each row gets the same 1440
            // samples.
            byte[] pixels = new byte[w * h];
            for (int v = 0; v < lineCount; v++)
                for (int repeat = 0; repeat < VbiLineHeight; repeat++)
                    Array.Copy(frame, v * VbiSampleSize, pixels, (v * VbiLineHeight + repeat) * w, VbiSampleSize);

            var rect = new Rectangle(0, 0, w, h);
            var bmpData = bmpVbi.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            // Bitmap rows may be padded to a stride wider than w. When they are not, one copy
            // fills the whole image; otherwise each row is copied to its own offset.
            if (bmpData.Stride == w)
            {
                Marshal.Copy(pixels, 0, bmpData.Scan0, pixels.Length);
            }
            else
            {
                for (int r = 0; r < h; r++)
                    Marshal.Copy(pixels, r * w, new IntPtr(bmpData.Scan0.ToInt64() + r * bmpData.Stride), w);
            }
            bmpVbi.UnlockBits(bmpData);
            // The image is assigned again because bmpVbi may be a new bitmap. Invalidate is needed
            // because pixels written through LockBits do not trigger a repaint by themselves.
            pbVbi.Image = bmpVbi;
            pbVbi.Invalidate();
        }

        /// <summary>
        /// Returns for the button that was just unchecked, so each switch runs only once, for the
        /// newly checked mode.
        /// </summary>
        private void RbMode_CheckedChanged(object sender, EventArgs e)
        {
            if (sender is RadioButton changed && !changed.Checked)
                return;

            if (rbPlay.Checked)
                SwitchToPlayMode();
            else if (rbRecord.Checked)
                SwitchToRecordMode();
        }

        /// <summary>
        /// Frames are turned off first, so callbacks already queued are dropped. The recorder is
        /// then nulled and detached before StopGraph, so nothing it raises afterwards reaches the
        /// form. It is kept in staleRecorder so the next switch back can wait for it.
        /// </summary>
        private void SwitchToPlayMode()
        {
            recorderFramesEnabled = false;
            staleRecorder = recorder;
            recorder = null;
            staleRecorder?.DetachEvents();
            staleRecorder?.StopGraph();
            InitVbiDisplay();

            lblFile.Text = "Input file:";
            btnStartStop.Text = "Start Playback";
            chkDebug.Enabled = false;
            lblVis.Text = "Playback VBI signal:";
            txtLog.Clear();
            lblTime.Text = "00:00:00";
            SetStatus("Ready", StatusState.Ready);
        }

        /// <summary>
        /// This is reached only after a switch to playback, which nulled recorder. The new graph
        /// therefore comes from the queued StartGraph below.
        /// </summary>
        private void SwitchToRecordMode()
        {
            recorderFramesEnabled = true;
            InitVbiDisplay();

            lblFile.Text = "Output file:";
            btnStartStop.Text = "Start Recording";
            chkDebug.Enabled = true;
            lblVis.Text = "Live VBI signal:";
            txtLog.Clear();
            lblTime.Text = "00:00:00";
            SetStatus("Ready", StatusState.Ready);

            // staleRecorder is taken and cleared on the UI thread, so a later switch cannot wait
            // on the same recorder a second time. If it is already null, the wait is skipped and
            // only the StartGraph check remains.
            var waiting = staleRecorder;
            staleRecorder = null;
            // WaitForStop can block for up to 3000 ms, so it runs on a pool thread to keep the UI
            // responsive. StartGraph is then marshalled back to the UI thread because it creates
            // controls' callbacks and uses chkDebug. By then the user may have switched back to
            // playback, or a later switch may have started a graph already; either way none starts.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                waiting?.WaitForStop(3000);
                BeginInvoke(new Action(() =>
                {
                    if (rbRecord.Checked && recorder == null)
                        StartGraph();
                }));
            });
        }

        /// <summary>
        /// The frame size is worked out from the file length before any UI state changes, and it is
        /// passed to StartPlayback along with the path.
        /// </summary>
        private void StartPlayback()
        {
            var path = txtFilename.Text;
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show("Please select a VBI file to play.", "VBI Recorder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!File.Exists(path))
            {
                MessageBox.Show("File not found.", "VBI Recorder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int frameSize = Player.DetectFrameSize(new FileInfo(path).Length);
            isPlaying = true;
            btnStartStop.Text = "Stop Playback";
            btnStartStop.BackColor = Color.FromArgb(0xC4, 0x2B, 0x1C);
            btnBrowse.Enabled = false;
            txtFilename.Enabled = false;
            rbRecord.Enabled = false;
            rbPlay.Enabled = false;
            SetStatus("Playing", StatusState.Active);
            lblTime.Text = "00:00:00";
            txtLog.Clear();

            player = new Player();
            player.StatusMessage += msg => BeginInvoke(new Action(() =>
            {
                SetStatus(msg, StatusState.Active);
                txtLog.AppendText(msg + "\r\n");
            }));
            player.ElapsedUpdated += elapsed => BeginInvoke(new Action(() =>
            {
                lblTime.Text = elapsed.ToString(@"hh\:mm\:ss");
            }));
            // Unlike the recorder handler, this one always resets the UI, because a player exists
            // only while a playback is running.
            player.ErrorOccurred += err => BeginInvoke(new Action(() =>
            {
                SetStatus("Error", StatusState.Error);
                txtLog.AppendText("ERROR: " + err + "\r\n");
                ResetUI();
            }));
            player.PlaybackStopped += () => BeginInvoke(new Action(ResetUI));
            // Playback frames are drawn without the recorder flag check, since only one mode's
            // source is wired to the display at a time.
            player.FrameReceived += frame => BeginInvoke(new Action(() => RenderVbiFrame(frame)));

            player.StartPlayback(path, frameSize);
        }

        /// <summary>
        /// This only requests the stop. ResetUI runs when PlaybackStopped is posted back to the UI
        /// thread.
        /// </summary>
        private void StopPlayback()
        {
            player?.StopPlayback();
        }

        /// <summary>
        /// An active recording is stopped before the graph is torn down. The bitmap is disposed
        /// last, after both frame sources have been detached and stopped.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (isRecording) recorder?.StopRecording();
            // As in SwitchToPlayMode, events are detached before stopping: the capture and playback
            // threads can still raise them after this form is gone.
            recorder?.DetachEvents();
            recorder?.StopGraph();
            player?.DetachEvents();
            player?.StopPlayback();
            bmpVbi?.Dispose();
            base.OnFormClosing(e);
        }
    }
}
