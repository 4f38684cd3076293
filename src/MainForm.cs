/*
 * A single Windows Forms window that checks for launcher and game updates, installs or repairs the
 * game, starts it (optionally joining a server by code or address) and hosts a local game server.
 * Background tasks write the shared fields status, detail, progress, busy, remote, installed and
 * plan, then set the volatile dirty flag. A 120 ms UI timer reads that flag, copies progress into
 * the bar and repaints, so all drawing stays on the UI thread. Two views, Play and Server, share
 * the same cards and footer: SetView switches which controls are visible, and UpdateButtons
 * derives the buttons' text and enabled state from the shared fields. When a snapshot path is
 * given, the form saves an image of itself after the first update check and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Anwesend.Launcher {
    public sealed class MainForm : Form {
        enum View { Play, Server }
        /// <summary>
        /// Current page; changed only through SetView so control visibility and tab selection stay
        /// in step with it.
        /// </summary>
        View view;

        /// <summary>
        /// Own Bitmap copy, so the resource stream and decoded image can be disposed in the
        /// constructor; null when the resource is absent, and OnPaint then draws the plain
        /// background only.
        /// </summary>
        Image hero;
        /// <summary>
        /// Image path for capture mode: when non-null, the launcher restart after a self-update is
        /// skipped, the picture is written after the first update check, and closing asks no
        /// questions.
        /// </summary>
        readonly string snapshot;

        /// <summary>
        /// Written from worker threads and read on the UI thread; while true, the tabs and nearly
        /// every action are disabled and SetView leaves the status text alone.
        /// </summary>
        volatile bool busy;
        /// <summary>
        /// Fraction from 0 to 1 written by the updater callback and copied into the bar on the next
        /// tick.
        /// </summary>
        double progress;
        /// <summary>
        /// Footer lines; any thread may write them, and they appear on screen at the next dirty
        /// repaint.
        /// </summary>
        string status = "Verbinde …", detail = "";
        string progressStage = "";
        /// <summary>
        /// remote is null until the channel manifest has been fetched and again after a failed
        /// check; installed is null when nothing is installed.
        /// </summary>
        Manifest remote, installed;
        /// <summary>
        /// Null whenever remote is null; its UpToDate and DownloadBytes drive the button labels and
        /// the download row.
        /// </summary>
        UpdatePlan plan;
        /// <summary>
        /// Token source of the latest RunUpdate; cancelled in OnClosing.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// Kept after the server stops so IsActive can still be queried; disposed and replaced on
        /// the next start.
        /// </summary>
        ServerHost host;
        /// <summary>
        /// Status last read from the host, refreshed at most once a second while the Server view is
        /// shown.
        /// </summary>
        ServerStatus srv = new ServerStatus();
        string[] srvLog = new string[0];
        DateTime nextSrvPoll;

        readonly FlatButton tabPlay = new FlatButton("Spielen", FlatButton.Kind.Tab);
        readonly FlatButton tabServer = new FlatButton("Server", FlatButton.Kind.Tab);

        readonly FlatButton btnMain = new FlatButton("Bitte warten", FlatButton.Kind.Primary);
        readonly FlatButton btnJoin = new FlatButton("Server beitreten", FlatButton.Kind.Normal);
        readonly FlatButton btnFolder = new FlatButton("Ordner …", FlatButton.Kind.Normal);
        readonly FlatButton btnRepair = new FlatButton("Reparieren", FlatButton.Kind.Normal);
        readonly FlatButton btnCopy = new FlatButton("Kopieren", FlatButton.Kind.Normal);
        readonly FlatButton btnJoinCode = new FlatButton("Beitreten", FlatButton.Kind.Normal);
        readonly TextBox txtJoin = new TextBox();
        readonly ThinProgress bar = new ThinProgress();
        readonly TextBox txtPort = new TextBox(), txtIp = new TextBox();
        readonly CheckBox chkRestart = new CheckBox(), chkUpdate = new CheckBox();

        /// <summary>
        /// Card and footer rectangles computed in LayoutControls; both painting and control
        /// placement are relative to them.
        /// </summary>
        Rectangle rLeft, rRight, rFooter;

        readonly System.Windows.Forms.Timer ui = new System.Windows.Forms.Timer { Interval = 120 };
        /// <summary>
        /// Starts true so the first timer tick copies state and paints.
        /// </summary>
        volatile bool dirty = true;

        /// <summary>
        /// updated only selects the first status note passed to CheckForUpdates.
        /// </summary>
        public MainForm(bool updated, string snapshotFile = null) {
            snapshot = snapshotFile;
            Text = "ANWESEND";
            ClientSize = new Size(1140, 700);
            MinimumSize = new Size(1000, 640);
            BackColor = Theme.Bg;
            ForeColor = Theme.Ink;
            Font = Theme.F(10f);
            StartPosition = FormStartPosition.CenterScreen;
            // Full user painting with double buffering lets OnPaint draw the background image,
            // cards and text in one pass without flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // If the icon cannot be extracted the window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("hero.jpg"))
                if (s != null) using (var img = Image.FromStream(s)) hero = new Bitmap(img);

            foreach (var t in new[] { txtPort, txtIp, txtJoin }) {
                t.BorderStyle = BorderStyle.FixedSingle;
                t.BackColor = Theme.Field;
                t.ForeColor = Theme.Ink;
                t.Font = Theme.F(11f);
            }
            txtPort.Text = "7777"; txtPort.MaxLength = 5;
            txtIp.MaxLength = 64;
            txtJoin.MaxLength = 64;
            txtJoin.Font = Theme.F(12f, FontStyle.Regular, "Consolas");
            txtJoin.Text = Settings.LastJoin;
            // The cue banner needs a window handle, so it is set once the handle exists.
            txtJoin.HandleCreated += (s, e) => Theme.Cue(txtJoin, "Beitrittscode oder IP:Port");
            // Enter acts like the join button only while that button is enabled; SuppressKeyPress
            // stops the key from reaching the text box.
            txtJoin.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return && btnJoinCode.Enabled) { e.SuppressKeyPress = true; JoinCode(); } };

            foreach (var c in new[] { chkRestart, chkUpdate }) {
                c.ForeColor = Theme.Ink;
                c.BackColor = Theme.Card;
                c.Font = Theme.F(10f);
                c.AutoSize = true;
                c.Checked = true;
            }
            chkRestart.Text = "Nach Absturz automatisch neu starten";
            chkUpdate.Text = "Automatisch aktualisieren, wenn niemand spielt";

            Controls.AddRange(new Control[] { tabPlay, tabServer, btnMain, btnJoin, btnFolder, btnRepair, btnCopy, bar,
                txtPort, txtIp, chkRestart, chkUpdate, txtJoin, btnJoinCode });
            tabPlay.Click += (s, e) => SetView(View.Play);
            tabServer.Click += (s, e) => SetView(View.Server);
            btnMain.Click += (s, e) => MainAction();
            // Joins the server named in the remote manifest; with no manifest Play gets null and
            // starts the game without a target.
            btnJoin.Click += (s, e) => Play(remote != null ? remote.Server : null);
            btnJoinCode.Click += (s, e) => JoinCode();
            btnRepair.Click += (s, e) => RunUpdate(true);
            btnFolder.Click += (s, e) => ChangeFolder();
            // Copies only when a join code exists, then flags a repaint to show the confirmation.
            btnCopy.Click += (s, e) => { if (!string.IsNullOrEmpty(srv.Code)) { Clipboard.SetText(srv.Code); detail = "Beitrittscode kopiert."; dirty = true; } };
            ui.Tick += (s, e) => UiTick();
            FormClosing += OnClosing;
            // Layout, the UI timer and the network work start only after the window is visible,
            // and Startup runs on a pool thread so the window stays responsive.
            Shown += (s, e) => {
                Theme.DarkTitle(this);
                LayoutControls();
                ui.Start();
                Task.Run(() => Startup(updated));
            };

            Resize += (s, e) => LayoutControls();
            // Sets control visibility and tab state before the window is first shown.
            SetView(View.Play);
        }

        /// <summary>
        /// At the default 1140×700 client size: splitX is 638, rLeft is 48..638 (590 wide, 406
        /// high), rRight starts at 662 and is 430 wide, and the footer starts at y 580.
        /// </summary>
        void LayoutControls() {
            var w = ClientSize.Width; var h = ClientSize.Height;
            const int M = 48;
            tabServer.SetBounds(w - M - 112, 38, 112, 34);
            tabPlay.SetBounds(w - M - 112 - 120, 38, 112, 34);

            // top leaves room for the title and subtitle drawn by OnPaint; btmArea is the footer
            // band.
            int top = 150, btmArea = 120;
            int splitX = (int)(w * 0.56);
            rLeft = new Rectangle(M, top, splitX - M, h - top - btmArea - 24);
            rRight = new Rectangle(rLeft.Right + 24, top, w - M - rLeft.Right - 24, rLeft.Height);
            rFooter = new Rectangle(M, h - btmArea, w - 2 * M, btmArea - 28);

            // Both footer buttons are anchored to the right edge; with width 1140, btnMain starts
            // at 862 and btnJoin at 658.
            btnMain.SetBounds(w - M - 230, rFooter.Y + 14, 230, 62);
            btnJoin.SetBounds(btnMain.Left - 14 - 190, rFooter.Y + 14, 190, 62);
            // The bar ends 40 px before btnJoin; its width also bounds the status and detail text
            // in OnPaint (570 px at default size).
            bar.SetBounds(M, rFooter.Y + 66, btnJoin.Left - M - 40, 8);

            // Folder and repair share the card width less margins and gap: (430 − 60) / 2 = 185 px
            // each at default size.
            btnFolder.SetBounds(rRight.X + 24, rRight.Bottom - 58, (rRight.Width - 60) / 2, 38);
            btnRepair.SetBounds(btnFolder.Right + 12, rRight.Bottom - 58, (rRight.Width - 60) / 2, 38);

            // txtJoin leaves 132 px at the right for the 12 px gap and the 120 px join button.
            txtJoin.SetBounds(rRight.X + 24, rRight.Bottom - 104, rRight.Width - 48 - 132, 30);
            btnJoinCode.SetBounds(txtJoin.Right + 12, rRight.Bottom - 106, 120, 34);

            txtPort.SetBounds(rRight.X + 24, rRight.Y + 86, 110, 28);
            txtIp.SetBounds(rRight.X + 24, rRight.Y + 156, rRight.Width - 48, 28);
            chkRestart.Location = new Point(rRight.X + 22, rRight.Y + 204);
            chkUpdate.Location = new Point(rRight.X + 22, rRight.Y + 234);
            // Placed to the right of the join code that PaintServer draws at rLeft.X + 24 + 112.
            btnCopy.SetBounds(rLeft.X + 24 + 340, rLeft.Y + 174, 110, 32);
            Invalidate();
        }

        /// <summary>
        /// Only flips visibility and texts; no data is reloaded here.
        /// </summary>
        void SetView(View v) {
            view = v;
            tabPlay.Selected = v == View.Play;
            tabServer.Selected = v == View.Server;
            bool play = v == View.Play;
            btnFolder.Visible = btnRepair.Visible = btnJoin.Visible = txtJoin.Visible = btnJoinCode.Visible = play;
            txtPort.Visible = txtIp.Visible = chkRestart.Visible = chkUpdate.Visible = btnCopy.Visible = !play;
            tabPlay.Invalidate(); tabServer.Invalidate();
            // While busy, status belongs to the running task and is not overwritten.
            if (!busy) {
                // With no plan, status is kept when remote is also null (for example the
                // connection error), otherwise it becomes a neutral ready text.
                if (play) { var p = plan; status = p == null ? (remote == null ? status : "Bereit.") : (p.UpToDate ? "Bereit zum Spielen." : installed == null ? "Bereit zur Installation." : "Update verfügbar."); }
                else status = host != null && host.IsActive ? "Server läuft." : installed == null ? "Zum Hosten zuerst das Spiel installieren." : "Server ist gestoppt.";
                dirty = true;
            }
            UpdateButtons();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            int w = ClientSize.Width, h = ClientSize.Height;

            g.Clear(Theme.Bg);
            if (hero != null) {
                // Cover, right aligned
                float sx = Math.Max((float)w / hero.Width, (float)h / hero.Height);
                float iw = hero.Width * sx, ih = hero.Height * sx;
                // Centred, then shifted right by 8 % of the width (91 px at 1140), so in the
                // example the image starts about 39 px from the left.
                g.DrawImage(hero, (w - iw) / 2 + w * 0.08f, (h - ih) / 2, iw, ih);
                // Horizontal shade from nearly opaque on the left to light on the right, keeping
                // the text over the cards readable.
                using (var b = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(235, 12, 11, 10), Color.FromArgb(70, 12, 11, 10), 0f))
                    g.FillRectangle(b, 0, 0, w, h);
                // Vertical shade over the lower half, transparent at the middle and nearly opaque
                // at the bottom behind the footer.
                using (var b = new LinearGradientBrush(new Rectangle(0, h / 2, w, h / 2 + 1), Color.FromArgb(0, 12, 11, 10), Color.FromArgb(240, 12, 11, 10), 90f))
                    g.FillRectangle(b, 0, h / 2, w, h / 2 + 1);
            }

            using (var f = Theme.F(42f, FontStyle.Regular, "Segoe UI Light"))
                TextRenderer.DrawText(g, "ANWESEND", f, new Point(42, 22), Theme.Ink);
            using (var f = Theme.F(11f))
                TextRenderer.DrawText(g, "FALKENSTRASSE 17   ·   PSYCHOLOGISCHER KOOP-HORROR FÜR ZWEI", f, new Point(50, 96), Theme.Accent);

            if (view == View.Play) PaintPlay(g); else PaintServer(g);

            // Limited to the bar's width with an ellipsis so long text never runs under the footer
            // buttons.
            using (var f = Theme.F(13f, FontStyle.Bold))
                TextRenderer.DrawText(g, status, f, new Rectangle(rFooter.X, rFooter.Y + 10, bar.Width, 28), Theme.Ink, TextFormatFlags.EndEllipsis);
            using (var f = Theme.F(9.5f))
                TextRenderer.DrawText(g, detail, f, new Rectangle(rFooter.X, rFooter.Y + 38, bar.Width, 22), Theme.Dim, TextFormatFlags.EndEllipsis);
            using (var f = Theme.F(8.5f))
                TextRenderer.DrawText(g, "Launcher " + Config.Version + "  ·  Kanal " + Settings.Channel, f, new Point(rFooter.X, rFooter.Bottom - 4), Theme.Faint);
        }

        void Caption(Graphics g, string text, int x, int y) {
            using (var f = Theme.F(8.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, text.ToUpperInvariant(), f, new Point(x, y), Theme.Accent);
        }
        /// <summary>
        /// The label takes a fixed 118 px column; the value fills the rest and is cut with an
        /// ellipsis.
        /// </summary>
        void Row(Graphics g, string label, string value, int x, int y, int w, Color? color = null) {
            using (var f = Theme.F(10f))
                TextRenderer.DrawText(g, label, f, new Point(x, y), Theme.Dim);
            using (var f = Theme.F(11f, FontStyle.Bold))
                TextRenderer.DrawText(g, value, f, new Rectangle(x + 118, y - 2, w - 118, 24), color ?? Theme.Ink, TextFormatFlags.EndEllipsis);
        }

        void PaintPlay(Graphics g) {
            Theme.CardBox(g, rLeft);
            Caption(g, "Neuigkeiten", rLeft.X + 24, rLeft.Y + 20);
            if (remote != null) {
                using (var f = Theme.F(15f, FontStyle.Bold))
                    TextRenderer.DrawText(g, "Version " + remote.Version, f, new Point(rLeft.X + 22, rLeft.Y + 44), Theme.Ink);
                using (var f = Theme.F(9.5f))
                    TextRenderer.DrawText(g, Date(remote.Created), f, new Point(rLeft.X + 24, rLeft.Y + 74), Theme.Dim);
                // Null notes give no lines; lines beginning with "- " are turned into bullets.
                var lines = (remote.Notes ?? "").Replace("\r", "").Split('\n').Select(l => l.StartsWith("- ") ? "•  " + l.Substring(2) : l);
                using (var f = Theme.F(10.5f))
                    TextRenderer.DrawText(g, string.Join("\n", lines), f, new Rectangle(rLeft.X + 24, rLeft.Y + 104, rLeft.Width - 48, rLeft.Height - 120),
                        Color.FromArgb(225, 220, 208), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            } else {
                // This depends on the failure status set in CheckForUpdates starting with "Keine".
                using (var f = Theme.F(11f))
                    TextRenderer.DrawText(g, status.StartsWith("Keine") ? "Keine Verbindung zum Update-Server." : "Lade Neuigkeiten …", f,
                        new Point(rLeft.X + 24, rLeft.Y + 52), Theme.Dim);
            }

            Theme.CardBox(g, rRight);
            Caption(g, "Installation", rRight.X + 24, rRight.Y + 20);
            int y = rRight.Y + 52, w = rRight.Width - 48;
            Row(g, "Installiert", installed == null ? "—" : installed.Version, rRight.X + 24, y, w); y += 32;
            // Highlighted only when both versions are known and differ.
            Row(g, "Verfügbar", remote == null ? "—" : remote.Version, rRight.X + 24, y, w, remote != null && installed != null && installed.Version != remote.Version ? Theme.AccentHi : (Color?)null); y += 32;
            Row(g, "Download", plan == null ? "—" : plan.UpToDate ? "nichts – alles aktuell" : Mb(plan.DownloadBytes), rRight.X + 24, y, w); y += 32;
            Row(g, "Spielgröße", remote == null ? "—" : Mb(remote.Total), rRight.X + 24, y, w); y += 34;
            using (var f = Theme.F(8.5f))
                TextRenderer.DrawText(g, Settings.InstallDir, f, new Rectangle(rRight.X + 24, y, w, 18), Theme.Faint, TextFormatFlags.PathEllipsis);

            // Caption above txtJoin, which sits at rRight.Bottom − 104.
            Caption(g, "Mitspieler beitreten", rRight.X + 24, rRight.Bottom - 128);
        }

        void PaintServer(Graphics g) {
            Theme.CardBox(g, rLeft);
            Caption(g, "Spielserver", rLeft.X + 24, rLeft.Y + 20);
            // active covers a host that exists but is not yet listening, for example while
            // starting or waiting to restart.
            bool active = host != null && host.IsActive;
            // Green when listening, accent while active but not yet listening, faint when stopped.
            using (var b = new SolidBrush(srv.Listening ? Theme.Good : (active ? Theme.Accent : Theme.Faint)))
                g.FillEllipse(b, rLeft.X + 24, rLeft.Y + 52, 14, 14);
            // Listening shows Wartung when Drain is set; otherwise an active host shows starting
            // or waiting for restart depending on Running.
            string state = srv.Listening ? (srv.Drain ? "Wartung" : "Läuft") : (active ? (srv.Running ? "Startet …" : "Wartet auf Neustart …") : "Gestoppt");
            using (var f = Theme.F(15f, FontStyle.Bold))
                TextRenderer.DrawText(g, state, f, new Point(rLeft.X + 46, rLeft.Y + 44), Theme.Ink);
            if (srv.Listening)
                using (var f = Theme.F(9.5f))
                    TextRenderer.DrawText(g, "seit " + srv.Since.ToString("HH:mm") + " Uhr  ·  Version " + srv.Version,
                        f, new Point(rLeft.X + 46, rLeft.Y + 74), Theme.Dim);

            int x = rLeft.X + 24, y = rLeft.Y + 108, w = rLeft.Width - 48;
            // The maximum of 2 is fixed in this text, followed by any player names.
            Row(g, "Spieler", srv.Listening ? (srv.Players + " / 2" + (srv.Names.Length > 0 ? "   " + string.Join(", ", srv.Names) : "")) : "—", x, y, w); y += 32;
            Row(g, "Spielstand", !srv.Listening ? "—" : (srv.Started ? "Kapitel " + srv.Chapter : "Lobby"), x, y, w); y += 40;
            using (var f = Theme.F(9.5f))
                TextRenderer.DrawText(g, "Beitrittscode", f, new Point(x, y + 2), Theme.Dim);
            using (var f = Theme.F(20f, FontStyle.Bold, "Consolas"))
                TextRenderer.DrawText(g, string.IsNullOrEmpty(srv.Code) ? "—" : srv.Code, f, new Point(x + 112, y - 6), Theme.AccentHi);
            y += 46;
            using (var f = Theme.F(9.5f))
                TextRenderer.DrawText(g, "Spieler geben den Code im Launcher unter „Mitspieler beitreten“ ein oder im Spiel unter „Lobby beitreten“. Nur UDP " + PortValue() + " wird gebraucht.",
                    f, new Rectangle(x, y, w, 40), Theme.Dim, TextFormatFlags.WordBreak);
            y += 44;

            var log = new Rectangle(x, y, w, rLeft.Bottom - y - 18);
            // The log box is drawn only when more than 40 px tall, so small windows skip it.
            if (log.Height > 40) {
                using (var path = Theme.Round(log, 8f))
                using (var b = new SolidBrush(Color.FromArgb(200, 8, 8, 7)))
                    g.FillPath(b, path);
                using (var f = Theme.F(8.5f, FontStyle.Regular, "Consolas"))
                    TextRenderer.DrawText(g, srvLog.Length == 0 ? "Noch kein Server-Log." : string.Join("\n", srvLog), f,
                        Rectangle.Inflate(log, -10, -8), Color.FromArgb(190, 184, 170),
                        TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }

            Theme.CardBox(g, rRight);
            Caption(g, "Einstellungen", rRight.X + 24, rRight.Y + 20);
            using (var f = Theme.F(9.5f)) {
                TextRenderer.DrawText(g, "Port (UDP)", f, new Point(rRight.X + 24, rRight.Y + 62), Theme.Dim);
                TextRenderer.DrawText(g, "Öffentliche IP (nur hinter einem Router nötig)", f, new Point(rRight.X + 24, rRight.Y + 132), Theme.Dim);
                TextRenderer.DrawText(g, "Der Server nutzt diese Installation (" + (installed == null ? "nicht installiert" : "Version " + installed.Version) + ") und läuft ohne Grafik und Ton. Windows fragt beim ersten Start evtl. nach Netzwerkzugriff – bitte erlauben. Für einen Server rund um die Uhr: Server-Werkzeuge (Doku).",
                    f, new Rectangle(rRight.X + 24, rRight.Y + 270, rRight.Width - 48, rRight.Height - 290), Theme.Dim, TextFormatFlags.WordBreak);
            }
        }

        /// <summary>
        /// Falls back to 7777 for text that is not a number or lies outside 1..65535, e.g. "0",
        /// "70000" or an empty field.
        /// </summary>
        int PortValue() {
            int p; return int.TryParse(txtPort.Text, out p) && p > 0 && p < 65536 ? p : 7777;
        }

        // ---------------------------------------------------------------- UI tick

        void UiTick() {
            // Server status is polled only in the Server view, at most once a second; without a
            // host an empty status is shown.
            if (view == View.Server && DateTime.Now >= nextSrvPoll) {
                nextSrvPoll = DateTime.Now.AddSeconds(1);
                if (host != null) { srv = host.Read(); srvLog = host.TailLog(9); } else srv = new ServerStatus();
                UpdateButtons();
                dirty = true;
            }
            // Nothing is redrawn unless some thread set dirty since the last tick.
            if (!dirty) return;
            dirty = false;
            bar.Value = progress;
            bar.Busy = busy;
            // Progress and busy are copied here on the UI thread because worker threads only write
            // the plain fields.
            Invalidate(new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
        }

        void UpdateButtons() {
            // Called from worker threads as well, so it re-posts itself to the UI thread before
            // touching controls.
            if (InvokeRequired) { BeginInvoke(new Action(UpdateButtons)); return; }
            bool idle = !busy;

            bool running = host != null && host.IsActive;
            if (view == View.Play) {
                // MainAction compares this text, so any change to these labels must be made there
                // too.
                btnMain.Text = busy ? "Läuft …" :
                    (plan == null ? (installed != null ? "Spielen (offline)" : "Erneut prüfen") :
                     plan.UpToDate ? "Spielen" : installed == null ? "Installieren" : "Aktualisieren");
                // While a hosted server is active, all game actions on the Play view are disabled.
                btnMain.Enabled = idle && !running;
                btnJoin.Enabled = idle && !running && installed != null && plan != null && plan.UpToDate && remote != null && !string.IsNullOrEmpty(remote.Server);
                // Joining by code or address works offline (plan null) or when up to date, but not
                // while an update is pending.
                btnJoinCode.Enabled = txtJoin.Enabled = idle && !running && installed != null && (plan == null || plan.UpToDate);
                btnRepair.Enabled = idle && !running && installed != null && remote != null;
                btnFolder.Enabled = idle && !running;
            } else {
                btnMain.Text = running ? "Server stoppen" : "Server starten";
                // Starting needs an installation; stopping is allowed whenever no task is busy.
                btnMain.Enabled = idle && (running || installed != null);
                txtPort.Enabled = txtIp.Enabled = chkRestart.Enabled = chkUpdate.Enabled = !running;
                btnCopy.Enabled = !string.IsNullOrEmpty(srv.Code);
            }
            // The tabs are locked while busy so a task's status text is not replaced by SetView.
            tabPlay.Enabled = tabServer.Enabled = idle;
        }

        /// <summary>
        /// A null detail keeps the current detail text; any call flags a repaint.
        /// </summary>
        void Set(string s, string d = null) { status = s; if (d != null) detail = d; dirty = true; }

        // ---------------------------------------------------------------- Actions

        void Startup(bool updated) {
            // Runs on a pool thread from the Shown handler.
            try {
                Set("Suche nach Launcher-Updates …", null);
                string upd = SelfUpdate.Run(s => Set(s, null));
                // A non-null result restarts the launcher with --updated and closes this window;
                // capture mode carries on instead.
                if (upd != null && snapshot == null) {
                    Process.Start(Application.ExecutablePath, "--updated");
                    BeginInvoke(new Action(Close));
                    return;
                }
            } catch (Exception e) { detail = "Launcher-Update übersprungen: " + Msg(e); }
            CheckForUpdates(updated ? "Launcher wurde aktualisiert." : null);
        }

        void CheckForUpdates(string note) {
            try {
                var u = new Updater(Settings.InstallDir);
                // RecoverJournal runs before the installed manifest is read.
                u.RecoverJournal();
                installed = u.Installed();
                Set("Suche nach Updates …", null);
                remote = Updater.RemoteManifest(Settings.Channel);
                // Plans without repair; a null remote leaves no plan.
                plan = remote == null ? null : u.Plan(remote, false, CancellationToken.None);
                // The optional note replaces the computed status; the detail shows the download
                // size only when there is something to load.
                Set(note ?? (plan == null ? "Noch keine Version veröffentlicht." : plan.UpToDate ? "Bereit zum Spielen." : installed == null ? "Bereit zur Installation." : "Update verfügbar."),
                    plan != null && !plan.UpToDate ? ((installed == null ? "Erstinstallation: " : "Nur geänderte Teile werden geladen: ") + Mb(plan.DownloadBytes)) : "");
            } catch (Exception e) {
                // Clearing remote and plan makes UpdateButtons offer offline play or a retry;
                // installed keeps whatever it held before the failure.
                remote = null; plan = null;
                Set("Keine Verbindung zum Update-Server.", Msg(e));
            }
            UpdateButtons();
            // In capture mode the picture is taken on the UI thread: the timer is stopped, one
            // forced tick copies state, and Refresh paints synchronously before saving.
            if (snapshot != null) BeginInvoke(new Action(() => {
                ui.Stop(); UiTick(); dirty = true; Refresh();
                SaveSnapshot();
            }));
        }

        void SaveSnapshot() {
            // A snapshot path containing "server" switches to the Server view and reads the host
            // status before capturing.
            if (view == View.Play && snapshot.Contains("server")) { SetView(View.Server); srv = host != null ? host.Read() : srv; Refresh(); }
            using (var bmp = new Bitmap(Width, Height))
            { DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height)); DrawControls(bmp); bmp.Save(snapshot); }
            // OnClosing returns early in capture mode, so this close never prompts.
            Close();
        }

        // Mono's DrawToBitmap paints the form alone, at the bitmap's origin; .NET's already holds the controls.
        void DrawControls(Bitmap bmp) {
            // Returns at once unless the Mono runtime type is present.
            if (Type.GetType("Mono.Runtime") == null) return;
            using (var g = Graphics.FromImage(bmp))
                foreach (Control c in Controls.Cast<Control>().Where(k => k.Visible).Reverse())
                    using (var part = new Bitmap(c.Width, c.Height)) {
                        c.DrawToBitmap(part, new Rectangle(0, 0, c.Width, c.Height));
                        g.DrawImage(part, c.Left, c.Top);
                    }
        }

        /// <summary>
        /// Dispatch on the label set by UpdateButtons: both "Spielen" and "Spielen (offline)" start
        /// the game without a target.
        /// </summary>
        void MainAction() {
            if (view == View.Server) { ToggleServer(); return; }
            if (btnMain.Text.StartsWith("Spielen")) { Play(null); return; }
            // A retry runs the update check on a worker and clears busy afterwards.
            if (btnMain.Text == "Erneut prüfen") { busy = true; UpdateButtons(); Task.Run(() => { CheckForUpdates(null); busy = false; UpdateButtons(); }); return; }
            RunUpdate(false);
        }

        /// <summary>
        /// repair is passed to Plan; an up-to-date result then means every file checked out.
        /// </summary>
        void RunUpdate(bool repair) {
            // Nothing to install or repair without a remote manifest.
            if (remote == null) return;
            busy = true;
            UpdateButtons();
            cts = new CancellationTokenSource();
            var token = cts.Token;
            Task.Run(() => {
                // Updater log lines go straight into the footer detail.
                var u = new Updater(Settings.InstallDir) { Log = s => { detail = s; dirty = true; } };
                var sw = Stopwatch.StartNew();
                u.OnProgress = p => {
                    progressStage = p.Stage;
                    // Done 300 of Total 1200 gives 0.25; a Total of 0 gives 0 instead of dividing
                    // by zero.
                    progress = p.Total > 0 ? (double)p.Done / p.Total : 0;
                    status = p.Stage + " …";
                    // An empty detail keeps the previous line visible.
                    if (p.Detail != "") detail = p.Detail;
                    dirty = true;
                };
                try {
                    var pl = u.Plan(remote, repair, token);
                    // Apply runs only when the plan has work; otherwise the refreshed check
                    // reports the result.
                    if (!pl.UpToDate) u.Apply(pl, token);
                    // busy is cleared before CheckForUpdates so that its UpdateButtons call enables the
                    // buttons again.
                    progress = 0; busy = false;
                    CheckForUpdates(repair ? (pl.UpToDate ? "Alle Dateien sind in Ordnung." : "Reparatur abgeschlossen.") : "Version " + remote.Version + " ist installiert.");
                } catch (Exception e) {
                    progress = 0; busy = false;
                    // A cancelled token gives the resume message; any other failure shows the
                    // exception text.
                    Set(token.IsCancellationRequested ? "Abgebrochen – geht beim nächsten Start weiter." : "Fehler", Msg(e));
                }
                UpdateButtons();
            });
        }

        void Play(string target) {
            // The installed manifest is preferred for the executable name, falling back to the
            // remote one.
            var m = installed ?? remote;
            if (m == null) return;
            string exe = Path.Combine(Settings.InstallDir, m.Exe);
            // Checks the file first so a missing game gives a clear message instead of a start
            // failure.
            if (!File.Exists(exe)) { Set("Spiel nicht gefunden.", "Bitte installieren oder reparieren."); return; }
            bool joining = !string.IsNullOrEmpty(target);
            // A target is passed as a single -AnwJoin argument; without one the game starts with
            // no arguments.
            string args = joining ? "-AnwJoin=" + target : "";
            try {
                // Started directly, not through the shell, with the install folder as working
                // directory.
                Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = Settings.InstallDir, UseShellExecute = false });
                Set(joining ? "Spiel startet und verbindet mit " + target + " …" : "Spiel startet …",
                    joining ? "Klappt es nicht, steht der Grund im Hauptmenü des Spiels." : "Viel Spaß – und bleibt zusammen.");
            } catch (Exception e) { Set("Spiel konnte nicht starten.", Msg(e)); }
        }

        void JoinCode() {
            string t;
            if (!JoinTarget(txtJoin.Text, out t)) {
                Set("Das ist kein gültiger Code und keine Adresse.", "Beispiele: 4K8QZ-1M7TA  ·  192.168.0.12:7777  ·  spiel.example:7777");
                return;
            }
            // The normalised form is written back and remembered; a failed save is ignored and the
            // game still starts.
            txtJoin.Text = t;
            Settings.LastJoin = t;
            try { Settings.Save(); } catch { }
            Play(t);
        }

        // Code (10 Zeichen) oder Adresse. Testbar ohne UI.
        public static bool JoinTarget(string text, out string target) {
            // Null becomes empty; empty or longer than 64 characters is rejected.
            target = (text ?? "").Trim();
            if (target.Length == 0 || target.Length > 64) return false;
            string c = target.ToUpperInvariant().Replace("-", "").Replace(" ", "").Replace('O', '0').Replace('I', '1').Replace('L', '1');
            // Exactly 10 characters from the 32-character alphabet (no I, L, O or U) count as a
            // code and are regrouped as "4K8QZ-1M7TA".
            if (c.Length == 10 && c.All(ch => "0123456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(ch) >= 0)) {
                target = c.Substring(0, 5) + "-" + c.Substring(5);
                return true;
            }

            // Otherwise the trimmed text, not the normalised one, is parsed as host with an
            // optional port.
            string host = target;
            int port = 7777;
            int colon = target.LastIndexOf(':');
            if (colon >= 0) {
                // A port part that is not a number in 1..65535 rejects the whole input.
                if (!int.TryParse(target.Substring(colon + 1), out port) || port < 1 || port > 65535) return false;
                host = target.Substring(0, colon);
            }
            // The host needs a dot, so single names such as "localhost" are rejected; without a
            // port, "spiel.example" becomes "spiel.example:7777".
            if (host.Length == 0 || host.Length > 253 || !host.Contains(".")) return false;
            // Only ASCII letters, digits, dots and hyphens are allowed, which also rules out
            // bracketed or colon addresses.
            if (!host.All(ch => (ch < 128 && (char.IsLetterOrDigit(ch) || ch == '.' || ch == '-')))) return false;
            target = host + ":" + port.ToString();
            return true;
        }

        void ChangeFolder() {
            using (var dlg = new FolderBrowserDialog { Description = "Ordner für ANWESEND wählen (das Spiel braucht ca. 4 GB)", SelectedPath = Settings.InstallDir }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string chosen = dlg.SelectedPath;
                // Pointing at a non-empty folder that isn't ours → put the game in a subfolder instead of spilling.
                if (Directory.Exists(chosen) && Directory.EnumerateFileSystemEntries(chosen).Any()
                    && !File.Exists(Path.Combine(chosen, ".anwesend", "installed.json"))
                    && !File.Exists(Path.Combine(chosen, "ANWESEND_UE.exe")))
                    chosen = Path.Combine(chosen, "ANWESEND");
                // The new folder is saved, then the installation state is checked again there on a
                // worker thread.
                Settings.InstallDir = chosen;
                Settings.Save();
                busy = true; UpdateButtons();
                Task.Run(() => { CheckForUpdates(null); busy = false; UpdateButtons(); });
            }
        }

        // ---------------------------------------------------------------- Server

        void ToggleServer() {
            // Stopping runs on a worker; the local h is the instance stopped even if host is
            // replaced later.
            if (host != null && host.IsActive) {
                busy = true; UpdateButtons();
                Set("Server wird gestoppt …", null);
                var h = host;
                Task.Run(() => { h.Stop(); busy = false; Set("Server gestoppt.", null); UpdateButtons(); });
                return;
            }
            try {
                // A previous, inactive host is disposed before a new one takes its place.
                if (host != null) host.Dispose();
                host = new ServerHost(Settings.InstallDir) {
                    Port = PortValue(),
                    PublicIp = txtIp.Text.Trim(),
                    AutoRestart = chkRestart.Checked,
                    AutoUpdate = chkUpdate.Checked && chkRestart.Checked,
                    Log = s => { detail = s; dirty = true; }
                };
                host.Start();
                Set("Server startet auf UDP-Port " + host.Port + " …", null);
            } catch (Exception e) { Set("Server konnte nicht starten.", Msg(e)); }
            UpdateButtons();
        }

        void OnClosing(object sender, FormClosingEventArgs e) {
            if (snapshot != null) return; // hidden stills must never get stopped or cancelled
            // While any task is busy the user can keep the window open; answering No cancels the
            // close.
            if (busy && MessageBox.Show(this, "Download abbrechen? Er wird beim nächsten Start fortgesetzt.", "ANWESEND",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) {
                e.Cancel = true; return;
            }
            // An active server is stopped synchronously before the window closes, after the user
            // confirms.
            if (host != null && host.IsActive) {
                if (MessageBox.Show(this, "Der Spielserver läuft noch" + (srv.Players > 0 ? " und es spielen " + srv.Players + " Personen" : "") + ".\nBeim Schließen wird er beendet.",
                        "ANWESEND", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel) {
                    e.Cancel = true; return;
                }
                host.Stop();
            }
            // Cancels the last update task's token, if one was started.
            if (cts != null) cts.Cancel();
        }

        /// <summary>
        /// Under 1 MiB shows KB, under 1 GiB MB with one decimal, above that GB with two; 5242880
        /// bytes gives 5 MB, formatted in the current culture.
        /// </summary>
        static string Mb(long b) { return b >= 1048576 ? (b >= 1073741824 ? (b / 1073741824.0).ToString("N2") + " GB" : (b / 1048576.0).ToString("N1") + " MB") : (b / 1024.0).ToString("N0") + " KB"; }
        // ISO date to a German date string; unparseable input is returned unchanged.
        static string Date(string iso) {
            DateTime d;
            // The parsed time is converted to local time before formatting.
            return DateTime.TryParse(iso, out d) ? "veröffentlicht am " + d.ToLocalTime().ToString("dd.MM.yyyy 'um' HH:mm") : iso;
        }
        /// <summary>
        /// Unwraps nested AggregateExceptions down to the first inner exception so the shown
        /// message is the underlying cause.
        /// </summary>
        static string Msg(Exception e) {
            while (e is AggregateException && e.InnerException != null) e = e.InnerException;
            return e.Message;
        }
    }
}
