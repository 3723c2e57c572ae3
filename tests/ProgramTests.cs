using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace tool.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MainShowsAPopupForANewlyStartedProgram()
        {
            var lines = new BlockingCollection<string>();
            // setsid puts tool.exe and the popups it starts in a process group of their own, so the
            // test can stop them all, even a popup that tool.exe had not killed yet.
            var program = new Process();
            program.StartInfo = new ProcessStartInfo("setsid", "mono tool.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            program.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            program.Start();
            program.BeginOutputReadLine();
            Process started = null;
            try
            {
                // The first poll only records the programs already running.
                Thread.Sleep(3000);
                string name;
                started = PollerTests.StartNewlyNamedProcess(out name);

                string line = null;
                var deadline = DateTime.UtcNow.AddSeconds(60);
                while (line != "Started " + name && DateTime.UtcNow < deadline)
                {
                    lines.TryTake(out line, TimeSpan.FromSeconds(1));
                }
                Assert.Equal("Started " + name, line);

                // Closing the popup before its 3 seconds are up does not stop the program.
                Process.Start("pkill", "-f \"WpfApplication1.exe Started " + name + "\"").WaitForExit();
                Assert.False(program.WaitForExit(5000));
            }
            finally
            {
                Process.Start("kill", "-KILL -- -" + program.Id).WaitForExit();
                if (started != null)
                {
                    PollerTests.Stop(started);
                }
            }
        }
    }
}
