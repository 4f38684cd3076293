using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Anwesend.Launcher
{
    public static class SelfUpdate
    {
        // Compares the first three dotted parts numerically; parts that are not numbers count as zero.
        public static int Compare(string a, string b)
        {
            Func<string, int[]> parts = delegate(string v)
            {
                string[] s = (v ?? "0").Split('.');
                var n = s.Select(delegate(string x) { int k; return int.TryParse(x, out k) ? k : 0; }).Concat(new[] { 0, 0, 0 });
                return n.Take(3).ToArray();
            };
            var x = parts(a); var y = parts(b);
            for (int i = 0; i < 3; i++)
                if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return 0;
        }

        // Replace this executable with the version the release manifest names. Returns the new version, or null if current.
        public static string Run(Action<string> status)
        {
            string self = Application.ExecutablePath;
            // Earlier updates left their backups behind; remove them now that this process has started once more.
            try { foreach (string old in Directory.GetFiles(Path.GetDirectoryName(self), Path.GetFileName(self) + ".old*")) File.Delete(old); }
            catch { }
            var remote = Updater.Latest("launcher", Settings.Channel);
            // Only a strictly newer version than this build's own is installed; a missing release
            // returns null.
            if (remote == null || Compare((string)remote["version"], Config.Version) <= 0) return null;
            var art = (Dictionary<string, object>)remote["artifact"];
            string url = (string)art["url"];
            // Only accept downloads from the update bucket.
            if (!url.StartsWith(Config.BaseUrl + "/", StringComparison.Ordinal)) return null;
            status("Neuer Launcher " + remote["version"] + " wird geladen ...");
            byte[] zipData;
            using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                zipData = http.GetByteArrayAsync(url).Result;
            string hash;
            using (var sha = System.Security.Cryptography.SHA256.Create()) hash = Signing.Hex(sha.ComputeHash(zipData));
            // Size and hash are checked before anything is unpacked or written, so a mismatch
            // throws with the disk untouched.
            if (zipData.Length != Convert.ToInt64(art["size"]) || hash != (string)art["sha256"])
                throw new InvalidDataException("Launcher-Download beschaedigt.");
            byte[] exe, sig;
            using (var zip = new System.IO.Compression.ZipArchive(new MemoryStream(zipData), System.IO.Compression.ZipArchiveMode.Read))
            {
                Func<string, byte[]> load = delegate(string n)
                {
                    var e = zip.GetEntry(n);
                    if (e == null) throw new InvalidDataException("Launcher-Paket unvollstaendig.");
                    using (var s = e.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
                };
                exe = load("AnwesendLauncher.exe");
                sig = load("AnwesendLauncher.exe.sig");
            }
            if (!Signing.Verify(exe, sig)) throw new InvalidDataException("Signatur des neuen Launchers ungueltig.");
            // Windows lets you rename a running executable.
            string next = self + ".new";
            // The new file is written in full before either rename, so a failed write leaves the
            // running executable in place.
            File.WriteAllBytes(next, exe);
            string backup = self + ".old" + DateTime.Now.Ticks;
            // The backup name carries the tick count, so repeated updates never collide with an
            // earlier backup that could not be deleted; the ".old*" sweep above removes them on a
            // later start.
            File.Move(self, backup);
            File.Move(next, self);
            return (string)remote["version"];
        }
    }
}
