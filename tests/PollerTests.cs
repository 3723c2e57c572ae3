/*
 * Runs the process, memory, network and cpu pollers against the live machine through
 * GetAchivements and checks the returned name strings by exact text or regular expression. A
 * poller keeps state between calls, so each test follows the same steps. It builds a poller and
 * polls once for a baseline, then creates real load: a new process, held memory, loopback traffic
 * or busy cores. It polls again to check the grant, then often polls a third time to show the
 * grant is not repeated. ProgramTests also uses StartNewlyNamedProcess and Stop, because it needs
 * a program name that no earlier poll has seen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The pollers read the whole machine, so tests that load it must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tool.Tests
{
    public class PollerTests
    {
        /// <summary>Starts a copy of /bin/sleep under a new name, as a program never run before.</summary>
        internal static Process StartNewlyNamedProcess(out string name)
        {
            // Eight hex characters from a fresh GUID give a name such as "ach3f9c1a2b" that no
            // running program already has.
            name = "ach" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string path = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", path);
            // The argument 60 keeps the process alive far longer than any test needs; Stop ends it
            // sooner.
            return Process.Start(new ProcessStartInfo(path, "60") { UseShellExecute = false });
        }

        internal static void Stop(Process started)
        {
            // The process is killed and waited on before its temporary copy is deleted, and the
            // copy's path is taken back from StartInfo.FileName.
            started.Kill();
            started.WaitForExit();
            File.Delete(started.StartInfo.FileName);
        }

        static List<string> Names(poller p)
        {
            return p.GetAchivements().Select(a => a.name).ToList();
        }

        [Fact]
        public void ProcessesGrantsEachNewNameOnceAndNotTheOnesRunningAtStart()
        {
            var poller = new processes();
            // The first poll only sees programs that were already running, so it must grant
            // nothing.
            Assert.Empty(Names(poller));

            string name;
            using (Process started = StartNewlyNamedProcess(out name))
            {
                try
                {
                    // The pause lets the new process show up before the next poll reads the
                    // process list.
                    Thread.Sleep(200);
                    Assert.Contains("Started " + name, Names(poller));
                    Assert.DoesNotContain("Started " + name, Names(poller));
                }
                finally
                {
                    Stop(started);
                }
            }
        }

        [Fact]
        public void ProcessesKeepsPollingWhileShortLivedProgramsComeAndGo()
        {
            // The endless loop runs /bin/true again and again, so short-lived processes keep
            // appearing and exiting while the polls read the list.
            using (Process spawner = Process.Start(new ProcessStartInfo("bash", "-c \"while :; do /bin/true; done\"") { UseShellExecute = false }))
            {
                try
                {
                    // A program that exits during a poll must not stop the poller, on the first
                    // poll or a later one.
                    for (int i = 0; i < 20; i++)
                    {
                        // A fresh poller on each pass repeats the first poll 20 times, and the
                        // second call covers a later poll.
                        var poller = new processes();
                        poller.GetAchivements();
                        poller.GetAchivements();
                    }
                }
                finally
                {
                    spawner.Kill();
                    spawner.WaitForExit();
                }
            }
        }

        static long MegabytesInUse()
        {
            // Integer division rounds down to whole megabytes, so 3,221,225,472 bytes gives 3072.
            return Process.GetProcesses().Sum(p => p.PrivateMemorySize64) / (1024 * 1024);
        }

        [Fact]
        public void MemoryGrantsTheMegabytesInUseAboveTheLastStepOnly()
        {
            byte[] held = new byte[700 * 1024 * 1024];
            // Writing one byte in every 4096 makes the array's memory actually used and counted,
            // not only reserved.
            for (int i = 0; i < held.Length; i += 4096)
            {
                held[i] = 1;
            }

            var poller = new memory();
            // Memory in use moves during the poll, so it is sampled on both sides. With before
            // 5000 and after 5010, the accepted grant runs from 4980 to 5030.
            long before = MegabytesInUse();
            List<string> names = Names(poller);
            long after = MegabytesInUse();

            Match used = Regex.Match(Assert.Single(names), "^Used (\\d+) megabytes memory$");
            Assert.True(used.Success);
            long megabytes = long.Parse(used.Groups[1].Value);
            Assert.InRange(megabytes, Math.Min(before, after) - 20, Math.Max(before, after) + 20);

            // The next grant needs 10 MB more than the last one.
            Assert.Empty(Names(poller));
            // Keeps the array reachable until the last poll, so the collector cannot free it
            // sooner.
            GC.KeepAlive(held);
        }

        static async Task SendOverLoopback(int megabytes)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<long> receiving = Task.Run(() =>
            {
                long total = 0;
                using (TcpClient server = listener.AcceptTcpClient())
                {
                    Stream stream = server.GetStream();
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                    }
                }
                return total;
            });
            // Disposing the client closes the connection, and that makes the receiver's Read
            // return 0 and end its loop.
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                byte[] chunk = new byte[1024 * 1024];
                for (int i = 0; i < megabytes; i++)
                {
                    client.GetStream().Write(chunk, 0, chunk.Length);
                }
            }
            // All bytes must have arrived before the test polls, so the traffic falls inside the
            // measured second.
            Assert.Equal(megabytes * 1024 * 1024, await receiving);
            listener.Stop();
        }

        [Fact]
        public async Task NetworkGrantsMegabytesBothWaysAndTheDownloaderTitle()
        {
            var poller = new network();
            Stopwatch clock = Stopwatch.StartNew();
            // Rate counters read 0 on their first sample.
            poller.GetAchivements();

            await SendOverLoopback(8);

            // Each poll adds one per-second rate, so the sample spans one second.
            Thread.Sleep(Math.Max(0, 1000 - (int)clock.ElapsedMilliseconds));
            List<string> names = Names(poller);

            // After 8 MB is sent, both directions must report between 5 and 19 MB.
            Assert.Contains(names, n => Regex.IsMatch(n, "^Downloaded ([5-9]|1\\d) megabytes$"));
            Assert.Contains(names, n => Regex.IsMatch(n, "^Uploaded ([5-9]|1\\d) megabytes$"));
            Assert.Contains("Downloader", names);
            Assert.DoesNotContain("Sea captain", names);

            // Loopback traffic is as much upload as download: past 100 MB that makes no pirate.
            clock.Restart();
            await SendOverLoopback(200);
            Thread.Sleep(Math.Max(0, 1000 - (int)clock.ElapsedMilliseconds));
            names = Names(poller);

            // After 200 MB is sent, the download must report between 100 and 299 MB.
            Assert.Contains(names, n => Regex.IsMatch(n, "^Downloaded [12]\\d\\d megabytes$"));
            Assert.DoesNotContain("Junior pirate", names);
            Assert.DoesNotContain("Leecher!!", names);
        }

        [Fact]
        public void CpuGrantsANewPeakOnlyAndNotALowerLoadAfterIt()
        {
            var poller = new cpu();
            poller.GetAchivements();

            Stopwatch clock = Stopwatch.StartNew();
            // One busy loop per processor keeps every core loaded for about one second.
            Parallel.For(0, Environment.ProcessorCount, i =>
            {
                while (clock.ElapsedMilliseconds < 1000) { }
            });
            Assert.Matches("^Achieved \\d+% cpu usage$", Assert.Single(Names(poller)));

            // An idle second gives a lower load than the peak, so no grant should follow.
            Thread.Sleep(1000);
            Assert.Empty(Names(poller));
        }
    }
}
