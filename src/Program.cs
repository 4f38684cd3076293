/*
 * Main loads settings and then branches on the first argument. "--cli" goes to Cli, "--server"
 * goes to ServerCli, and anything else opens the WinForms window behind a named mutex. Both
 * console paths attach to the parent console and log with timestamps to stdout and an optional
 * --log file. They then build an Updater over the install folder and call RecoverJournal before
 * planning or reading the installed version. Their exceptions become exit code 1. ServerCli first
 * installs the channel's release if the plan is not up to date, then supervises a ServerHost until
 * Ctrl+C.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Anwesend.Launcher
{
    static class Program
    {
        // Attach to the parent console so command-line output is visible.
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

        [STAThread]
        static int Main(string[] args)
        {
            Settings.Load();
            // Only the first argument is checked for a mode switch, so "--cli" or "--server" must
            // come first; the rest is passed on without it.
            if (args.Length > 0 && args[0] == "--cli") return Cli(args.Skip(1).ToArray());
            if (args.Length > 0 && args[0] == "--server") return ServerCli(args.Skip(1).ToArray());

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool isNew;
            // The mutex handle must stay alive until the loop ends; otherwise the GC releases it and a
            // second copy can start while this one is still running.
            Mutex instance = new Mutex(true, "ANWESEND-Launcher-UI", out isNew);
            // A second UI copy only shows a notice and exits with 0, unless it was started with
            // --updated or --snapshot; those copies run even while the mutex is held elsewhere.
            if (!isNew && !args.Contains("--updated") && !args.Contains("--snapshot")) { MessageBox.Show("Der ANWESEND-Launcher ist schon geöffnet.", "ANWESEND", MessageBoxButtons.OK, MessageBoxIcon.Information); return 0; }
            // No unhandled exception may flash-close the launcher.
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
            {
                MessageBox.Show("Unerwarteter Fehler: " + e.Exception.Message, "ANWESEND", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // CatchException sends UI-thread exceptions to the ThreadException handler above
            // instead of ending the process; it has to be set before Application.Run creates the
            // form.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            int snapIdx = Array.IndexOf(args, "--snapshot");
            // --snapshot takes the argument after it as its value; if it is the last argument, the
            // form gets null.
            Application.Run(new MainForm(args.Contains("--updated"), snapIdx >= 0 && snapIdx + 1 < args.Length ? args[snapIdx + 1] : null));
            GC.KeepAlive(instance);
            return 0;
        }

        // Headless server runner: installs the current release, then keeps one engine server
        // supervised until Ctrl+C. Logs to stdout and --log <file>.
        static int ServerCli(string[] a)
        {
            AttachConsole(-1);
            // Returns the argument after key k, or null if k is missing or last; for { "--port",
            // "8000" }, opt("--port") yields "8000".
            Func<string, string> opt = delegate(string k) { int i = Array.IndexOf(a, k); return (i >= 0 && i + 1 < a.Length) ? a[i + 1] : null; };
            string logFile = opt("--log");
            Action<string> log = delegate(string s)
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s;
                Console.WriteLine(line);
                if (logFile != null) { try { File.AppendAllText(logFile, line + Environment.NewLine); } catch { } }
            };
            string dir = opt("--dir") ?? Settings.InstallDir;
            string channel = opt("--channel") ?? Settings.Channel;
            int port;
            // A missing or non-numeric --port, such as "--port abc", falls back to UDP 7777.
            if (!int.TryParse(opt("--port") ?? "7777", out port)) port = 7777;
            try
            {
                var up = new Updater(dir) { Log = log };
                up.RecoverJournal();
                var remote = Updater.RemoteManifest(channel);
                // With no release in the channel nothing is installed; Start later throws if the
                // game executable is absent, which ends here with exit code 1.
                if (remote != null)
                {
                    var plan = up.Plan(remote, false, CancellationToken.None);
                    if (!plan.UpToDate)
                    {
                        // Shifting by 20 gives whole mebibytes rounded down: 52428800 bytes prints
                        // as 50 MB.
                        log("Installiere Version " + remote.Version + " (" + (plan.DownloadBytes >> 20) + " MB) ...");
                        up.Apply(plan, CancellationToken.None);
                    }
                }
                // Automatic updates stay on unless --no-update is given; without --public-ip the
                // host gets an empty string.
                var host = new ServerHost(dir) { Port = port, PublicIp = opt("--public-ip") ?? "", Channel = channel, AutoUpdate = !a.Contains("--no-update"), Log = log };
                var quit = new ManualResetEvent(false);
                // Setting e.Cancel keeps Ctrl+C from ending the process, so the loop below can
                // exit and Stop the server cleanly.
                Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e) { e.Cancel = true; quit.Set(); };
                host.Start();
                log("Server-Modus aktiv (Strg+C beendet). Port UDP " + port + ", Ordner " + dir);
                string last = null;
                // WaitOne(5000) returns false on timeout, so the status is polled every five
                // seconds until Ctrl+C sets quit.
                while (!quit.WaitOne(5000))
                {
                    var st = host.Read();
                    string line = st.Listening
                        ? string.Format("laeuft  Version {0}  Spieler {1}/2  {2}  Code {3}", st.Version, st.Players, st.Started ? "Kapitel " + st.Chapter : "Lobby", st.Code)
                        : st.Running ? "startet ..." : "wartet auf Neustart ...";
                    // A line is only logged when it differs from the previous one, so a steady
                    // server writes nothing new.
                    if (line != last) { log(line); last = line; }
                }
                log("Beende Server ...");
                host.Stop();
                return 0;
            }
            catch (Exception ex)
            {
                // For an AggregateException, the message of its InnerException is logged instead
                // of the wrapper's text.
                log("FEHLER: " + (ex is AggregateException ? ex.InnerException.Message : ex.Message));
                return 1;
            }
        }

        // Headless front-end over the same engine the UI uses.
        static int Cli(string[] a)
        {
            AttachConsole(-1);
            Func<string, string> opt = delegate(string k)
            { int i = Array.IndexOf(a, k); return (i >= 0 && i + 1 < a.Length) ? a[i + 1] : null; };
            // The command must be the first argument; with no arguments, "status" runs. An option
            // placed first would be taken as an unknown command.
            string cmd = a.Length > 0 ? a[0] : "status";
            string dir = opt("--dir") ?? Settings.InstallDir;
            string channel = opt("--channel") ?? Settings.Channel;
            string logFile = opt("--log");
            Action<string> log = delegate(string s)
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s;
                Console.WriteLine(line);
                if (logFile != null) { try { File.AppendAllText(logFile, line + Environment.NewLine); } catch { } }
            };
            try
            {
                var up = new Updater(dir) { Log = log };
                string lastStage = null;
                long lastPct = -1;
                // Progress is throttled: a line is logged when the stage changes or the percentage
                // has risen at least 10 points since the last line. After 20%, a report of 25% is
                // silent and 30% logs. A Total of 0 counts as 0%.
                up.OnProgress = delegate(Progress p)
                {
                    long pct = p.Total > 0 ? p.Done * 100 / p.Total : 0;
                    if (p.Stage != lastStage || pct >= lastPct + 10) { log(p.Stage + " " + pct + "% " + p.Detail); lastStage = p.Stage; lastPct = pct; }
                };
                up.RecoverJournal();
                // current is null when nothing is installed; status prints "-" for it and export
                // stops with code 2.
                var current = up.Installed();
                if (cmd == "status")
                {
                    var remote = Updater.RemoteManifest(channel);
                    log("Installiert: " + (current == null ? "-" : current.Version) + "  Verfuegbar (" + channel + "): " + (remote == null ? "-" : remote.Version));
                    if (remote != null)
                    {
                        var plan = up.Plan(remote, false, CancellationToken.None);
                        log("Download fuer Update: " + plan.DownloadBytes.ToString("N0") + " Bytes, " + plan.Rebuild.Count + " Dateien neu, " + plan.Delete.Count + " entfernen");
                    }
                    return 0;
                }
                if (cmd == "server-tools")
                {
                    string serverDir = Path.GetFullPath(opt("--out") ?? @"C:\Server\ANWESEND\tools");
                    Directory.CreateDirectory(serverDir);
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    // Embedded resources whose names start with "server/" are written under their
                    // name without that 7-character prefix.
                    foreach (string resource in assembly.GetManifestResourceNames().Where(r => r.StartsWith("server/")))
                    {
                        using (Stream input = assembly.GetManifestResourceStream(resource))
                        using (FileStream output = File.Create(Path.Combine(serverDir, resource.Substring(7)))) input.CopyTo(output);
                    }
                    string launcher = Path.Combine(serverDir, "AnwesendLauncher.exe");
                    // The running launcher is copied in as AnwesendLauncher.exe unless it already
                    // runs from that exact path.
                    if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), launcher, StringComparison.OrdinalIgnoreCase))
                        File.Copy(Application.ExecutablePath, launcher, true);
                    log("Server-Werkzeuge nach " + serverDir + " geschrieben. Weiter: Install-AnwesendServer.ps1 (als Administrator).");
                    return 0;
                }
                if (cmd == "version") { log("AnwesendLauncher " + Config.Version); return 0; }
                if (cmd == "self-update")
                {
                    // SelfUpdate.Run returns null when no newer launcher exists, otherwise the
                    // version that was written.
                    string v = SelfUpdate.Run(log);
                    log(v == null ? "Launcher " + Config.Version + " ist aktuell." : "Launcher auf " + v + " aktualisiert (beim naechsten Start aktiv).");
                    return 0;
                }
                if (cmd == "export")
                {
                    if (current == null) { log("Nichts installiert."); return 2; }
                    // Without --out, the manifest goes to manifest-<version>.json in the working
                    // directory.
                    Updater.SaveSigned(current, opt("--out") ?? "manifest-" + current.Version + ".json");
                    log("Manifest " + current.Version + " gespeichert.");
                    return 0;
                }
                if (cmd == "install" || cmd == "repair")
                {
                    // --manifest installs from a local signed manifest file instead of the
                    // channel's current release.
                    var target = opt("--manifest") != null ? Updater.LoadSigned(opt("--manifest")) : Updater.RemoteManifest(channel);
                    if (target == null) { log("Kein Release im Kanal " + channel + "."); return 2; }
                    // Only "repair" passes true to Plan; "install" passes false.
                    var plan = up.Plan(target, cmd == "repair", CancellationToken.None);
                    log("Ziel " + target.Version + ": " + plan.Rebuild.Count + " Dateien neu (" + plan.RebuildBytes.ToString("N0") + " Bytes), Download " + plan.DownloadBytes.ToString("N0") + " Bytes, " + plan.Delete.Count + " entfernen");
                    if (plan.UpToDate)
                    {
                        // The files already match the target: record its version so the next run is clean.
                        if (current == null || current.Version != target.Version)
                            Updater.SaveSigned(target, Path.Combine(up.Dir, ".anwesend", "installed.json"));
                        log("Bereits aktuell."); return 0;
                    }
                    up.Apply(plan, CancellationToken.None);
                    log("Fertig: Version " + target.Version + " installiert.");
                    return 0;
                }
                log("Unbekannter Befehl " + cmd);
                // Unknown commands return 64, apart from the 0, 1 and 2 used above.
                return 64;
            }
            catch (Exception ex)
            {
                log("FEHLER: " + (ex is AggregateException ? ex.InnerException.Message : ex.Message));
                return 1;
            }
        }
    }
}
