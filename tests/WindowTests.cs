/*
 * Drives the launcher window inside the test process through reflection. Each test points the
 * static Settings at a folder prepared by the shared Stand fixture, builds a MainForm and runs its
 * private Startup. It then raises button clicks through Control.OnClick and reads private fields
 * to check the state, the status text and the files or client log that the actions leave behind.
 * Slow actions are polled with Stand.WaitFor against an exact German status string or log content.
 * The "stand" collection shares one fixture and runs these tests one after another, which matters
 * because every test rewrites Settings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Anwesend.Launcher.Tests
{
    // Jobs 11 to 20: the window's start-up and the code its buttons start, in this process under Xvfb.
    [Collection("stand")]
    public class WindowTests
    {
        /// <summary>
        /// Private instance members only. If a MainForm member is renamed or made static, GetField
        /// or GetMethod returns null and the test fails with a NullReferenceException rather than
        /// an assertion.
        /// </summary>
        private const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly Stand stand;
        public WindowTests(Stand stand) { this.stand = stand; }

        private static T Field<T>(MainForm f, string name) { return (T)typeof(MainForm).GetField(name, Own).GetValue(f); }
        private static void Call(MainForm f, string name, params object[] args) { typeof(MainForm).GetMethod(name, Own).Invoke(f, args); }
        /// <summary>
        /// OnClick is protected on Control, so invoking it by reflection raises the Click handlers
        /// of a form that is never shown.
        /// </summary>
        private static void Click(MainForm f, string button) { typeof(Control).GetMethod("OnClick", Own).Invoke(Field<Control>(f, button), new object[] { EventArgs.Empty }); }
        /// <summary>
        /// Polls with a limit of 60 until the status matches exactly. The expected text also serves
        /// as the failure message.
        /// </summary>
        private static void WaitStatus(MainForm f, string status) { Stand.WaitFor(() => Field<string>(f, "status") == status, 60, status); }
        /// <summary>
        /// Returns an empty string until the game has written its log, so the Contains checks keep
        /// polling instead of throwing.
        /// </summary>
        private static string ClientLog(string dir) { var f = Path.Combine(dir, "ANWESEND_UE", "Saved", "Logs", "client.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; }

        /// <summary>A window on the folder after its start-up (self-update check, news, installation).</summary>
        private static MainForm Started(string dir, string channel = "dev", bool updated = false)
        {
            // Settings is static and shared by every test in the collection, so each call
            // overwrites whatever folder and channel the previous test left.
            Settings.InstallDir = dir;
            Settings.Channel = channel;
            var f = new MainForm(updated);
            // The form is never shown, so Startup is invoked directly with the same flag that was
            // passed to the constructor.
            Call(f, "Startup", updated);
            return f;
        }

        [Fact]
        public void Startup_ShowsNewsAndInstallationCard()
        {
            var f = Started(stand.NewDir("game"));
            Assert.Equal("1.0.0", Field<Manifest>(f, "remote").Version);
            Assert.Contains("- Fehler behoben", Field<Manifest>(f, "remote").Notes);
            Assert.Null(Field<Manifest>(f, "installed"));
            Assert.Equal("Bereit zur Installation.", Field<string>(f, "status"));
            Assert.StartsWith("Erstinstallation: ", Field<string>(f, "detail"));
            Assert.Equal("Installieren", Field<Control>(f, "btnMain").Text);
        }

        [Fact]
        public void Install_RunsWithProgressAndInstalls()
        {
            var dir = stand.NewDir("game");
            var f = Started(dir);
            Click(f, "btnMain");
            // Installing runs in the background; the test waits for the final status.
            // progressStage still holds the last stage, "Installiere", after it finishes.
            WaitStatus(f, "Version 1.0.0 ist installiert.");
            Assert.Equal("Installiere", Field<string>(f, "progressStage"));
            Assert.Equal("Spielen", Field<Control>(f, "btnMain").Text);
            Assert.True(File.Exists(Path.Combine(dir, "ANWESEND_UE", "Binaries", "Win64", "ANWESEND_UE.exe")));
        }

        [Fact]
        public void Play_StartsInstalledGameOnlineAndOffline()
        {
            var dir = stand.Installed();
            var f = Started(dir);
            Click(f, "btnMain");
            // A plain Play passes no arguments, so the logged line ends right after "gestartet
            // mit: ".
            Stand.WaitFor(() => ClientLog(dir).Contains("gestartet mit: " + Environment.NewLine), 20, "game started");
            // A channel without a release leaves no plan: the installed manifest still starts the game.
            f = Started(dir, "nothing-here");
            Assert.Equal("Spielen (offline)", Field<Control>(f, "btnMain").Text);
            Click(f, "btnMain");
            // Two such lines are expected: the earlier online start and this offline one, both
            // written to the same log.
            Stand.WaitFor(() => ClientLog(dir).Split('\n').Count(l => l.EndsWith("gestartet mit: ")) == 2, 20, "offline game started");
        }

        [Fact]
        public void JoinServer_StartsGameWithReleasesServer()
        {
            var dir = stand.Installed();
            var f = Started(dir);
            Assert.True(Field<Control>(f, "btnJoin").Enabled);
            Click(f, "btnJoin");
            // The Join button uses the server address from the release, which arrives at the game
            // as -AnwJoin.
            Stand.WaitFor(() => ClientLog(dir).Contains("-AnwJoin=127.0.0.1:7777"), 20, "joined");
        }

        [Fact]
        public void JoinCode_ChecksNormalisesAndRemembers()
        {
            var dir = stand.Installed();
            var f = Started(dir);
            var box = Field<TextBox>(f, "txtJoin");
            box.Text = "kein code";
            Click(f, "btnJoinCode");
            Assert.Equal("Das ist kein gültiger Code und keine Adresse.", Field<string>(f, "status"));
            // Surrounding spaces are trimmed, letters are upper-cased and the inner space becomes
            // a hyphen: " 4k8qz 1m7ta " gives "4K8QZ-1M7TA", which is also written back into the
            // box.
            box.Text = " 4k8qz 1m7ta ";
            Click(f, "btnJoinCode");
            Stand.WaitFor(() => ClientLog(dir).Contains("-AnwJoin=4K8QZ-1M7TA"), 20, "joined");
            Assert.Equal("4K8QZ-1M7TA", box.Text);
            // Clearing the value in memory and then loading again proves it was saved to disk.
            Settings.LastJoin = "";
            Settings.Load();
            Assert.Equal("4K8QZ-1M7TA", Settings.LastJoin);
        }

        [Fact]
        public void Repair_RebuildsDamagedFile()
        {
            var dir = stand.Installed();
            var pak = Path.Combine(dir, "ANWESEND_UE", "Content", "Paks", "ANWESEND_UE-Windows.pak");
            // Zeroes the pak but keeps its length, so the repair has to detect the damage from the
            // contents rather than the size.
            File.WriteAllBytes(pak, new byte[new FileInfo(pak).Length]);
            var f = Started(dir);
            Click(f, "btnRepair");
            WaitStatus(f, "Reparatur abgeschlossen.");
            Assert.Equal(File.ReadAllBytes(Path.Combine(stand.Release1, "ANWESEND_UE", "Content", "Paks", "ANWESEND_UE-Windows.pak")), File.ReadAllBytes(pak));
        }

        [Fact]
        public void Folder_ForeignFolderGetsSubfolderSavedAndRefreshed()
        {
            var foreign = stand.NewDir("foreign");
            File.WriteAllText(Path.Combine(foreign, "Notizen.txt"), "nicht vom Spiel");
            var f = Started(foreign);
            // The folder dialog opens on the current folder; a timer in its loop confirms it.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o != f);
                if (dialog == null) return;
                timer.Stop();
                dialog.AcceptButton.PerformClick();
            };
            timer.Start();
            Call(f, "ChangeFolder");
            // Because the chosen folder already holds an unrelated file, the launcher switches to
            // an ANWESEND subfolder.
            Assert.Equal(Path.Combine(foreign, "ANWESEND"), Settings.InstallDir);
            Settings.InstallDir = "";
            Settings.Load();
            Assert.Equal(Path.Combine(foreign, "ANWESEND"), Settings.InstallDir);
            WaitStatus(f, "Bereit zur Installation.");
        }

        [Fact]
        public void ServerTab_StartsShowsStatusUpdatesWhileEmptyAndStops()
        {
            // The installed 1.0.0 is older than channel next's 1.1.0, so the empty server updates itself.
            var f = Started(stand.Installed(), "next");
            Click(f, "tabServer");
            Field<TextBox>(f, "txtPort").Text = "7792";
            Click(f, "btnMain");
            Assert.Equal("Server stoppen", Field<Control>(f, "btnMain").Text);
            // Each poll runs UiTick and resets nextSrvPoll to MinValue, so the next tick queries
            // the server at once instead of waiting for its interval. Polling stops when the
            // server reports 1.1.0.
            Stand.WaitFor(() => { Call(f, "UiTick"); typeof(MainForm).GetField("nextSrvPoll", Own).SetValue(f, DateTime.MinValue); return Field<ServerStatus>(f, "srv").Version == "1.1.0"; }, 60, "updated server");
            var srv = Field<ServerStatus>(f, "srv");
            Assert.True(srv.Listening);
            // The code the server reports must be accepted by the same parser as the join box.
            Assert.True(MainForm.JoinTarget(srv.Code, out _));
            Assert.Contains(Field<string[]>(f, "srvLog"), l => l.Contains("ANWESEND server 1.1.0"));
            Click(f, "btnMain");
            WaitStatus(f, "Server gestoppt.");
            Assert.False(Field<ServerHost>(f, "host").IsRunning);
        }

        [Fact]
        public void Snapshot_RendersBothViews()
        {
            var dir = stand.NewDir("snap");
            // Own settings, so nothing is installed and "Installieren" is the primary button.
            stand.Run(stand.Launcher, dir, "--snapshot", Path.Combine(dir, "play.png"));
            stand.Run(stand.Launcher, dir, "--snapshot", Path.Combine(dir, "server.png"));
            using (var play = new Bitmap(Path.Combine(dir, "play.png")))
            using (var server = new Bitmap(Path.Combine(dir, "server.png")))
            {
                // The image must be at least 1140 by 700 so that the sampled pixels lie inside it.
                Assert.True(play.Width >= 1140 && play.Height >= 700);
                // Inside the primary button "Installieren", drawn in the orange accent colour.
                var button = play.GetPixel(870, 600);
                Assert.True(button.R > 150 && button.B < 100, button.ToString());
                // The two renders must differ at this point, which shows the second run with
                // identical arguments produced the other view.
                Assert.NotEqual(play.GetPixel(960, 70), server.GetPixel(960, 70));
            }
        }

        [Fact]
        public void Updated_ShowsLauncherWasUpdated()
        {
            // The updated flag reaches both the constructor and Startup through Started.
            var f = Started(stand.NewDir("game"), updated: true);
            Assert.Equal("Launcher wurde aktualisiert.", Field<string>(f, "status"));
        }
    }
}
