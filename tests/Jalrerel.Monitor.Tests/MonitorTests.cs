/*
 * Exercises a live Monitor against the local machine and /proc. It checks what TakeSnapshot
 * returns, that system cpu is measured between two snapshots, that Start raises SnapshotChanged
 * and writes a loadable log, and the ProcessCPUUtil helpers. Burn keeps the CPU busy for real time
 * so that the usage counters advance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Jalrerel.Monitor.Model;
using Xunit;

namespace Jalrerel.Monitor.Tests {
    public class MonitorTests {
        private static void Burn(TimeSpan time) {
            Stopwatch watch = Stopwatch.StartNew();
            // Busy-waits instead of sleeping, so the process actually consumes CPU time.
            while (watch.Elapsed < time) { }
        }

        [Fact]
        public void TakeSnapshotGivesTheSystemThenProcesses() {
            Monitor monitor = new Monitor();
            // On a fresh Monitor the first snapshot is expected to hold only the system entity.
            // Processes are looked for in the second snapshot.
            Entity system = Assert.Single(monitor.TakeSnapshot().Observations);
            Assert.Equal(EntityType.System, system.Type);
            Assert.Equal(Environment.MachineName, system.Name);
            Assert.InRange((double)system.Properties["cpu"], 0, 100);
            Assert.InRange((double)system.Properties["memory"], double.Epsilon, 100);

            Process own = Process.GetCurrentProcess();
            Entity process = monitor.TakeSnapshot().Observations.Find(e => e.Type == EntityType.Process && e.ID == own.Id.ToString());
            Assert.NotNull(process);
            Assert.IsType<double>(process.Properties["cpu"]);
            Assert.IsType<double>(process.Properties["memory"]);
            Assert.InRange((DateTime)process.Properties["startTime"], own.StartTime.AddSeconds(-3), own.StartTime.AddSeconds(3));
        }

        [Fact]
        public void SystemCpuIsMeasured() {
            Monitor monitor = new Monitor();
            // The first call sets a baseline. Only the second, after one second of burning, is
            // asserted to show cpu above zero.
            monitor.TakeSnapshot();
            Burn(TimeSpan.FromSeconds(1));
            Assert.True((double)monitor.TakeSnapshot().Get(EntityType.System, 0, "cpu") > 0);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartRaisesSnapshotChangedAndSavesTheLog(bool corruptLogs) {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Writes unreadable .lix files for this minute and the next, so the run must still
            // save a loadable log alongside them.
            if (corruptLogs) {
                Directory.CreateDirectory(dir);
                long minute = Monitor.GetTotalMinutes(DateTime.Now);
                for (long m = minute; m < minute + 2; m++)
                    File.WriteAllText(Path.Combine(dir, m + ".lix"), "not a log");
            }
            // SaveLog with LogPath set to the temp directory is what lets the loop below find the
            // seen snapshot on disk.
            Monitor monitor = new Monitor() { Settings = new Settings() { Interval = 0, SaveLog = true, LogPath = dir } };
            Snapshot seen = null;
            bool runningSeen = false;
            monitor.SnapshotChanged += (sender, e) => {
                // Only the first event is recorded, capturing whether Running was already true
                // inside the handler.
                if (seen == null) {
                    runningSeen = monitor.Running;
                    seen = monitor.CurrentSnapshot;
                }
            };
            monitor.Start();
            Stopwatch watch = Stopwatch.StartNew();
            bool saved = false;
            // Polls every 100 ms, for at most 60 seconds, until some log in the directory holds a
            // snapshot with the first seen timestamp.
            while (!saved && watch.Elapsed < TimeSpan.FromSeconds(60)) {
                Thread.Sleep(100);
                // A log being written, or the untouched corrupt one of the next minute, does not load yet.
                saved = seen != null && LogBrowser.GetLogs(dir).Exists(l => {
                    try {
                        return LogBrowser.LoadSnapshots(dir, l.TimeStamp).Snapshots.Exists(s => s.TimeStamp == seen.TimeStamp);
                    }
                    catch (Exception) { return false; }
                });
            }
            monitor.Stop();

            Assert.True(runningSeen);
            Assert.True(saved);
            Assert.False(monitor.Running);
        }

        [Fact]
        public void ProcessTimesComeFromTheProcessOrTheBoot() {
            double uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
            DateTime boot = DateTime.Now.AddSeconds(-uptime);
            // int.MaxValue is used as a pid with no process. GetStartTime is expected to fall back
            // to the boot time, within two seconds.
            Assert.InRange(ProcessCPUUtil.GetStartTime(int.MaxValue), boot.AddSeconds(-2), boot.AddSeconds(2));

            int pid = Process.GetCurrentProcess().Id;
            // The tick count of this process must grow after half a second of burning.
            long before = ProcessCPUUtil.GetTickCount(pid);
            Burn(TimeSpan.FromSeconds(0.5));
            Assert.True(ProcessCPUUtil.GetTickCount(pid) > before);
        }
    }
}
