/*
 * Samples the machine's memory and CPU use and each process's CPU share, memory and start time
 * into Snapshot objects, and can append them to compressed per-minute log files. Start takes a
 * first snapshot only to record per-process CPU-time baselines, then arms a one-shot timer. Each
 * Monitor_Ticks call takes a snapshot, raises SnapshotChanged, optionally rewrites the log file
 * for the current minute, and arms a new timer. Save and Load pair BinaryFormatter with
 * DeflateStream, and Load accepts only the types LogBinder allows. ProcessCPUUtil reads process
 * times through kernel32's GetProcessTimes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.VisualBasic.Devices;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml.Serialization;
using System.IO;
using System.IO.Compression;
using Jalrerel.Monitor.Model;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Jalrerel.Monitor {
    /******************************************************
            * MONITOR
            * *************************************************/
    /* funzionalità per registrare lo stato della macchina */

    /// <summary>
    /// Classe Monitor
    /// </summary>
    public class Monitor {
        private PerformanceCounter _cpuCounter;
        /// <summary>
        /// Maps a process id to its kernel plus user CPU time, as read by
        /// ProcessCPUUtil.GetTickCount, at the end of the previous TakeSnapshot; a new empty
        /// dictionary is put here by Start.
        /// </summary>
        private Dictionary<int, long> _lastProcessCPUTimes = new Dictionary<int, long>();
        private EventHandler _snapshotChanged;
        /// <summary>
        /// DateTime.Now.Ticks at the end of the previous TakeSnapshot, the wall-clock base for
        /// per-process CPU shares; it is only used once the baseline dictionary has entries, so the
        /// zero set by Start is never divided by.
        /// </summary>
        private long _lastCheck;
        /// <summary>
        /// Ids of processes that could not be read in this pass; they are removed after the loop
        /// rather than during it.
        /// </summary>
        private List<int> _removalList = new List<int>();
        private Settings _settings;
        private Snapshot _snapshot;
        private Timer _timer;
        private bool _running;

        /// <summary>
        /// Costruttore
        /// </summary>
        public Monitor() {
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            Settings = new Settings();
            CurrentSnapshot = null;
            Running = false;
        }

        /// <summary>
        /// ottiene o imposta le impostazioni del monitor
        /// </summary>
        public Settings Settings {
            get { return _settings; }
            set { _settings = value; }
        }

        /// <summary>
        /// Ottiene o imposta lo snapshot corrente del monitor
        /// </summary>
        public Snapshot CurrentSnapshot {
            get { return _snapshot; }
            set { _snapshot = value; }
        }

        /// <summary>
        /// Occorre quando lo snapshot viene aggiornato
        /// </summary>
        public event EventHandler SnapshotChanged {
            // Synchronized on instance members locks on the Monitor object, the same lock used by
            // Start, Stop and the lock block in Monitor_Ticks.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _snapshotChanged += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _snapshotChanged -= value; }
        }

        private System.Threading.Timer Timer {
            get { return _timer; }
            set { _timer = value; }
        }

        /// <summary>
        /// Ottiene lo stato del monitor
        /// </summary>
        public bool Running {
            get { return _running; }
            private set { _running = value; }
        }

        public static long GetTotalMinutes(DateTime dt) {
            // Whole minutes since 0001-01-01, so every snapshot taken in the same clock minute maps
            // to the same value and the same file.
            return dt.Ticks / TimeSpan.TicksPerMinute;
        }

        /// <summary>
        /// Builds a name such as LogPath plus "\" plus "1066000000.lix", the same minute-count name
        /// that LogBrowser.LoadSnapshots looks for.
        /// </summary>
        private string GetLogFileName(DateTime dt) {
            return Settings.LogPath + Path.DirectorySeparatorChar + GetTotalMinutes(dt).ToString() + ".lix";
        }

        /// <summary>
        /// Ottiene le impostazioni di SysMon
        /// </summary>
        public static Settings LoadSysMonSettings() {
            // Interval 30 and SaveLog true apply only when no JalrerelSysMon.xml exists; a file
            // that does exist replaces them wholly.
            Settings settings = Settings.SysMonDefault;
            string p = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (File.Exists(p + "\\JalrerelSysMon.xml")) {
                XmlSerializer s = new XmlSerializer(typeof(Settings));
                using (FileStream fs = File.OpenRead(p + "\\JalrerelSysMon.xml"))
                    settings = (Settings)s.Deserialize(fs);
            }
            return settings;
        }

        /// <summary>
        /// Salva un oggetto table di uno snapshot in un flusso di memoria
        /// </summary>
        /// <param name="writer">flusso in cui scrivere gli snapshot</param>
        /// <param name="s">snapshot da salvare</param>
        public static void Save(Stream writer, Log s) {
            // The DeflateStream is created without leaveOpen, so closing it flushes the last
            // compressed block and also closes writer.
            DeflateStream dStream = new DeflateStream(writer, CompressionMode.Compress);
            BinaryFormatter formatter = new BinaryFormatter();
            // Simple style writes assembly names without version data; LogBinder retries such
            // names by simple name when reading.
            formatter.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            formatter.Serialize(dStream, s);
            dStream.Close();
        }

        /// <summary>
        /// Carica un log dallo stream
        /// </summary>
        /// <param name="reader">stream di lettura</param>
        public static Log Load(Stream reader) {
            DeflateStream cs = new DeflateStream(reader, CompressionMode.Decompress);
            BinaryFormatter s = new BinaryFormatter();
            s.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            // The binder runs on every type name in the stream before an object is built, so a log
            // naming any other type fails with SerializationException.
            s.Binder = new LogBinder();
            Log l = (Log)s.Deserialize(cs);
            cs.Close();
            return l;
        }

        /// <summary>
        /// Limita i tipi che possono essere letti da un log
        /// </summary>
        private sealed class LogBinder : SerializationBinder {
            private static readonly string[] AllowedPrefixes = {
                "Jalrerel.Monitor.Model.", "NETXPF.Library.", "System.Collections.Generic."
            };

            private static readonly string[] AllowedTypes = {
                "System.DateTime", "System.Double", "System.String", "System.OrdinalComparer", "System.CultureAwareComparer"
            };

            public override Type BindToType(string assemblyName, string typeName) {
                // The full assembly-qualified name is tried first; if that type cannot be found,
                // the lookup is retried with only the assembly's simple name.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null)
                    type = Type.GetType(typeName + ", " + new AssemblyName(assemblyName).Name, false);
                if (type == null || !IsAllowed(type))
                    throw new SerializationException("Tipo non consentito nel log: " + typeName);
                return type;
            }

            /// <summary>
            /// Checks arrays by element type and generic types by every argument and then their
            /// definition. For example, List&lt;Entity&gt; passes because Entity matches the model
            /// prefix and List`1 matches the collections prefix, while a type with an object
            /// argument fails.
            /// </summary>
            private static bool IsAllowed(Type type) {
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (type.IsGenericType) {
                    foreach (Type arg in type.GetGenericArguments()) {
                        if (!IsAllowed(arg))
                            return false;
                    }
                    type = type.GetGenericTypeDefinition();
                }
                string name = type.FullName;
                // FullName can be null, for example for a generic parameter, and such a type is
                // refused.
                if (name == null)
                    return false;
                foreach (string prefix in AllowedPrefixes) {
                    if (name.StartsWith(prefix, StringComparison.Ordinal))
                        return true;
                }
                return Array.IndexOf(AllowedTypes, name) >= 0;
            }
        }

        /// <summary>
        /// Avvia il monitor
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start() {
            if (!Running) {
                _lastCheck = 0;
                _lastProcessCPUTimes = new Dictionary<int, long>();
                // This first snapshot is not stored; it fills the CPU-time baselines and
                // _lastCheck so the first timed snapshot has a base for per-process CPU shares.
                TakeSnapshot();
                Running = true;
                // One-shot timer: with Interval 30 it fires after 30700 ms and never repeats by
                // itself; Monitor_Ticks arms the next one.
                Timer = new System.Threading.Timer(Monitor_Ticks, null, 700 + Settings.Interval * 1000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Arresta il monitor
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop() {
            if (Running) {
                // A callback already running can still finish; it sees Running false under the
                // lock and arms no new timer.
                Timer.Dispose();
                Running = false;
            }
        }

        public Snapshot TakeSnapshot() {
            Computer ci = new Computer();
            Snapshot snapshot = new Snapshot();
            Entity eMachine = new Entity();
            eMachine.ID = ci.Name;
            eMachine.Type = EntityType.System;
            eMachine.Name = ci.Name;
            snapshot.Observations.Add(eMachine);

            // Memory use as a percentage: with 8 GB total and 2 GB available, 6/8 gives 75.
            double tpm = ci.Info.TotalPhysicalMemory;
            double apm = ci.Info.AvailablePhysicalMemory;
            double ppm = tpm - apm;
            double tpmp = 100 * (ppm / tpm);
            eMachine.Properties.Add("memory", tpmp);
            // The counter was created and primed at the end of the previous call, so this reading
            // spans the time since then; it is disposed here and recreated below.
            double pCPU = _cpuCounter.NextValue();
            eMachine.Properties.Add("cpu", pCPU);
            _cpuCounter.Dispose();
            _removalList.Clear();

            // Only ids recorded last time are measured, so a process started since then gets just
            // a baseline now and appears from the next snapshot on.
            if (_lastProcessCPUTimes.Count > 0) {
                // The keys are copied because the loop assigns new values into the dictionary,
                // which would break enumerating its Keys directly.
                int[] keys = new int[_lastProcessCPUTimes.Keys.Count];
                _lastProcessCPUTimes.Keys.CopyTo(keys, 0);
                foreach (int pid in keys) {
                    Process process = null;
                    try {
                        process = Process.GetProcessById(pid);
                        string pName = process.ProcessName;
                        long pMemory = process.WorkingSet64;
                        process.Close();
                        long pLast = _lastProcessCPUTimes[pid];
                        long pCurrent = ProcessCPUUtil.GetTickCount(pid);
                        // Long integer arithmetic, truncated before the double division: 5,000,000
                        // ticks of CPU over 307,000,000 wall ticks gives 500,000,000 / 307,000,000
                        // = 1, then divided by 4 cores gives 0.25.
                        pCPU = (pCurrent - pLast) * 100 / (DateTime.Now.Ticks - _lastCheck);
                        pCPU /= Environment.ProcessorCount;
                        DateTime pStartTime = ProcessCPUUtil.GetStartTime(pid);
                        Entity e = new Entity() { Type = EntityType.Process, ID = pid.ToString(), Name = pName };
                        e.Properties.Add("cpu", pCPU);
                        // Integer percentage computed before the cast: 300 MB of 8 GB gives 3, not
                        // 3.66.
                        e.Properties.Add("memory", (double)((pMemory * 100) / (long)ci.Info.TotalPhysicalMemory));
                        e.Properties.Add("startTime", pStartTime);
                        snapshot.Observations.Add(e);
                        _lastProcessCPUTimes[pid] = pCurrent;

                    }
                    catch (ArgumentException) {
                        // GetProcessById throws ArgumentException when no process with that id is
                        // running.
                        _removalList.Add(pid);
                    }
                    catch (InvalidOperationException) {
                        // The process exited after GetProcessById found it, so its name or memory
                        // cannot be read; it is dropped as well.
                        process.Close();
                        _removalList.Add(pid);
                    }
                }
            }

            foreach (int pid in _removalList) {
                _lastProcessCPUTimes.Remove(pid);
            }

            foreach (Process p in Process.GetProcesses()) {
                int pid = p.Id;
                p.Close();
                // Id 0 is skipped, and only ids without a baseline are added, so existing
                // baselines keep the values written in the loop above.
                if (pid > 0 && !_lastProcessCPUTimes.ContainsKey(pid)) {
                    long pCurrent = ProcessCPUUtil.GetTickCount(pid);
                    _lastProcessCPUTimes.Add(pid, pCurrent);
                }
            }

            // Recreated and primed now so the next NextValue call measures from this point;
            // _lastCheck is set last, at the same point.
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            _cpuCounter.NextValue();
            _lastCheck = DateTime.Now.Ticks;
            return snapshot;
        }

        private void Monitor_Ticks(object state) {
            // Runs on a thread-pool thread, so SnapshotChanged handlers are called on that thread,
            // not on the thread that called Start.
            CurrentSnapshot = TakeSnapshot();
            if (_snapshotChanged != null)
                _snapshotChanged(this, EventArgs.Empty);
            if (Settings.SaveLog) {
                if (!Directory.Exists(Settings.LogPath))
                    Directory.CreateDirectory(Settings.LogPath);
                // The whole file for the current minute is read, the snapshot appended and the
                // file rewritten, so with Interval 30 a file usually ends up holding about two
                // snapshots.
                List<Snapshot> snapshots = new List<Snapshot>();
                DateTime now = DateTime.Now;
                string fileName = GetLogFileName(now);
                FileStream fs = null;
                if (File.Exists(fileName)) {
                    fs = File.OpenRead(fileName);
                    try {
                        snapshots = Monitor.Load(fs).Snapshots;
                    }
                    catch (Exception) {
                        // A corrupt or truncated log cannot be read; it is replaced by a new log
                        // that starts with this snapshot.
                    }
                    fs.Close();
                }
                snapshots.Add(CurrentSnapshot);
                // Up to four attempts with a 100 ms pause after each IOException; if all four
                // fail, this snapshot is not written to the file.
                for (int tries = 0; tries < 4; ++tries) {
                    try {
                        // The stream is closed even when Save fails, so the next try can open the
                        // file again.
                        using (fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                            Monitor.Save(fs, new Log() { Snapshots = snapshots, TimeStamp = now });
                    }
                    catch (IOException) {
                        Thread.Sleep(100);
                        continue;
                    }
                    break;
                }
            }
            // The timer that just fired is replaced by a new one-shot timer unless Stop was called
            // meanwhile; the lock Start and Stop hold keeps Stop from running between the check
            // and the new timer.
            lock (this) {
                Timer.Dispose();
                if (Running)
                    Timer = new System.Threading.Timer(Monitor_Ticks, null, 700 + Settings.Interval * 1000, Timeout.Infinite);
            }
        }
    }

    public class ProcessCPUUtil {

        static DateTime _bootTime = DateTime.MinValue;
        /// <summary>
        /// Returns kernel plus user CPU time in 100-ns ticks, or 0 when the process cannot be
        /// opened.
        /// </summary>
        public static long GetTickCount(int id) {
            int flags = NativeMethods.PROCESS_QUERY_INFORMATION;
            IntPtr hProcess = NativeMethods.OpenProcess(flags, false, id);
            long tickCount = 0L;
            if (!hProcess.Equals(NativeMethods.InvalidHandle) && !hProcess.Equals(IntPtr.Zero)) {
                ProcessTimes pts = new ProcessTimes();
                FILETIME fet;
                FILETIME fex;
                FILETIME fekt;
                FILETIME feut;
                if (NativeMethods.GetProcessTimes(hProcess, out fet, out fex, out fekt, out feut)) {
                    pts.RawCreationTime = fet;
                    pts.RawExitTime = fex;
                    pts.RawKernelTime = fekt;
                    pts.RawUserTime = feut;
                }
                NativeMethods.CloseHandle(hProcess);
                pts.ConvertTime();
                // Each converted time is a DateTime counted from 1601, so both Ticks values carry
                // the same offset from year 1 to 1601; the sum holds a constant that cancels when
                // TakeSnapshot subtracts two readings of the same process.
                tickCount = pts.UserTime.Ticks + pts.KernelTime.Ticks;
            }
            return tickCount;
        }

        public static DateTime GetStartTime(int id) {
            int flags = NativeMethods.PROCESS_QUERY_INFORMATION;
            IntPtr hProcess = NativeMethods.OpenProcess(flags, false, id);
            if (!hProcess.Equals(NativeMethods.InvalidHandle) && !hProcess.Equals(IntPtr.Zero)) {
                FILETIME fet;
                FILETIME fex;
                FILETIME fekt;
                FILETIME feut;
                ProcessTimes pts = new ProcessTimes();
                if (NativeMethods.GetProcessTimes(hProcess, out fet, out fex, out fekt, out feut)) {
                    pts.RawCreationTime = fet;
                    pts.RawExitTime = fex;
                    pts.RawKernelTime = fekt;
                    pts.RawUserTime = feut;
                }
                NativeMethods.CloseHandle(hProcess);
                pts.ConvertTime();
                // CreationTime is built as UTC; converting it back to a file time and through
                // FromFileTime gives the start time in local time.
                return DateTime.FromFileTime(pts.CreationTime.ToFileTime());
            }
            else {
                // When a process cannot be opened, the machine's last boot time from WMI is
                // returned instead; it is queried once and kept in the static field for later
                // calls.
                if (_bootTime.Equals(DateTime.MinValue)) {
                    System.Management.SelectQuery Sq = new System.Management.SelectQuery("SELECT * FROM Win32_OperatingSystem");
                    System.Management.ManagementObjectSearcher Mos = new System.Management.ManagementObjectSearcher(Sq);
                    foreach (System.Management.ManagementObject Mo in Mos.Get()) {
                        _bootTime = System.Management.ManagementDateTimeConverter.ToDateTime(Mo["LastBootUpTime"].ToString());
                        break;
                    }
                }
                return _bootTime;
            }
        }

        private sealed class NativeMethods {

            public const int PROCESS_QUERY_INFORMATION = 0x400;

            /// <summary>
            /// OpenProcess is checked against both this value and IntPtr.Zero.
            /// </summary>
            public static readonly IntPtr InvalidHandle = new IntPtr(-1);

            [DllImport("KERNEL32.DLL", EntryPoint = "CloseHandle")]
            public static extern bool CloseHandle(IntPtr hObject);

            [DllImport("kernel32.dll", EntryPoint = "OpenProcess")]
            public static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);

            [DllImport("kernel32.dll", EntryPoint = "GetProcessTimes")]
            public static extern bool GetProcessTimes(IntPtr process, out FILETIME creation, out FILETIME exit, out FILETIME kernel, out FILETIME user);
        }

        public struct ProcessTimes {
            public DateTime CreationTime;
            public DateTime ExitTime;
            public DateTime KernelTime;
            public DateTime UserTime;

            public FILETIME RawCreationTime;
            public FILETIME RawExitTime;
            public FILETIME RawKernelTime;
            public FILETIME RawUserTime;

            public void ConvertTime() {
                CreationTime = ConvertToTime(RawCreationTime);
                ExitTime = ConvertToTime(RawExitTime);
                KernelTime = ConvertToTime(RawKernelTime);
                UserTime = ConvertToTime(RawUserTime);
            }

            private DateTime ConvertToTime(FILETIME time) {
                try {
                    // A negative high word is clamped to 0; out-of-range values make
                    // FromFileTimeUtc throw, and the catch returns the default DateTime.
                    if (time.dwHighDateTime < 0)
                        time.dwHighDateTime = 0;
                    // The uint cast keeps the low word from being sign-extended: high 1 and low 0
                    // give 4294967296.
                    long timeInt = ((long)time.dwHighDateTime << 32) + (uint)time.dwLowDateTime;
                    return DateTime.FromFileTimeUtc(timeInt);
                }
                catch {
                    return new DateTime();
                }
            }
        }
    }
}
