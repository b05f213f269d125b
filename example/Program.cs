/*
 * Runs a console monitor with the SysMon settings. Each SnapshotChanged prints the system cpu and
 * memory and the number of process observations. Enter stops it, and then each saved log is listed
 * with its snapshot count.
 */
using System;
using Jalrerel.Monitor.Model;

namespace Jalrerel.Monitor.Example {
    /// <summary>
    /// Avvia il monitor con le impostazioni di SysMon, stampa ogni snapshot e, all'arresto, i log salvati
    /// </summary>
    public class Program {
        public static void Main() {
            Monitor monitor = new Monitor();
            // The same Settings object later supplies LogPath for the log listing after Stop.
            monitor.Settings = Monitor.LoadSysMonSettings();
            monitor.SnapshotChanged += (sender, e) => {
                Snapshot s = monitor.CurrentSnapshot;
                // Counts only Process observations. The system entity is read on its own through
                // Get with type index 0.
                int processes = s.Observations.FindAll(o => o.Type == EntityType.Process).Count;
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss}  cpu {1:0.0}%  memory {2:0.0}%  processes {3}",
                    s.TimeStamp, s.Get(EntityType.System, 0, "cpu"), s.Get(EntityType.System, 0, "memory"), processes);
            };
            monitor.Start();
            // Blocks the main thread until a line is read; Stop and the log listing follow only
            // then.
            Console.ReadLine();
            monitor.Stop();
            foreach (Log log in LogBrowser.GetLogs(monitor.Settings.LogPath)) {
                Console.WriteLine("log {0:yyyy-MM-dd HH:mm}: {1} snapshots", log.TimeStamp,
                    LogBrowser.LoadSnapshots(monitor.Settings.LogPath, log.TimeStamp).Snapshots.Count);
            }
        }
    }
}
