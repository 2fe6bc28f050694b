using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VBIRecorder.Tests
{
    /// <summary>
    /// Makes VBI files of distinct samples for the tests, and waits while the window's events run.
    /// </summary>
    static class TestData
    {
        public const int SampleSize = 18 * 1440;

        public static string NewPath()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vbirecorder-tests");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Guid.NewGuid() + ".vbi");
        }

        // Sample k holds bytes counting up from 7 * k, so that no two samples are alike.
        public static string WriteSamples(int count, int trailing = 0)
        {
            string path = NewPath();
            File.WriteAllBytes(path, Enumerable.Range(0, count * SampleSize + trailing)
                .Select(i => (byte)(i / SampleSize * 7 + i % SampleSize)).ToArray());
            return path;
        }

        public static byte[] Sample(byte[] data, int index) =>
            data.Skip(index * SampleSize).Take(SampleSize).ToArray();

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            for (int waited = 0; !condition(); waited += 10)
            {
                if (waited > timeoutMs) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
