using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace Anwesend.Launcher.Tests
{
    // The rules the jobs rest on.
    [Collection("stand")]
    public class RuleTests
    {
        private readonly Stand stand;
        public RuleTests(Stand stand) { this.stand = stand; }

        private string Channel(string name) { return Path.Combine(stand.Root, "v1", "anwesend", "game", "windows-x64", name); }

        private void PublishLatest(string channel, string version, string url)
        {
            Directory.CreateDirectory(Channel(channel));
            File.WriteAllText(Path.Combine(Channel(channel), "latest.json"), "{\"version\":\"" + version + "\",\"artifact\":{\"url\":\"" + url + "\"}}");
        }

        [Fact]
        public void JoinTarget_NormalisesCodesAndChecksAddresses()
        {
            Func<string, string> join = s => { string t; return MainForm.JoinTarget(s, out t) ? t : null; };
            Assert.Equal("4K8QZ-1M7TA", join("4k8qz1m7ta"));
            Assert.Equal("01101-12345", join("oilOI 12345"));
            Assert.Equal("spiel.example:7777", join("spiel.example"));
            Assert.Equal("192.168.0.12:27015", join(" 192.168.0.12:27015 "));
            foreach (var wrong in new[] { "", "   ", "localhost:7777", "spiel.example:0", "spiel.example:65536", ":7777", "spiel_x.example", "4K8QZ-1M7T" })
                Assert.Null(join(wrong));
        }

        [Fact]
        public void SelfUpdateCompare_ComparesThreeNumericParts()
        {
            Assert.True(SelfUpdate.Compare("0.2.10", "0.2.9") > 0);
            Assert.True(SelfUpdate.Compare("0.2.3", "0.3") < 0);
            Assert.Equal(0, SelfUpdate.Compare("1.0", "1.0.0.7"));
            Assert.Equal(0, SelfUpdate.Compare("x.2", "0.2"));
        }

        [Fact]
        public void Paths_RefuseEscapesAndProtectLauncherDataAndSaves()
        {
            foreach (var bad in new[] { "", "../a", "a/../../b", "/etc/passwd", "\\a", "C:/Windows/x" })
                Assert.Throws<InvalidDataException>(() => Paths.Full("/r", bad));
            Assert.Equal(Path.Combine("/r", "a", "b.pak"), Paths.Full("/r", "a/b.pak"));
            Assert.True(Paths.IsProtected(".anwesend/installed.json"));
            Assert.True(Paths.IsProtected("ANWESEND_UE/Saved/SaveGames/1.sav"));
            Assert.True(Paths.IsProtected("../a"));
            Assert.False(Paths.IsProtected("ANWESEND_UE/Content/Paks/a.pak"));
        }

        [Fact]
        public void Package_TamperedManifestOrChunkRefused()
        {
            var package = File.ReadAllBytes(Path.Combine(Channel("dev"), "anwesend-1.0.0.zip"));
            var m = Updater.LoadSigned(Path.Combine(stand.Installed(), ".anwesend", "installed.json"));
            var raw = (byte[])m.RawManifest.Clone();
            raw[20] ^= 1;
            Assert.Throws<InvalidDataException>(() => Manifest.Parse(raw, m.Signature, m.SelfUrl, m.SelfDataStart));
            foreach (var bad in new[] { Tuple.Create("bad-manifest", 149 + 20, "Signatur des Manifests ungueltig."),
                                        Tuple.Create("bad-chunk", (int)m.SelfDataStart + 5000, "Pruefsumme eines Datenblocks falsch - bitte erneut versuchen.") })
            {
                var copy = (byte[])package.Clone();
                copy[bad.Item2] ^= 1;
                Directory.CreateDirectory(Channel(bad.Item1));
                File.WriteAllBytes(Path.Combine(Channel(bad.Item1), "p.zip"), copy);
                PublishLatest(bad.Item1, "1.0.0", m.SelfUrl.Replace("dev/anwesend-1.0.0.zip", bad.Item1 + "/p.zip"));
                var r = stand.Cli("install", "--dir", stand.NewDir("game"), "--channel", bad.Item1);
                Assert.Equal(1, r.Code);
                Assert.Contains("FEHLER: " + bad.Item3, r.Output);
            }
        }

        [Fact]
        public void Plan_RebuildsChangedDeletesDroppedCountsSharedChunksOnceAndRepairHashes()
        {
            var dev = Updater.RemoteManifest("dev");
            var fresh = new Updater(stand.NewDir("game")).Plan(dev, false, CancellationToken.None);
            // The start exe and the server exe share their chunk, which is downloaded once.
            Assert.Equal(dev.Total, fresh.RebuildBytes);
            Assert.Equal(dev.Total - dev.Files.First(f => f.Path == "ANWESEND_UE.exe").Size, fresh.DownloadBytes);

            var dir = stand.Installed();
            var up = new Updater(dir);
            var update = up.Plan(Updater.RemoteManifest("next"), false, CancellationToken.None);
            Assert.Equal(new[] { "ANWESEND_UE/Build.version", "ANWESEND_UE/Content/Paks/ANWESEND_UE-Windows.pak", "ANWESEND_UE/Content/Paks/Kapitel2.pak" },
                         update.Rebuild.Select(f => f.Path).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Equal(new[] { "ANWESEND_UE/Content/Movies/Intro.bk2" }, update.Delete);
            Assert.Equal(3, update.DownloadChunks.Count);

            var pak = Path.Combine(dir, "ANWESEND_UE", "Content", "Paks", "ANWESEND_UE-Windows.pak");
            File.WriteAllBytes(pak, new byte[new FileInfo(pak).Length]);
            Assert.True(up.Plan(dev, false, CancellationToken.None).UpToDate);
            Assert.Equal("ANWESEND_UE/Content/Paks/ANWESEND_UE-Windows.pak", up.Plan(dev, true, CancellationToken.None).Rebuild.Single().Path);
        }

        [Fact]
        public void RemoteManifest_RefusesWrongVersionForeignHostAndNonPackage()
        {
            PublishLatest("wrong-version", "9.9.9", Updater.RemoteManifest("dev").SelfUrl);
            Assert.Equal("Version im Manifest passt nicht zum Kanal.", Assert.Throws<InvalidDataException>(() => Updater.RemoteManifest("wrong-version")).Message);
            // A URL that only shares the base URL's prefix, like a longer port or host name, is not requested.
            PublishLatest("foreign", "1.0.0", Config.BaseUrl + "9/anwesend.zip");
            Assert.Equal("Unerwartete Download-Adresse.", Assert.Throws<InvalidDataException>(() => Updater.RemoteManifest("foreign")).Message);
            PublishLatest("no-package", "1.0.0", Config.BaseUrl + "/v1/anwesend/launcher/windows-x64/beta/AnwesendLauncher-0.2.4.zip");
            Assert.Equal("Keine ANWESEND-Paketdatei.", Assert.Throws<InvalidDataException>(() => Updater.RemoteManifest("no-package")).Message);
        }

        [Fact]
        public void RecoverJournal_FinishesInterruptedCommitAndKeepsSaves()
        {
            var dir = stand.Installed();
            var meta = Path.Combine(dir, ".anwesend");
            Updater.SaveSigned(Updater.RemoteManifest("next"), Path.Combine(meta, "target.json"));
            Directory.CreateDirectory(Path.Combine(meta, "staging", "ANWESEND_UE"));
            File.WriteAllText(Path.Combine(meta, "staging", "ANWESEND_UE", "Build.version"), "1.1.0");
            var save = Path.Combine(dir, "ANWESEND_UE", "Saved", "SaveGames", "1.sav");
            Directory.CreateDirectory(Path.GetDirectoryName(save));
            File.WriteAllText(save, "Spielstand");
            File.WriteAllText(Path.Combine(meta, "commit.json"),
                "{\"move\":[\"ANWESEND_UE/Build.version\"],\"delete\":[\"ANWESEND_UE/Content/Movies/Intro.bk2\",\"ANWESEND_UE/Saved/SaveGames/1.sav\"]}");
            // Every command finishes an interrupted commit first.
            Assert.Contains("Installiert: 1.1.0", stand.Cli("status", "--dir", dir, "--channel", "next").Output);
            Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(dir, "ANWESEND_UE", "Build.version")));
            Assert.False(File.Exists(Path.Combine(dir, "ANWESEND_UE", "Content", "Movies", "Intro.bk2")));
            Assert.True(File.Exists(save));
            Assert.False(File.Exists(Path.Combine(meta, "commit.json")));
        }

        [Fact]
        public void ServerHostRead_IgnoresStatusFileFromBeforeTheStart()
        {
            var host = new ServerHost(stand.NewDir("game"));
            typeof(ServerHost).GetField("proc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, Process.GetCurrentProcess());
            typeof(ServerHost).GetField("started", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, DateTime.Now);
            var status = Path.Combine(host.Dir, "ANWESEND_UE", "Saved", "Server", "status.json");
            Directory.CreateDirectory(Path.GetDirectoryName(status));
            File.WriteAllText(status, "{\"version\":\"1.0.0\",\"code\":\"4K8QZ1M7TA\",\"players\":1,\"chapter\":2,\"started\":true,\"drain\":false,\"names\":[\"Mia\"]}");
            File.SetLastWriteTime(status, DateTime.Now.AddMinutes(-1));
            Assert.False(host.Read().Listening);
            File.SetLastWriteTime(status, DateTime.Now);
            var read = host.Read();
            Assert.True(read.Listening);
            Assert.Equal("4K8QZ1M7TA", read.Code);
            Assert.Equal(new[] { "Mia" }, read.Names);
        }

        [Fact]
        public void ServerHostAutoUpdate_WaitsWhileTheStatusFileIsUnreadable()
        {
            var log = new StringBuilder();
            var host = new ServerHost(stand.Installed()) { Channel = "next", Log = s => log.AppendLine(s) };
            using (var server = Process.Start("sleep", "60"))
            {
                typeof(ServerHost).GetField("proc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, server);
                typeof(ServerHost).GetField("started", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, DateTime.Now);
                var status = Path.Combine(host.Dir, "ANWESEND_UE", "Saved", "Server", "status.json");
                Directory.CreateDirectory(Path.GetDirectoryName(status));
                // Caught mid-rewrite while a player is connected.
                File.WriteAllText(status, "{\"version\":\"1.0.0\",\"code\":\"4K8QZ1M7TA\",\"players\":1,\"chap");
                typeof(ServerHost).GetMethod("TryAutoUpdate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, null);
                Assert.False(server.HasExited);
                Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(host.Dir, "ANWESEND_UE", "Build.version")));
                Assert.DoesNotContain("Neue Version", log.ToString());
                server.Kill();
            }
        }

        [Fact]
        public void SettingsLoad_IgnoresUnknownChannel()
        {
            Settings.Save();
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ANWESEND", "launcher.json");
            File.WriteAllText(file, "{\"installDir\":\"/spiele/anwesend\",\"channel\":\"nightly\",\"lastJoin\":null}");
            Settings.Channel = "beta";
            Settings.Load();
            Assert.Equal("beta", Settings.Channel);
            Assert.Equal("/spiele/anwesend", Settings.InstallDir);
            Assert.Equal("", Settings.LastJoin);
        }
    }
}
