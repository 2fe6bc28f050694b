/*
 * Plays back a recorded file of raw line samples by reading it frame by frame on a background
 * thread and handing each frame to subscribers. DetectFrameSize guesses the frame size from the
 * file length. StartPlayback launches RunPlayback with that size, and StopPlayback sets a flag the
 * loop checks before every frame. All events are raised on the playback thread, so UI subscribers
 * must marshal to their own thread. PlaybackStopped always comes last, whether the file ended, a
 * stop was asked for or an error occurred.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace VBIRecorder
{
    public class Player
    {
        public const int SamplesPerLine = 1440;

        public event Action<byte[]> FrameReceived;
        public event Action<TimeSpan> ElapsedUpdated;
        public event Action<string> StatusMessage;
        public event Action<string> ErrorOccurred;
        public event Action PlaybackStopped;

        private Thread playbackThread;
        private volatile bool stopRequested;
        private readonly Stopwatch elapsed = new Stopwatch();

        /// <summary>
        /// Tries line counts from 36 down to 1 and returns the first frame size that divides the
        /// length evenly, so the largest count wins: 51840 bytes gives 36 lines, not two 18-line
        /// frames. Any multiple of 1440 matches by lines = 1 at worst. Only a length that isn't one
        /// reaches the 18-line fallback, e.g. 1441 bytes.
        /// </summary>
        public static int DetectFrameSize(long fileLength)
        {
            if (fileLength == 0) return 18 * SamplesPerLine; // 25920
            for (int lines = 36; lines >= 1; lines--)
            {
                int candidate = SamplesPerLine * lines;
                if (fileLength % candidate == 0)
                    return candidate;
            }
            return 18 * SamplesPerLine; // 25920 fallback
        }

        public void StartPlayback(string filename, int frameSize)
        {
            // Each call starts a new thread; a previous playback is not stopped here, so callers
            // should stop it first. Its thread is waited for, since it would miss the stop flag
            // cleared below.
            playbackThread?.Join();
            stopRequested = false;
            playbackThread = new Thread(() => RunPlayback(filename, frameSize))
            {
                IsBackground = true
            };
            playbackThread.Start();
        }

        public void StopPlayback()
        {
            stopRequested = true;
        }

        /// <summary>
        /// Clears all handlers so that subscribers such as a closed form are no longer called from
        /// the playback thread.
        /// </summary>
        public void DetachEvents()
        {
            FrameReceived   = null;
            ElapsedUpdated  = null;
            StatusMessage   = null;
            ErrorOccurred   = null;
            PlaybackStopped = null;
        }

        private void RunPlayback(string filename, int frameSize)
        {
            try
            {
                long fileLength = new FileInfo(filename).Length;
                // Integer division drops a trailing partial frame, and the short-read check below
                // also ends the loop at such a remainder.
                long totalFrames = fileLength / frameSize;

                StatusMessage?.Invoke(
                    $"Playing {totalFrames} frames ({frameSize / SamplesPerLine} lines × {SamplesPerLine} samples) " +
                    $"from \"{Path.GetFileName(filename)}\".");

                byte[] buffer = new byte[frameSize];
                elapsed.Restart();
                long framesPlayed = 0;

                using (FileStream fileIn = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    while (!stopRequested && framesPlayed < totalFrames)
                    {
                        int bytesRead = fileIn.Read(buffer, 0, frameSize);
                        if (bytesRead < frameSize)
                            break;

                        // Each frame gets its own array because buffer is overwritten on the next
                        // pass while subscribers may still hold the previous frame.
                        byte[] frame = new byte[frameSize];
                        Array.Copy(buffer, frame, frameSize);

                        FrameReceived?.Invoke(frame);
                        ElapsedUpdated?.Invoke(elapsed.Elapsed);
                        framesPlayed++;
                        // The 20 ms pause paces playback to at most about 50 frames per second,
                        // less whatever time the handlers take.
                        Thread.Sleep(20);
                    }
                }

                elapsed.Stop();
                // A stopped playback ends without a message; only a run that reached the end or
                // hit a short read reports completion.
                if (!stopRequested)
                    StatusMessage?.Invoke("Playback complete.");
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(ex.Message);
            }
            finally
            {
                // Raised in finally so listeners learn the run is over even after an exception,
                // e.g. a file that cannot be opened.
                PlaybackStopped?.Invoke();
            }
        }
    }
}
