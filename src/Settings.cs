/*
 * Holds the sampling interval, log folder and save flag that Monitor reads; the public constructor
 * and properties let XmlSerializer load it, and SysMonDefault gives 30 seconds with saving on.
 */
using System;
using System.Xml.Serialization;

namespace Jalrerel.Monitor {
    [Serializable()]
    public class Settings {

        public Settings() {
            Interval = 0;
            LogPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Jalrerel";
            SaveLog = false;
        }

        /// <summary>
        /// Seconds between snapshots; Monitor adds 700 ms, so 0 gives a 700 ms period.
        /// </summary>
        public int Interval { get; set; }

        public string LogPath { get; set; }

        public bool SaveLog { get; set; }

        /// <summary>
        /// ottiene le impostazioni predefinite di sysmon
        /// </summary>
        public static Settings SysMonDefault {
            get {
                Settings sysMonSettings = new Settings();
                sysMonSettings.Interval = 30;
                sysMonSettings.SaveLog = true;
                return sysMonSettings;
            }
        }
    }
}
