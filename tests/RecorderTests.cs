using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static VBIRecorder.Tests.TestData;

namespace VBIRecorder.Tests
{
    public class RecorderTests
    {
        [Fact]
        public void RecordsWholeInputSamplesInOrderUntilStopped()
        {
            string input = WriteSamples(5);
            string output = NewPath();
            Environment.SetEnvironmentVariable("VBI_INPUT", input);
            var recorder = new Recorder();
            var ready = new ManualResetEventSlim();
            bool stopped = false;
            string error = null;
            int frames = 0;
            recorder.StatusMessage += msg => { if (msg == "Ready.") ready.Set(); };
            recorder.ErrorOccurred += err => error = err;
            recorder.RecordingStopped += () => stopped = true;
            recorder.FrameReceived += frame => Interlocked.Increment(ref frames);

            recorder.StartGraph(false);
            Assert.True(ready.Wait(5000));
            recorder.BeginRecording(output);
            Thread.Sleep(300);
            recorder.StopRecording();
            recorder.StopGraph();
            recorder.WaitForStop();
            // The count taken here is compared again 100 ms later, so a frame raised after
            // WaitForStop fails the test.
            int framesAtStop = frames;
            Thread.Sleep(100);

            Assert.True(stopped);
            Assert.Null(error);
            Assert.Equal(framesAtStop, frames);
            byte[] source = File.ReadAllBytes(input);
            byte[] recorded = File.ReadAllBytes(output);
            Assert.True(recorded.Length > 0 && recorded.Length % SampleSize == 0);
            // The input loops, so recording may begin at any of the five samples. If recorded
            // sample 0 equals input 3, then recorded sample 1 must equal input 4 and recorded
            // sample 2 input 0.
            int first = Enumerable.Range(0, 5).First(k => Sample(source, k).SequenceEqual(Sample(recorded, 0)));
            for (int k = 1; k < recorded.Length / SampleSize; k++)
                Assert.Equal(Sample(source, (first + k) % 5), Sample(recorded, k));
        }

        [Fact]
        public void UnreadableInputFailsToRunTheGraph()
        {
            // The path names no file, so the crossbar cannot open its signal and running the graph
            // fails.
            Environment.SetEnvironmentVariable("VBI_INPUT", NewPath());
            var recorder = new Recorder();
            var messages = new ConcurrentQueue<string>();
            string error = null;
            recorder.StatusMessage += messages.Enqueue;
            recorder.ErrorOccurred += err => error = err;

            recorder.StartGraph(false);
            recorder.WaitForStop();

            Assert.Contains("Failed to run the graph.", messages);
            Assert.DoesNotContain("Ready.", messages);
            Assert.NotNull(error);
        }
    }
}
