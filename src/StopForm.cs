/*
 * Small always-on-top window that shows the file being recorded and the elapsed time. It lets the
 * user end a console-mode recording with a button or by closing the window. Recorder events arrive
 * on the recorder's threads and are passed to the form's thread with BeginInvoke. When
 * RecordingStopped fires the form closes itself, and closing by any route calls StopRecording and
 * StopGraph again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VBIRecorder
{
    public class StopForm : Form
    {
        private Label  lblFile;
        private Label  lblTime;
        private Button btnStop;
        private readonly Recorder recorder;

        public StopForm(Recorder recorder, string filename)
        {
            this.recorder = recorder;
            BuildUI(filename);
            ApplyTheme();

            // Elapsed updates come from the graph thread about every 100 ms while recording; only
            // the label change runs on the UI thread.
            recorder.ElapsedUpdated += elapsed =>
            {
                BeginInvoke(new Action(() =>
                {
                    lblTime.Text = elapsed.ToString(@"hh\:mm\:ss");
                }));
            };

            recorder.RecordingStopped += () =>
            {
                BeginInvoke(new Action(Close));
            };
        }

        private void ApplyTheme()
        {
            // Reading Handle creates the window handle here in the constructor. BeginInvoke in the
            // recorder handlers needs that handle, so updates arriving before the form is shown
            // still work.
            ThemeManager.ApplyTitleBar(this.Handle);
            BackColor = ThemeManager.FormBackground;
            lblFile.ForeColor = ThemeManager.ForegroundText;
            lblFile.BackColor = Color.Transparent;
            lblTime.ForeColor = ThemeManager.ForegroundText;
            lblTime.BackColor = Color.Transparent;
        }

        private void BuildUI(string filename)
        {
            Text = "VBI Recorder";
            ClientSize = new Size(260, 110);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            Font = new Font("Segoe UI", 9f);

            lblFile = new Label
            {
                Text     = "Recording: " + Path.GetFileName(filename),
                Location = new Point(12, 12),
                AutoSize = true
            };

            lblTime = new Label
            {
                Text     = "00:00:00",
                Location = new Point(12, 34),
                AutoSize = true,
                Font     = new Font("Courier New", 12f, FontStyle.Bold)
            };

            btnStop = new Button
            {
                Text      = "Stop Recording",
                Location  = new Point(12, 66),
                Width     = 236,
                Height    = 32,
                BackColor = Color.FromArgb(196, 43, 28),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnStop.FlatAppearance.BorderSize = 0;
            btnStop.Click += (s, e) =>
            {
                // Disabling the button blocks a second click. StopRecording raises
                // RecordingStopped, whose handler closes the form, and OnFormClosing then calls
                // both stops once more.
                btnStop.Enabled = false;
                btnStop.Text    = "Stopping...";
                recorder.StopRecording();
                recorder.StopGraph();
            };

            Controls.AddRange(new Control[] { lblFile, lblTime, btnStop });
        }

        // Closing the form by any means stops the recording and the graph
        // rather than letting them carry on silently.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            recorder.StopRecording();
            recorder.StopGraph();
            base.OnFormClosing(e);
        }
    }
}
