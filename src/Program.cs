/*
 * Chooses between a window and a console recorder: with no arguments it runs MainForm, with any
 * argument it records the VBI stream to the file named by the first argument. In console mode it
 * starts the Recorder graph and begins recording at once. It then blocks on an event that is set
 * when recording stops or an error is reported. Either the small StopForm window, running on its
 * own STA thread, or any key press in the console ends the recording.
 */
using DirectShowLib;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows.Forms;

namespace VBIRecorder
{
    class Program
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        private const int ATTACH_PARENT_PROCESS = -1;

        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Attaching to the parent process's console and then reopening the standard
                // streams over it lets output reach the console that launched the program.
                // AutoFlush makes each write, including the timer line, appear at once.
                AttachConsole(ATTACH_PARENT_PROCESS);
                Console.SetOut(new System.IO.StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                Console.SetError(new System.IO.StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
                Console.SetIn(new System.IO.StreamReader(Console.OpenStandardInput()));
                RunConsoleMode(args);
            }
            else
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }

        static void RunConsoleMode(string[] args)
        {
            try
            {
                Console.WriteLine("\r\nVBI Recorder v1.0 © Alex Sample 2024/2026");
                Console.WriteLine("www.capture-notes.example\r\n");

                if (args.Length < 1)
                {
                    Console.WriteLine("For use with the August VGB100 USB Video Capture Card.");
                    Console.WriteLine("This software will not work with any other capture device.\r\n");
                    Console.WriteLine("  Product page: https://www.augustint.com/en/productmsg-90-124.html");
                    Console.WriteLine("  More info:    http://www.capture-notes.example\r\n");
                    Console.WriteLine("Usage:   VBIRecorder <output-filename> [debug]");
                    Console.WriteLine("Example: VBIRecorder recording.vbi");
                    Console.WriteLine("\r\nThis software is provided \"as is\", without warranty of any kind.");
                    return;
                }

                string filename = args[0];
                // Debug output is enabled only when the second argument is exactly "debug", case
                // included.
                bool debug = args.Length > 1 && args[1] == "debug";

                using (var done = new ManualResetEventSlim(false))
                {
                    var recorder = new Recorder();
                    // The timer is written with a trailing carriage return and no newline. This
                    // flag records that the cursor still sits on the timer line, so a newline is
                    // written before any other message. These handlers run on the recorder's
                    // threads, not this one.
                    bool onTimerLine = false;

                    recorder.StatusMessage += msg =>
                    {
                        if (onTimerLine) { Console.WriteLine(); onTimerLine = false; }
                        Console.WriteLine(msg);
                    };

                    recorder.ElapsedUpdated += elapsed =>
                    {
                        Console.Write(elapsed.ToString(@"hh\:mm\:ss") + "\r");
                        onTimerLine = true;
                    };

                    recorder.ErrorOccurred += err =>
                    {
                        if (onTimerLine) { Console.WriteLine(); onTimerLine = false; }
                        Console.WriteLine($"An error occurred: {err}");
                        done.Set();
                    };

                    // StopRecording raises this, which releases the wait below whether the stop
                    // came from the form or from the key listener.
                    recorder.RecordingStopped += () => done.Set();

                    // Graph always runs — ready for playback
                    recorder.StartGraph(debug);
                    // Begin writing this recording
                    recorder.BeginRecording(filename);

                    var stopFormThread = new Thread(() =>
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new StopForm(recorder, filename));
                    });
                    stopFormThread.SetApartmentState(ApartmentState.STA);
                    // Background threads do not keep the process alive, so returning from Main
                    // after the wait ends both the form and the key listener.
                    stopFormThread.IsBackground = true;
                    stopFormThread.Start();

                    var keyListener = new Thread(() =>
                    {
                        // Passing true suppresses echoing the key. Any key stops the recording
                        // first and then the graph.
                        Console.ReadKey(true);
                        recorder.StopRecording();
                        recorder.StopGraph();
                    }) { IsBackground = true };
                    keyListener.Start();

                    done.Wait();

                    Console.WriteLine("\r\n");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error occurred: {ex.Message}");
            }
        }
    }
}
