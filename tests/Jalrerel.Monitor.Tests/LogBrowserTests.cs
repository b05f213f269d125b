/*
 * Checks LogBrowser on a temporary directory holding two .lix files named by minute count. It
 * covers listing, loading by time, lookup through SnapshotTag and deletion.
 */
using System;
using System.IO;
using Jalrerel.Monitor.Model;
using Xunit;

namespace Jalrerel.Monitor.Tests {
    public class LogBrowserTests {
        [Fact]
        public void ListsLoadsFindsAndDeletesLogs() {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // The 15 seconds put t inside a minute, so the listing is expected to report the start
            // of that minute rather than t.
            DateTime t = new DateTime(2026, 12, 13, 10, 20, 0).AddSeconds(15);
            Log log = new Log() { TimeStamp = t };
            Snapshot saved = LogTests.MakeSnapshot(t, 5);
            log.Snapshots.Add(saved);
            File.WriteAllBytes(Path.Combine(dir, Monitor.GetTotalMinutes(t) + ".lix"), LogTests.SaveToBytes(log));
            File.WriteAllBytes(Path.Combine(dir, Monitor.GetTotalMinutes(t.AddMinutes(1)) + ".lix"), LogTests.SaveToBytes(new Log()));

            var logs = LogBrowser.GetLogs(dir);
            Assert.Equal(2, logs.Count);
            Assert.Contains(logs, l => l.TimeStamp == new DateTime(2026, 12, 13, 10, 20, 0));
            Assert.Contains(logs, l => l.TimeStamp == new DateTime(2026, 12, 13, 10, 21, 0));

            // t plus 40 seconds is still in the same minute, so this loads the first file with its
            // one snapshot.
            Log loaded = LogBrowser.LoadSnapshots(dir, t.AddSeconds(40));
            Assert.Single(loaded.Snapshots);
            Assert.Equal(t, new LogBrowser.SnapshotTag(saved, log).LoadSnapshot(dir).TimeStamp);
            // A tag one second away from the saved snapshot yields null rather than an exception.
            Assert.Null(new LogBrowser.SnapshotTag(t.AddSeconds(1), t).LoadSnapshot(dir));

            LogBrowser.DeleteLogs(dir);
            Assert.Empty(Directory.GetFiles(dir));
            Directory.Delete(dir);
            // A directory that no longer exists gives an empty list.
            Assert.Empty(LogBrowser.GetLogs(dir));
        }
    }
}
