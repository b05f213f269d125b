/*
 * Round-trips a Log through Monitor.Save and Monitor.Load in memory. It also provides MakeSnapshot
 * and SaveToBytes as helpers for the other test classes. MakeSnapshot adds one System entity and
 * then one Process entity, so positions 0 and 1 of Observations are fixed and their values known:
 * system memory 40.5, process cpu 3.0.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Jalrerel.Monitor.Model;
using Xunit;

namespace Jalrerel.Monitor.Tests {
    public class LogTests {
        internal static Snapshot MakeSnapshot(DateTime time, double cpu) {
            Snapshot s = new Snapshot() { TimeStamp = time };
            Entity system = new Entity() { ID = "host", Name = "host", Type = EntityType.System };
            system.Properties.Add("cpu", cpu);
            system.Properties.Add("memory", 40.5);
            Entity process = new Entity() { ID = "7", Name = "proc", Type = EntityType.Process };
            process.Properties.Add("cpu", 3.0);
            process.Properties.Add("memory", 1.0);
            process.Properties.Add("startTime", time.AddHours(-1));
            s.Observations.Add(system);
            s.Observations.Add(process);
            return s;
        }

        /// <summary>
        /// MemoryStream.ToArray copies the whole buffer whatever the stream position, so no rewind
        /// is needed after Save.
        /// </summary>
        internal static byte[] SaveToBytes(Log log) {
            MemoryStream ms = new MemoryStream();
            Monitor.Save(ms, log);
            return ms.ToArray();
        }

        [Fact]
        public void SaveThenLoadGivesBackTheLog() {
            DateTime t = DateTime.Now;
            Log log = new Log() { TimeStamp = t };
            log.Snapshots.Add(MakeSnapshot(t, 12.5));
            // The second snapshot is 12345 ticks later, which checks that timestamps survive below
            // millisecond precision.
            log.Snapshots.Add(MakeSnapshot(t.AddTicks(12345), 80.25));

            Log loaded = Monitor.Load(new MemoryStream(SaveToBytes(log)));

            Assert.Equal(t, loaded.TimeStamp);
            Assert.Equal(2, loaded.Snapshots.Count);
            Assert.Equal(t.AddTicks(12345), loaded.Snapshots[1].TimeStamp);
            Assert.Equal(80.25, loaded.Snapshots[1].Get(EntityType.System, 0, "cpu"));
            Assert.Equal(40.5, loaded.Snapshots[1].Get(EntityType.System, 0, "memory"));
            Entity process = loaded.Snapshots[1].Observations[1];
            Assert.Equal(EntityType.Process, process.Type);
            Assert.Equal("7", process.ID);
            Assert.Equal(3.0, process.Properties["cpu"]);
            // startTime holds a DateTime, so this checks that non-numeric property values
            // round-trip as well.
            Assert.Equal(t.AddTicks(12345).AddHours(-1), process.Properties["startTime"]);
        }

        [Fact]
        public void LoadRefusesATypeOutsideTheBinder() {
            Log log = new Log();
            Snapshot s = MakeSnapshot(DateTime.Now, 1);
            // A System.Version is stored as a property value. Save is expected to succeed, while
            // Load must reject it with a SerializationException.
            s.Observations[0].Properties.Add("version", new Version(1, 2));
            log.Snapshots.Add(s);
            byte[] bytes = SaveToBytes(log);

            Assert.Throws<SerializationException>(() => Monitor.Load(new MemoryStream(bytes)));
        }
    }
}
