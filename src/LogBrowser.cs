using System;
using System.Collections.Generic;
using System.IO;

namespace Jalrerel.Monitor {
    /// <summary>
    /// Permette di sfogliare i log salvati su disco
    /// </summary>
    public class LogBrowser {
        /// <summary>
        /// Costruttore privato per evitare la creazione di oggetti di questa classe
        /// </summary>
        private LogBrowser() {

        }

        /// <summary>
        /// Ottiene la lista dei log
        /// </summary>
        /// <param name="logPath">percorso dei log</param>
        /// <returns>lista dei log trovati</returns>
        public static List<Model.Log> GetLogs(string logPath) {
            List<Model.Log> logs = new List<Model.Log>();
            if (Directory.Exists(logPath)) {
                foreach (string f in Directory.GetFiles(logPath)) {
                    // Only the file name is used: the timestamp is the minute count in the name
                    // multiplied by ticks per minute, and the returned logs have empty snapshot
                    // lists.
                    using (FileStream fs = File.OpenRead(f)) {
                        Model.Log l = new Model.Log();
                        l.Snapshots = new List<Model.Snapshot>();
                        // Any file in the folder whose name, after removing "sys" and "proc", is not a
                        // number makes long.Parse throw and stops the whole listing.
                        l.TimeStamp = new DateTime(TimeSpan.TicksPerMinute * long.Parse(Path.GetFileNameWithoutExtension(f).Replace("sys", string.Empty).Replace("proc", string.Empty)));
                        logs.Add(l);
                    }
                }
            }
            return logs;
        }

        /// <summary>
        /// Elimina tutti i log nel percorso logPath
        /// </summary>
        /// <param name="logPath">percorso dei log</param>
        public static void DeleteLogs(string logPath) {
            // Every file is still attempted; one exception is thrown at the end if any delete
            // failed.
            bool hasErrors = false;
            if (Directory.Exists(logPath)) {
                foreach (string f in Directory.GetFiles(logPath)) {
                    try {
                        File.Delete(f);
                    }
                    catch (Exception) { hasErrors = true; }
                }
            }
            if (hasErrors)
                throw new Exception("Impossibile eliminare alcuni file");
        }

        /// <summary>
        /// carica gli snapshot di uno specifico log
        /// </summary>
        /// <param name="logPath">percorso dei log</param>
        /// <param name="timeStamp">timestamp del log</param>
        /// <returns>log contenente gli snapshot</returns>
        public static Model.Log LoadSnapshots(string logPath, DateTime timeStamp) {
            // Must match Monitor.GetLogFileName: the timestamp becomes whole minutes, so any time
            // within that minute finds the same file.
            string fName = (timeStamp.Ticks / TimeSpan.TicksPerMinute).ToString() + ".lix";
            using (FileStream fs = File.OpenRead(logPath + '\\' + fName))
                return Monitor.Load(fs);
        }

        /// <summary>
        /// Classe per i tag degli snapshot
        /// </summary>
        public class SnapshotTag {
            private DateTime _snapshotDateTime;
            private DateTime _logDateTime;

            /// <summary>
            /// Crea un tag da uno snapshot
            /// </summary>
            public SnapshotTag(Model.Snapshot s, Model.Log l) {
                _snapshotDateTime = s.TimeStamp;
                _logDateTime = l.TimeStamp;
            }

            /// <summary>
            /// Crea un tag dalle due date
            /// </summary>
            /// <param name="sdt">Data dello snapshot</param>
            /// <param name="ldt">Data del log</param>
            public SnapshotTag(DateTime sdt, DateTime ldt) {
                _snapshotDateTime = sdt;
                _logDateTime = ldt;
            }

            /// <summary>
            /// Ottiene lo snapshot associato al log
            /// </summary>
            /// <param name="logPath">Percosoro dei log</param>
            /// <returns>Snapshot trovato</returns>
            public Model.Snapshot LoadSnapshot(string logPath) {
                Model.Log l = LoadSnapshots(logPath, _logDateTime);
                foreach (Model.Snapshot s in l.Snapshots) {
                    // Exact DateTime match; null when no snapshot in the log has that time.
                    if (s.TimeStamp.Equals(_snapshotDateTime))
                        return s;
                }
                return null;
            }

        }
    }
}
