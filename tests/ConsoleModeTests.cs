using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static VBIRecorder.Tests.TestData;

namespace VBIRecorder.Tests
{
    public class ConsoleModeTests
    {
        // The program runs in a terminal made by script, since Console.ReadKey waits for a key
        // only there.
        [Fact]
        public void RecordsIntoTheOutputFileUntilAKeyIsPressed()
        {
            string output = NewPath();
            // In script, -c runs the command, -e passes on its exit code and -q keeps script's own
            // messages out of standard output, while /dev/null discards the typescript.
            var start = new ProcessStartInfo("script", $"-q -e -c \"mono VBIRecorder.exe '{output}'\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            start.EnvironmentVariables["VBI_INPUT"] = WriteSamples(5);

            using (var process = Process.Start(start))
            {
                try
                {
                    Assert.True(WaitFor(() => File.Exists(output) && new FileInfo(output).Length >= 5 * SampleSize, 15000));
                    process.StandardInput.Write("x");
                    process.StandardInput.Flush();
                    Assert.True(process.WaitForExit(15000));
                }
                finally
                {
                    if (!process.HasExited) process.Kill();
                }
                string text = process.StandardOutput.ReadToEnd();
                Assert.Contains("VBI Recorder v1.0", text);
                Assert.Contains("Ready.", text);
            }
        }
    }
}
