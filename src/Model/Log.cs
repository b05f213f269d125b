using System;
using System.Collections.Generic;

namespace Jalrerel.Monitor.Model {
    /// <summary>
    /// Log di più snapshot
    /// </summary>
    [Serializable()]
    public class Log {

        /// <summary>
        /// Crea un nuovo log dell'ora attuale
        /// </summary>
        public Log() {
            // Monitor_Ticks overwrites this with the time it saved the log, and LogBrowser with
            // the time taken from the file name.
            TimeStamp = DateTime.Now;
            Snapshots = new List<Snapshot>();
        }

        /// <summary>
        /// Ottiene o imposta la data e l'ora del log
        /// </summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// ottiene o imposta la lista di snapshot del log
        /// </summary>
        public List<Snapshot> Snapshots { get; set; }
    }
}
