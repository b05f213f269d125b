/*
 * Points XDG_DATA_HOME at an empty temp directory to check LoadSysMonSettings. With no file it
 * must give the defaults, Interval 30 and SaveLog true. Once JalrerelSysMon.xml is written there
 * by XmlSerializer, it must read that file's values instead.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace Jalrerel.Monitor.Tests {
    public class SettingsTests {
        [Fact]
        public void LoadSysMonSettingsReadsTheFileOrGivesDefaults() {
            string home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // The variable is process-wide, so the finally block restores the earlier value even
            // if an assertion fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            try {
                Settings defaults = Monitor.LoadSysMonSettings();
                Assert.Equal(30, defaults.Interval);
                Assert.True(defaults.SaveLog);

                using (FileStream fs = File.Create(Path.Combine(dir, "JalrerelSysMon.xml"))) {
                    new XmlSerializer(typeof(Settings)).Serialize(fs, new Settings() { Interval = 2, LogPath = "/tmp/logs", SaveLog = false });
                }
                Settings read = Monitor.LoadSysMonSettings();
                Assert.Equal(2, read.Interval);
                Assert.Equal("/tmp/logs", read.LogPath);
                Assert.False(read.SaveLog);
            }
            finally {
                // If the variable was unset before, passing null removes it again.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
                Directory.Delete(dir, true);
            }
        }
    }
}
