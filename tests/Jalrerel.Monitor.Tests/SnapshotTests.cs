/*
 * Checks that Snapshot.Get indexes entities per type, and that SystemUsageComparer orders
 * snapshots by a system property in both directions.
 */
using System;
using System.Collections.Generic;
using Jalrerel.Monitor.Model;
using Xunit;

namespace Jalrerel.Monitor.Tests {
    public class SnapshotTests {
        [Fact]
        public void GetCountsOnlyEntitiesOfTheAskedType() {
            Snapshot s = LogTests.MakeSnapshot(DateTime.Now, 9);
            Entity second = new Entity() { Type = EntityType.Process };
            second.Properties.Add("cpu", 4.0);
            // A process inserted at position 0 shows that Get counts only entities of the asked
            // type. System index 0 still finds the system entity, now at list position 1, and
            // process index 1 reaches the original process with cpu 3.0.
            s.Observations.Insert(0, second);

            Assert.Equal(9.0, s.Get(EntityType.System, 0, "cpu"));
            Assert.Equal(4.0, s.Get(EntityType.Process, 0, "cpu"));
            Assert.Equal(3.0, s.Get(EntityType.Process, 1, "cpu"));
            // There is only one system entity, so index 1 gives null rather than an exception.
            Assert.Null(s.Get(EntityType.System, 1, "cpu"));
        }

        [Fact]
        public void SystemUsageComparerSortsBothWays() {
            DateTime t = DateTime.Now;
            List<Snapshot> list = new List<Snapshot> { LogTests.MakeSnapshot(t, 50), LogTests.MakeSnapshot(t, 7), LogTests.MakeSnapshot(t, 90) };
            Snapshot.SystemUsageComparer comparer = new Snapshot.SystemUsageComparer() { PropertyName = "cpu" };

            list.Sort(comparer);
            Assert.Equal(new object[] { 7.0, 50.0, 90.0 }, list.ConvertAll(s => s.Get(EntityType.System, 0, "cpu")));
            // Setting Reversed turns the same comparer instance into a descending one.
            comparer.Reversed = true;
            list.Sort(comparer);
            Assert.Equal(new object[] { 90.0, 50.0, 7.0 }, list.ConvertAll(s => s.Get(EntityType.System, 0, "cpu")));
        }
    }
}
