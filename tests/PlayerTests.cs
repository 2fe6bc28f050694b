/*
 * Checks Player against files written by TestData. Each whole frame must be raised once and in
 * order, and a trailing part shorter than a frame is not played. Stopping early skips the
 * completion message, and a missing file raises an error but still ends playback. DetectFrameSize
 * must pick a frame size from a file length. Handlers are attached in the constructor, and each
 * test waits on PlaybackStopped.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using static VBIRecorder.Tests.TestData;

namespace VBIRecorder.Tests
{
    public class PlayerTests
    {
        private readonly Player player = new Player();
        private readonly List<byte[]> frames = new List<byte[]>();
        private readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
        private readonly ManualResetEventSlim stopped = new ManualResetEventSlim();
        private string error;

        public PlayerTests()
        {
            player.FrameReceived += frames.Add;
            player.StatusMessage += messages.Enqueue;
            player.ErrorOccurred += err => error = err;
            player.PlaybackStopped += stopped.Set;
        }

        [Fact]
        public void PlaysEachWholeFrameInOrderThenCompletes()
        {
            string file = WriteSamples(3, trailing: 100);

            player.StartPlayback(file, SampleSize);

            Assert.True(stopped.Wait(5000));
            byte[] source = File.ReadAllBytes(file);
            Assert.Equal(new[] { Sample(source, 0), Sample(source, 1), Sample(source, 2) }, frames);
            Assert.Contains("Playback complete.", messages);
            Assert.Null(error);
        }

        [Fact]
        public void StopPlaybackEndsEarlyWithoutCompletion()
        {
            // Stopping inside the first frame's handler must keep a second frame from being
            // raised.
            player.FrameReceived += frame => player.StopPlayback();

            player.StartPlayback(WriteSamples(100), SampleSize);

            Assert.True(stopped.Wait(5000));
            Assert.Single(frames);
            Assert.DoesNotContain("Playback complete.", messages);
        }

        [Fact]
        public void MissingFileReportsAnErrorAndStillStops()
        {
            player.StartPlayback(NewPath(), SampleSize);

            Assert.True(stopped.Wait(5000));
            Assert.NotNull(error);
            Assert.Empty(frames);
        }

        /// <summary>
        /// 77760 bytes is three 18-line frames or two 27-line frames, and 27 wins as the larger.
        /// Zero and 1441 both fall back to SampleSize.
        /// </summary>
        [Theory]
        [InlineData(2 * 27 * 1440, 27 * 1440)]
        [InlineData(0, SampleSize)]
        [InlineData(1441, SampleSize)]
        public void DetectFrameSizeTakesTheLargestLineCountThatDividesTheLength(long length, int frameSize)
        {
            Assert.Equal(frameSize, Player.DetectFrameSize(length));
        }
    }
}
