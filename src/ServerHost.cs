/*
 * ServerHost keeps one engine server running per installation folder. Start checks that the
 * executable exists and takes a session-wide named mutex derived from the folder path. It then
 * launches a background Supervise thread, which starts the process, polls it every two seconds and
 * restarts it with growing delays after each exit. During polling, TryAutoUpdate uses Read to
 * check that the server is empty before installing a newer release. Read turns the game's
 * status.json into a ServerStatus snapshot. KillWithLauncher ties every started process to one job
 * object, so killing the launcher also ends the servers. The process handle is shared between
 * threads under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Anwesend.Launcher
{
    /// <summary>
    /// Snapshot filled by Read; string and array fields start empty, so callers need no null checks
    /// on a fresh instance.
    /// </summary>
    public sealed class ServerStatus
    {
        public bool Running, Listening;
        public string Version = "", Code = "";
        public int Players, Chapter;
        public bool Started, Drain;
        public DateTime Since, StatusTime;
        public string Address = "";
        public string[] Names = new string[0];
        public string LastError = "";
    }

    // Puts started servers into a job object so they end when the launcher ends.
    static class KillWithLauncher
    {
        /// <summary>
        /// One job handle is created on the first Add and reused for every later process; when the
        /// launcher exits, the handle closes and KILL_ON_JOB_CLOSE ends all members.
        /// </summary>
        static IntPtr job;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateJobObject(IntPtr a, string name);
        [DllImport("kernel32.dll")]
        static extern bool SetInformationJobObject(IntPtr job, int cls, IntPtr info, uint len);
        [DllImport("kernel32.dll")]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        public static void Add(Process p)
        {
            try
            {
                if (job == IntPtr.Zero)
                {
                    job = CreateJobObject(IntPtr.Zero, null);
                    // JOBOBJECT_EXTENDED_LIMIT_INFORMATION: BasicLimitInformation + IO counters + 4 SIZE_T.
                    // Kill the processes even when the launcher itself is killed.
                    IntPtr info = Marshal.AllocHGlobal(144);
                    // AllocHGlobal does not zero memory, so every other limit field is cleared
                    // here before the flag is set.
                    for (int i = 0; i < 144; i++) Marshal.WriteByte(info, i, 0);
                    // LimitFlags sits after the two 8-byte time limits in the basic limit block,
                    // hence offset 16.
                    Marshal.WriteInt32(info, 16, 0x2000); // LimitFlags = KILL_ON_JOB_CLOSE
                    SetInformationJobObject(job, 9, info, 144); // JobObjectExtendedLimitInformation
                    Marshal.FreeHGlobal(info);
                }
                // Any failure is swallowed, and the server still runs but is then not ended with
                // the launcher.
                AssignProcessToJobObject(job, p.Handle);
            }
            catch { }
        }
    }

    // Runs one supervised engine server per installation, restarts it when it exits, updates it
    // while it is empty, and reads the status file the game writes.
    public sealed class ServerHost : IDisposable
    {
        public readonly string Dir;
        public int Port = 7777;
        public string PublicIp = "";
        public bool AutoRestart = true;
        public bool AutoUpdate = true;
        public string Channel = Settings.Channel;
        public Action<string> Log = delegate { };
        public event Action Changed = delegate { };

        /// <summary>
        /// Starts at MinValue so the first poll of a running server checks for an update at once.
        /// </summary>
        DateTime nextUpdateCheck = DateTime.MinValue;

        /// <summary>
        /// Stays empty until the first launch; TailLog returns nothing while it is empty.
        /// </summary>
        string logFile = "";
        Process proc;
        Thread watcher;
        /// <summary>
        /// Written by Stop on the caller's thread and read by the Supervise loop, hence volatile.
        /// </summary>
        volatile bool stop;
        Mutex mutex;
        DateTime started;
        /// <summary>
        /// Counts consecutive short runs and drives the restart delay in Supervise.
        /// </summary>
        int failures;
        /// <summary>
        /// Guards proc, which Supervise replaces while IsRunning, Read and KillServer read it from
        /// other threads.
        /// </summary>
        readonly object gate = new object();

        public ServerHost(string dir) { Dir = Path.GetFullPath(dir); }

        public string Exe { get { return Path.Combine(Dir, "ANWESEND_UE", "Binaries", "Win64", "ANWESEND_UE.exe"); } }
        string SavedDir { get { return Path.Combine(Dir, "ANWESEND_UE", "Saved"); } }
        public string LogFile { get { return logFile; } }
        public bool IsRunning { get { lock (gate) return proc != null && !proc.HasExited; } }
        /// <summary>
        /// True from Start until Supervise ends, including the waits between restarts while no
        /// process exists.
        /// </summary>
        public bool IsActive { get { return watcher != null && watcher.IsAlive; } }

        public void Start()
        {
            if (IsActive) return;
            if (!File.Exists(Exe)) throw new FileNotFoundException("Spiel ist nicht installiert - bitte zuerst installieren.", Exe);
            // The mutex name uses the first 16 hex chars of the SHA-1 of the lowercased full path,
            // so two spellings of the same folder differing only in case map to one mutex.
            string h; using (SHA1 sha = SHA1.Create()) h = Signing.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(Dir.ToLowerInvariant()))).Substring(0, 16);
            mutex = new Mutex(false, "ANWESEND-Server-" + h);
            // WaitOne(0) fails at once if another host or process in the session holds it; the
            // mutex is then dropped before throwing.
            if (!mutex.WaitOne(0)) { mutex.Dispose(); mutex = null; throw new InvalidOperationException("Für diese Installation läuft schon ein Server."); }
            stop = false; failures = 0;
            watcher = new Thread(Supervise) { IsBackground = true, Name = "ANWESEND-Server" };
            watcher.Start();
        }

        public void Stop()
        {
            // The flag is set before killing so Supervise treats the exit as a stop and does not
            // restart; Join waits up to 20 seconds.
            stop = true;
            KillServer();
            if (watcher != null) watcher.Join(20000);
            watcher = null;
            if (mutex != null) { try { mutex.ReleaseMutex(); } catch { } mutex.Dispose(); mutex = null; }
            Changed();
        }

        void KillServer()
        {
            Process p; lock (gate) p = proc;
            if (p == null) return;
            try
            {
                // It first asks the process to close and waits 8 seconds, then kills it and waits
                // up to 5 more seconds.
                if (!p.HasExited) { p.CloseMainWindow(); if (!p.WaitForExit(8000)) p.Kill(); p.WaitForExit(5000); }
            }
            catch { }
        }

        void Supervise()
        {
            while (!stop)
            {
                try
                {
                    string logDir = Path.Combine(SavedDir, "Logs");
                    Directory.CreateDirectory(logDir);
                    // Each launch deletes server logs last written more than 14 days ago; a file
                    // that cannot be deleted is skipped.
                    foreach (var f in new DirectoryInfo(logDir).GetFiles("server-*.log").Where(fi => fi.LastWriteTime < DateTime.Now.AddDays(-14)))
                        try { f.Delete(); } catch { }
                    // Every launch writes to its own timestamped log file, which TailLog then
                    // reads.
                    logFile = Path.Combine(logDir, "server-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                    string args = "/Game/Anwesend/Maps/L_Falkenstrasse17 -AnwServer -AnwPort=" + Port + " -nullrhi -nosound -unattended -NoSplash"
                        + " \"-ini:Engine:[/Script/OnlineSubsystemUtils.IpNetDriver]:ConnectionTimeout=60,[/Script/OnlineSubsystemUtils.IpNetDriver]:InitialConnectTimeout=120\""
                        + " \"-abslog=" + logFile + "\""
                        + (string.IsNullOrEmpty(PublicIp) ? "" : " -AnwPublicIp=" + PublicIp);
                    var si = new ProcessStartInfo(Exe, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(Exe) };
                    var p = Process.Start(si);
                    KillWithLauncher.Add(p);
                    // The previous Process object is disposed under the lock before the new one
                    // replaces it.
                    lock (gate) { if (proc != null) proc.Dispose(); proc = p; }
                    started = DateTime.Now;
                    Log("Server gestartet (Port UDP " + Port + ").");
                    Changed();
                    while (!stop && !p.WaitForExit(2000))
                    {
                        Changed();
                        if (AutoUpdate && DateTime.Now >= nextUpdateCheck) TryAutoUpdate();
                    }
                    // After Stop the loop ends without counting a failure or restarting.
                    if (stop) break;
                    double uptime = (DateTime.Now - started).TotalSeconds;
                    // A run longer than 600 seconds resets the count to 1; a shorter one adds to
                    // it.
                    failures = uptime > 600 ? 1 : failures + 1;
                    Log("Server beendet (Code " + SafeExit(p) + ", Laufzeit " + uptime.ToString("N0") + " s).");
                    Changed();
                    if (!AutoRestart) break;
                    // The delay doubles with each short run: 1 failure gives 5 s, 2 give 10 s and
                    // 3 give 20 s. The exponent is capped at 6 and the result at 300 s, so 7 or
                    // more failures wait 300 s, not 320 s.
                    int wait = (int)Math.Min(300, 5 * Math.Pow(2, Math.Min(failures - 1, 6)));
                    Log("Neustart in " + wait + " s ...");
                    // Sleeping in 100 ms slices lets Stop end the wait within a tenth of a second.
                    for (int i = 0; i < wait * 10 && !stop; i++) Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    Log("Server-Fehler: " + ex.Message);
                    // After an error such as a failed launch, the loop waits 30 seconds before
                    // trying again.
                    for (int i = 0; i < 300 && !stop; i++) Thread.Sleep(100);
                }
            }
            lock (gate) proc = null;
            Changed();
        }

        static string SafeExit(Process p) { try { return p.ExitCode.ToString(); } catch { return "?"; } }

        void TryAutoUpdate()
        {
            // The next check is scheduled before anything can fail, so checks run at most every 10
            // minutes.
            nextUpdateCheck = DateTime.Now.AddMinutes(10);
            try
            {
                // Only update while the status file is read and shows nobody playing.
                var st = Read();
                // The update is skipped if the status is unread, stale or faulty, or if anyone is
                // connected.
                if (!st.Listening || st.LastError != "" || st.Players > 0) return;
                var remote = Updater.RemoteManifest(Channel);
                var up = new Updater(Dir) { Log = Log };
                var current = up.Installed();
                // Only a strictly newer channel version is installed, compared on the first three
                // dotted numbers.
                if (remote == null || current == null || SelfUpdate.Compare(remote.Version, current.Version) <= 0) return;
                Log("Neue Version " + remote.Version + " - Server ist leer, wird aktualisiert ...");
                // The killed server is restarted by Supervise after its usual delay, so with
                // AutoRestart off it stays down after the update.
                KillServer();
                var plan = up.Plan(remote, false, CancellationToken.None);
                if (!plan.UpToDate) up.Apply(plan, CancellationToken.None);
                Log("Server auf " + remote.Version + " aktualisiert.");
            }
            catch (Exception ex) { Log("Auto-Update übersprungen: " + ex.Message); }
        }

        // Live read of the server's status file: current players, chapter, code, drain request.
        public ServerStatus Read()
        {
            var r = new ServerStatus { Running = IsRunning, Since = started };
            try
            {
                string statusPath = Path.Combine(SavedDir, "Server", "status.json");
                // The file is only read while the process runs; otherwise Listening stays false.
                if (File.Exists(statusPath) && r.Running)
                {
                    string txt;
                    // Sharing ReadWrite and Delete lets the game keep writing or replacing the
                    // file while it is read.
                    using (var fs = new FileStream(statusPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs, Encoding.UTF8)) txt = sr.ReadToEnd();
                    var j = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(txt);
                    r.StatusTime = File.GetLastWriteTime(statusPath);
                    if (r.StatusTime >= started.AddSeconds(-2)) // ignore a file left by a previous run
                    {
                        r.Listening = true;
                        r.Version = (string)j["version"];
                        r.Code = (string)j["code"];
                        r.Players = Convert.ToInt32(j["players"]);
                        r.Chapter = Convert.ToInt32(j["chapter"]);
                        r.Started = (bool)j["started"];
                        r.Drain = (bool)j["drain"];
                        // A missing key or wrong type throws into the catch below; Listening may
                        // already be true then, with LastError set.
                        r.Names = ((object[])j["names"]).Cast<string>().ToArray();
                    }
                }
            }
            catch (Exception ex) { r.LastError = ex.Message; }
            // Without a public IP, the address shows the placeholder "<deine IP>" followed by the
            // port.
            r.Address = (string.IsNullOrEmpty(PublicIp) ? "<deine IP>" : PublicIp) + ":" + Port;
            return r;
        }

        // Last salient engine log lines for the support export.
        public string[] TailLog(int lines)
        {
            try
            {
                if (string.IsNullOrEmpty(logFile) || !File.Exists(logFile)) return new string[0];
                using (var fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Only the last 64 KiB of the log are read, which is enough for the latest
                    // lines.
                    fs.Position = Math.Max(0, fs.Length - 65536);
                    // Lines mentioning ANWESEND, Error, listening or Fatal are kept. If a line is
                    // longer than 20 characters and has "][" after its first character, the 8
                    // characters from index 12 become a time prefix. The text after the second
                    // bracketed tag is kept, without "LogTemp: " and "Display: ". Reverse, Take,
                    // Reverse keeps the last lines in their original order.
                    return new StreamReader(fs, Encoding.UTF8).ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r'))
                        .Where(l => l.Contains("ANWESEND") || l.Contains("Error") || l.Contains("listening") || l.Contains("Fatal"))
                        .Select(l => { int t = l.IndexOf("]["), end = l.IndexOf(']', Math.Max(0, t + 2)); return (t > 0 && l.Length > 20 ? l.Substring(12, 8) + "  " : "") + (end > 0 ? l.Substring(end + 1) : l).Replace("LogTemp: ", "").Replace("Display: ", ""); })
                        .Reverse().Take(lines).Reverse().ToArray();
                }
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Disposing stops the server and releases the installation's mutex.
        /// </summary>
        public void Dispose() { Stop(); }
    }
}
