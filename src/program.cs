/*
 * Polls the machine in an endless loop and turns its readings into named achievements worth
 * points. Main builds four pollers and reuses the same objects every round, because each one keeps
 * its own thresholds or seen names between calls. Each round it asks every poller for achievements
 * and keeps only names it has not seen before. For each new one it adds the score and shows a
 * popup program with the name for three seconds. Pollers may return the same name again; the name
 * dictionary in Main is what makes each one count once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace tool
{
    class network : poller
    {
        private int num;
        private PerformanceCounter[] performanceCounterSent;
        private PerformanceCounter[] performanceCounterReceived;
        /// <summary>
        /// Byte total that the running sum must pass before a new megabyte count is reported; it
        /// starts at 1 MB and is raised past each reported value.
        /// </summary>
        private long download_usage = 1024 * 1024;
        private long upload_usage = 1024 * 1024;
        /// <summary>
        /// Running sums of the per-interface rate readings, added to on each poll and never reset.
        /// </summary>
        private float downloaded;
        private float uploaded;

        public network()
        {
            // Each network interface instance gets one sent counter and one received counter, at
            // the same index in the two arrays.
            PerformanceCounterCategory performanceCounterCategory = new PerformanceCounterCategory("Network Interface");

            num = performanceCounterCategory.GetInstanceNames().Count();

            performanceCounterSent = new PerformanceCounter[num];
            performanceCounterReceived = new PerformanceCounter[num];

            for (int i = 0; i < num; i++)
            {
                string instance = performanceCounterCategory.GetInstanceNames()[i];

                performanceCounterSent[i] = new PerformanceCounter("Network Interface", "Bytes Sent/sec", instance);
                performanceCounterReceived[i] = new PerformanceCounter("Network Interface", "Bytes Received/sec", instance);
            }

            downloaded = 0.0f;
            uploaded = 0.0f;
        }

        public List<achivement> GetAchivements()
        {
            List<achivement> achiv = new List<achivement>();

            // Each call adds the current bytes-per-second reading of every interface to the
            // running totals.
            for (int i = 0; i < performanceCounterReceived.Count(); i++)
            {
                downloaded += performanceCounterReceived[i].NextValue();
                uploaded += performanceCounterSent[i].NextValue();
            }

            if (downloaded > download_usage)
            {
                // Truncates to whole megabytes and raises the threshold to the next megabyte up.
                // For example, 3.5 MB downloaded reports 3 megabytes and sets the threshold to 4
                // MB, so the next report needs more than 4 MB.
                long download_MB = (long)downloaded / (1024 * 1024);
                achiv.Add(new achivement(GetType(), "Downloaded " + download_MB + " megabytes", 10));

                download_usage = download_MB * 1024 * 1024 + (1024 * 1024);
            }

            if (uploaded > upload_usage)
            {
                long upload_MB = (long)uploaded / (1024 * 1024);
                achiv.Add(new achivement(GetType(), "Uploaded " + upload_MB + " megabytes", 10));

                upload_usage = upload_MB * 1024 * 1024 + (1024 * 1024);
            }

            // These titles test the threshold, not the running total. Once the threshold passes a
            // limit they are returned on every later call, and Main ignores the repeats by name.
            if (download_usage > 5 * 1024 * 1024)
            {
                achiv.Add(new achivement(GetType(), "Downloader", 10));
            }

            if (download_usage > 500 * 1024 * 1024)
            {
                achiv.Add(new achivement(GetType(), "Sea captain", 10));
            }

            if (download_usage > 1000 * 1024 * 1024)
            {
                achiv.Add(new achivement(GetType(), "Pirate", 10));
            }

            if (upload_usage > 150 * 1024 * 1024)
            {
                achiv.Add(new achivement(GetType(), "Seeder", 10));
            }

            if (upload_usage > 750 * 1024 * 1024)
            {
                achiv.Add(new achivement(GetType(), "Server", 10));
            }

            // Ratio titles also use the thresholds. A 60 MB download threshold against a 10 MB
            // upload threshold passes the three-times test and the 50 MB floor, giving Junior
            // pirate. It does not give Leecher!!, since 60 is not above ten times 10.
            if (download_usage > upload_usage * 3 && download_usage > 50 * 1024 * 1024)
            {
                achiv.Add(new achivement(GetType(), "Junior pirate", 10));
            }

            if (download_usage > upload_usage * 10 && download_usage > 100 * 1024 * 1024)
            {
                achiv.Add(new achivement(GetType(), "Leecher!!", 10));
            }

            return achiv;
        }
    }

    class cpu : poller
    {
        private PerformanceCounter ramCounter;
        private PerformanceCounter cpuCounter;
        /// <summary>
        /// Highest CPU reading reported so far; starting at 1 means a reading must truncate to at
        /// least 2 percent to count.
        /// </summary>
        private float maxcpu = 1.0f;

        public cpu()
        {
            cpuCounter = new PerformanceCounter();
            cpuCounter.CategoryName = "Processor";
            cpuCounter.CounterName = "% Processor Time";
            cpuCounter.InstanceName = "_Total";

            ramCounter = new PerformanceCounter("Memory", "Available MBytes");
        }

        public List<achivement> GetAchivements()
        {
            List<achivement> achiv = new List<achivement>();

            float used = cpuCounter.NextValue();

            // The truncated reading is compared with the stored float. A reading of 37.8 reports
            // "Achieved 37% cpu usage" and stores 37.8. A later 37.9 truncates to 37 and reports
            // nothing, so only 38 or more gives a new report.
            if ((int)used > maxcpu)
            {
                achiv.Add(new achivement(GetType(), "Achieved " + (int)used + "% cpu usage", 10));

                maxcpu = used;
            }

            return achiv;
        }
    }

    class processes : poller
    {
        /// <summary>
        /// Process names seen so far; it stays null until the first call fills it.
        /// </summary>
        private HashSet<string> started = null;

        public List<achivement> GetAchivements()
        {
            List<achivement> achiv = new List<achivement>();

            Process[] processlist = Process.GetProcesses();

            // The first call records every name already running, so the loop below finds them all
            // known and reports none of them.
            if (started == null)
            {
                started = new HashSet<string>();

                for (int i = 0; i < processlist.Length; i++)
                {
                    try
                    {
                        started.Add(processlist[i].ProcessName);
                    }
                    catch (InvalidOperationException)
                    {
                        // The process exited after the list was taken, so its name is gone.
                    }
                }

            }

            for (int i = 0; i < processlist.Length; i++)
            {
                try
                {
                    // Keyed by name, not process id, so a program that restarts, or a second copy
                    // of it, is not reported again.
                    if (!started.Contains(processlist[i].ProcessName))
                    {
                        started.Add(processlist[i].ProcessName);

                        achiv.Add(new achivement(GetType(), "Started " + processlist[i].ProcessName, 10));
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process exited after the list was taken, so its name is gone.
                }
            }

            return achiv;
        }
    }

    /// <summary>
    /// Result of a poll; Main uses name as the unique key and adds score to the total.
    /// </summary>
    class achivement
    {
        private Type creator;
        public int score;
        private String _name;
        public String name
        {
            get { return _name; }
            set { _name = value; }
        }

        public achivement(Type t, String n, int s)
        {
            creator = t;
            name = n;
            score = s;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            // Achievements already granted, keyed by name; a name returned again by any poller is
            // skipped.
            Dictionary<String, achivement> dict = new Dictionary<string, achivement>();

            List<poller> pollers = new List<poller>();

            // This order sets the polling order within a round; the network and cpu pollers create
            // their counters in their constructors.
            pollers.Add(new processes());
            pollers.Add(new memory());
            pollers.Add(new network());
            pollers.Add(new cpu());

            int total_score = 0;

            while (true)
            {
                for (int i = 0; i < pollers.Count; i++)
                {
                    List<achivement> achivs = pollers[i].GetAchivements();

                    for (int j = 0; j < achivs.Count; j++)
                    {
                        if (!dict.ContainsKey(achivs[j].name))
                        {
                            total_score += achivs[j].score;
                            dict.Add(achivs[j].name, achivs[j]);

                            Console.WriteLine();

                            Process process = new Process();
                            process.StartInfo.FileName = "WpfApplication1.exe";
                            // The name is wrapped in double quotes so the popup receives it as one
                            // argument even when it contains spaces.
                            process.StartInfo.Arguments = "\"" + achivs[j].name + "\"";
                            process.Start();

                            // The loop blocks here, so each new achievement delays all polling by
                            // three seconds before the popup is closed.
                            Thread.Sleep(3000);

                            // The popup may have been closed, or have exited, in the meantime.
                            if (!process.HasExited)
                            {
                                process.Kill();
                            }
                            process.Dispose();
                        }
                    }
                }

                // One-second pause between rounds.
                Thread.Sleep(1000);
            }
        }
    }
   
    class memory : poller
    {
        /// <summary>
        /// Starts at 512 MB; after each report it becomes the reported whole megabytes plus 10 MB.
        /// </summary>
        private long topmemory = 512 * 1024 * 1024;

        public List<achivement> GetAchivements()
        {
            List<achivement> achiv = new List<achivement>();

            Process[] processlist = Process.GetProcesses();

            long usedmemory = 0;

            for (int i = 0; i < processlist.Length; i++)
            {
                // Sums the private memory of every running process.
                usedmemory += processlist[i].PrivateMemorySize64;
            }

            if (usedmemory > topmemory)
            {
                long memMB = usedmemory / (1024 * 1024);

                achiv.Add(new achivement(GetType(), "Used " + memMB + " megabytes memory", 10));

                // For example, 1536.4 MB reports "Used 1536 megabytes memory" and sets the
                // threshold to 1546 MB, so total memory must pass that value before the next
                // report.
                topmemory = memMB * 1024 * 1024 + (10 * 1024 * 1024);
            }

            return achiv;
        }
    }

    /// <summary>
    /// Each call returns the achievements for the current poll; repeats are allowed because Main
    /// removes duplicates by name.
    /// </summary>
    interface poller
    {
        List<achivement> GetAchivements();
    }
}
