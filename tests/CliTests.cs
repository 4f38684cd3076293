using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Anwesend.Launcher.Tests
{
    // Jobs 1 to 10: the built launcher's --cli and --server against the stand-ins.
    [Collection("stand")]
    public class CliTests
    {
        private readonly Stand stand;
        public CliTests(Stand stand) { this.stand = stand; }

        private static void SameFiles(string release, string dir)
        {
            foreach (var f in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(dir + f.Substring(release.Length)));
        }

        [Fact]
        public void Status_ShowsInstalledAvailableAndWork()
        {
            var r = stand.Cli("status", "--dir", stand.NewDir("game"));
            Assert.Equal(0, r.Code);
            Assert.Contains("Installiert: -  Verfuegbar (dev): 1.0.0", r.Output);
            Assert.Contains("5 Dateien neu, 0 entfernen", r.Output);
        }

        [Fact]
        public void Install_UpdatesOnlyChangedChunksAndRemovesDroppedFile()
        {
            var dir = stand.Installed();
            SameFiles(stand.Release1, dir);
            var r = stand.Cli("install", "--dir", dir, "--channel", "next");
            Assert.Equal(0, r.Code);
            SameFiles(stand.Release2, dir);
            Assert.False(File.Exists(Path.Combine(dir, "ANWESEND_UE", "Content", "Movies", "Intro.bk2")));
            // One changed 1 MiB chunk of the .pak, the new 200,000-byte file and the 5-byte version file.
            Assert.Contains("Heruntergeladen: " + (1048576 + 200000 + 5).ToString("N0") + " Bytes", r.Output);
            Assert.Contains("Bereits aktuell.", stand.Cli("install", "--dir", dir, "--channel", "next").Output);
        }

        [Fact]
        public void InstallManifest_InstallsExactlyTheSavedRelease()
        {
            var saved = Path.Combine(stand.NewDir("export"), "m.json");
            Assert.Equal(0, stand.Cli("export", "--dir", stand.Installed(), "--out", saved).Code);
            var dir = stand.Installed("next");
            var r = stand.Cli("install", "--dir", dir, "--manifest", saved);
            Assert.Contains("Fertig: Version 1.0.0 installiert.", r.Output);
            SameFiles(stand.Release1, dir);
        }

        [Fact]
        public void Repair_RebuildsDamagedAndMissingFiles()
        {
            var dir = stand.Installed();
            var pak = Path.Combine(dir, "ANWESEND_UE", "Content", "Paks", "ANWESEND_UE-Windows.pak");
            var bytes = File.ReadAllBytes(pak);
            bytes[2500000] ^= 0xFF;
            File.WriteAllBytes(pak, bytes);
            File.Delete(Path.Combine(dir, "ANWESEND_UE.exe"));
            var r = stand.Cli("repair", "--dir", dir);
            Assert.Contains("2 Dateien neu", r.Output);
            SameFiles(stand.Release1, dir);
        }

        [Fact]
        public void Export_SavesInstalledManifestOrExitsTwo()
        {
            var r = stand.Cli("export", "--dir", stand.NewDir("empty"));
            Assert.Equal(2, r.Code);
            Assert.Contains("Nichts installiert.", r.Output);
            var saved = Path.Combine(stand.NewDir("export"), "m.json");
            Assert.Equal(0, stand.Cli("export", "--dir", stand.Installed(), "--out", saved).Code);
            Assert.Equal("1.0.0", Updater.LoadSigned(saved).Version);
        }

        [Fact]
        public void Version_PrintsLauncherVersion()
        {
            Assert.Contains("AnwesendLauncher 0.2.3", stand.Cli("version").Output);
        }

        [Fact]
        public void SelfUpdate_ReplacesLauncherAndKeepsBackup()
        {
            var dir = stand.NewDir("self");
            foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "AnwesendLauncher.exe*"))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            var xdg = stand.NewDir("xdg");
            Directory.CreateDirectory(Path.Combine(xdg, "ANWESEND"));
            File.WriteAllText(Path.Combine(xdg, "ANWESEND", "launcher.json"), "{\"channel\":\"beta\"}");
            var r = stand.Run(Path.Combine(dir, "AnwesendLauncher.exe"), xdg, "--cli", "self-update");
            Assert.Contains("Launcher auf 0.2.4 aktualisiert", r.Output);
            Assert.Single(Directory.GetFiles(dir, "AnwesendLauncher.exe.old*"));
            Assert.Equal(File.ReadAllBytes(stand.Launcher), File.ReadAllBytes(Path.Combine(dir, "AnwesendLauncher.exe")));
        }

        [Fact]
        public void ServerTools_WritesScriptAndWorkingLauncherCopy()
        {
            var dir = stand.NewDir("tools");
            var r = stand.Cli("server-tools", "--out", dir);
            Assert.Contains("Server-Werkzeuge nach " + dir, r.Output);
            Assert.Contains("--server --dir", File.ReadAllText(Path.Combine(dir, "Install-AnwesendServer.ps1")));
            // The copy runs on its own, without any file beside it.
            Assert.Contains("AnwesendLauncher 0.2.3", stand.Run(Path.Combine(dir, "AnwesendLauncher.exe"), null, "--cli", "version").Output);
        }

        [Fact]
        public void UnknownCommand_ExitsSixtyFour()
        {
            var r = stand.Cli("nonsense");
            Assert.Equal(64, r.Code);
            Assert.Contains("Unbekannter Befehl nonsense", r.Output);
        }

        [Fact]
        public void Server_InstallsRunsRestartsAfterCrashAndStopsOnCtrlC()
        {
            var dir = stand.NewDir("server");
            // Mono hooks Ctrl+C only on a terminal, so the server runs in a pseudo-terminal made by script.
            var psi = new ProcessStartInfo("script", "-qfec " + Stand.Args("exec mono " + Stand.Args(stand.Launcher, "--server", "--dir", dir, "--port", "7791")) + " /dev/null")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.EnvironmentVariables["LD_PRELOAD"] = stand.Preload;
            var log = new StringBuilder();
            using (var p = Process.Start(psi))
            {
                new Thread(() => { int c; while ((c = p.StandardOutput.Read()) >= 0) lock (log) log.Append((char)c); }) { IsBackground = true }.Start();
                Func<string, int> count = s => { lock (log) return log.ToString().Split('\n').Count(l => l.Contains(s)); };
                Stand.WaitFor(() => count("laeuft  Version 1.0.0  Spieler 0/2  Lobby  Code ") == 1, 40, "running");
                Stand.Tool("pkill", "-f", "--", "-AnwPort=7791");
                Stand.WaitFor(() => count("Neustart in 5 s") == 1 && count("laeuft  Version 1.0.0") == 2, 40, "restarted");
                p.StandardInput.Write("\x03");
                p.StandardInput.Flush();
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(0, p.ExitCode);
                Assert.Equal(1, count("Beende Server ..."));
            }
            // pgrep finds no game server left behind.
            Assert.Throws<InvalidOperationException>(() => Stand.Tool("pgrep", "-f", "--", "-AnwPort=7791"));
        }
    }
}
