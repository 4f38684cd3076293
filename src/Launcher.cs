/*
 * Keeps a game installation folder in line with a signed manifest from an update server,
 * transferring only the data blocks that neither the local cache nor the installed files already
 * hold. A caller fetches the target manifest with RemoteManifest, asks Plan which files to rebuild
 * or delete and which blocks to download, then hands that plan to Apply. Apply takes an exclusive
 * lock file and first finishes any interrupted install. It then downloads blocks into a hash-named
 * cache, assembles and verifies each file in a staging folder, and commits through a journal that
 * RecoverJournal can replay after a crash. Progress lives in one shared object that Stage resets
 * and Report passes to OnProgress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Anwesend.Launcher
{
    public sealed class Updater
    {
        /// <summary>
        /// One client serves all instances and static methods. Redirects are not followed, so a
        /// redirect answer surfaces as an error in Latest and Range instead of being chased to
        /// another host.
        /// </summary>
        private static readonly HttpClient Http = CreateHttp();

        public readonly string Dir;
        /// <summary>
        /// Meta is the .anwesend folder under Dir. It holds the cache and staging folders plus
        /// installed.json, target.json, commit.json and update.lock.
        /// </summary>
        private readonly string Meta, Cache, Staging;

        public Action<Progress> OnProgress = delegate { };
        public Action<string> Log = delegate { };
        /// <summary>
        /// The same instance is mutated by every stage and passed to OnProgress, so handlers see
        /// later changes to it. Download workers update it under lock(P).
        /// </summary>
        private readonly Progress P = new Progress();

        public Updater(string dir)
        {
            // Normalised to an absolute path so that GameRunning's prefix comparison against
            // process module paths works.
            Dir = Path.GetFullPath(dir);
            Meta = Path.Combine(Dir, ".anwesend");
            Cache = Path.Combine(Meta, "cache");
            Staging = Path.Combine(Meta, "staging");
        }

        private static HttpClient CreateHttp()
        {
            // These settings are process-wide and are applied once, when the static client is
            // first created.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            ServicePointManager.DefaultConnectionLimit = 16;
            var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None });
            // The timeout is per request, so one download range of up to 16 MiB, or a larger lone
            // block, must finish within ten minutes.
            h.Timeout = TimeSpan.FromMinutes(10);
            h.DefaultRequestHeaders.UserAgent.ParseAdd("ANWESEND-Launcher/" + Config.Version);
            return h;
        }

        // === Server ==========================================================

        public static Dictionary<string, object> Latest(string component, string channel)
        {
            // Example: component "game" and channel "dev" give
            // {BaseUrl}/v1/anwesend/game/windows-x64/dev/latest.json.
            var url = string.Format("{0}/v1/{1}/{2}/windows-x64/{3}/latest.json", Config.BaseUrl, Config.Product, component, channel);
            using (var r = Http.GetAsync(url).Result)
            {
                // A missing channel yields null rather than an exception, and RemoteManifest
                // passes that null on to its caller.
                if (r.StatusCode == HttpStatusCode.NotFound) return null;
                r.EnsureSuccessStatusCode();
                return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(r.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>HTTP-Bereich (206) abholen.</summary>
        public static byte[] Range(string url, long from, long to, CancellationToken ct)
        {
            // Allows up to four attempts: failures on attempts 1 to 3 sleep 1, 2 and 3 seconds
            // before retrying. The fourth failure, or any failure after ct is cancelled,
            // propagates, and errors from .Result arrive wrapped in AggregateException.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        req.Headers.Range = new RangeHeaderValue(from, to);
                        using (var resp = Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).Result)
                        {
                            // Only 206 is accepted. A server that ignored the Range header and
                            // sent the whole file with 200 would otherwise be read as if it were
                            // the requested slice.
                            if (resp.StatusCode != HttpStatusCode.PartialContent)
                                throw new IOException("HTTP " + (int)resp.StatusCode + " statt 206 fuer " + url);
                            // Both bounds are inclusive, so 0 to 148 yields 149 bytes. The cast
                            // limits one request to int range.
                            var len = (int)(to - from + 1);
                            var data = new byte[len];
                            using (var s = resp.Content.ReadAsStreamAsync().Result)
                            {
                                int off = 0;
                                // A read may return fewer bytes than asked, so the loop continues
                                // until the buffer is full. An early end of stream counts as a
                                // failed attempt and is retried.
                                while (off < len)
                                {
                                    int n = s.ReadAsync(data, off, len - off, ct).Result;
                                    if (n <= 0) throw new IOException("Verbindung abgebrochen");
                                    off += n;
                                }
                            }
                            return data;
                        }
                    }
                }
                catch (Exception) when (attempt < 4 && !ct.IsCancellationRequested)
                {
                    Thread.Sleep(1000 * attempt);
                }
            }
        }

        /// <summary>Das Manifest des Kanals per Bereichsanfragen aus dem Paket holen.</summary>
        public static Manifest RemoteManifest(string channel)
        {
            // Reads only the front of the package (a 149-byte head, then the manifest bytes, then
            // the next entry header) and never the block data itself.
            var info = Latest("game", channel);
            if (info == null) return null;
            var art = (Dictionary<string, object>)info["artifact"];
            var url = (string)art["url"];
            // The artifact URL must lie under the configured base URL, so latest.json cannot
            // direct downloads to another host.
            if (!url.StartsWith(Config.BaseUrl + "/", StringComparison.Ordinal))
                throw new InvalidDataException("Unerwartete Download-Adresse.");

            var head = Range(url, 0, 148, CancellationToken.None);
            // Expected head layout: entry signature at 0, name manifest.sig at 30, a 64-byte
            // signature at 42 to 105, second entry signature at 106, its 32-bit size at 124, name
            // manifest.json at 136 to 148. The manifest bytes start at 149.
            if (BitConverter.ToUInt32(head, 0) != 0x04034b50 ||
                Encoding.ASCII.GetString(head, 30, 12) != "manifest.sig" ||
                BitConverter.ToUInt32(head, 106) != 0x04034b50 ||
                Encoding.ASCII.GetString(head, 136, 13) != "manifest.json")
                throw new InvalidDataException("Keine ANWESEND-Paketdatei.");

            long manifestSize = BitConverter.ToUInt32(head, 124);
            // Rejects a zero size and caps the manifest at 64 MiB.
            if (manifestSize <= 0 || manifestSize > 64 << 20) throw new InvalidDataException("Paketkopf ungueltig.");
            var sig = new byte[64];
            Buffer.BlockCopy(head, 42, sig, 0, 64);

            // Example: manifestSize 1000 fetches bytes 149 to 1148, then the 60-byte third header
            // at 1149 to 1208, so block data starts at 1209.
            var manifestJson = Range(url, 149, 149 + manifestSize - 1, CancellationToken.None);
            var rest = Range(url, 149 + manifestSize, 149 + manifestSize + 59, CancellationToken.None);
            // The third entry must be named chunks.bin. Block offsets in the manifest are counted
            // from chunkDataStart.
            if (BitConverter.ToUInt32(rest, 0) != 0x04034b50 || Encoding.ASCII.GetString(rest, 30, 10) != "chunks.bin")
                throw new InvalidDataException("Paketdaten fehlen.");
            long chunkDataStart = 149 + manifestSize + 60;

            var m = Manifest.Parse(manifestJson, sig, url, chunkDataStart);
            // The version inside the manifest must equal the one latest.json advertised, so a
            // package that does not match the channel is refused.
            if (m.Version != (string)info["version"])
                throw new InvalidDataException("Version im Manifest passt nicht zum Kanal.");
            return m;
        }

        /// <summary>Zuletzt installiertes Manifest.</summary>
        public Manifest Installed()
        {
            // installed.json only comes into being when RecoverJournal renames target.json, after
            // all moves and deletes of a commit.
            var f = Path.Combine(Meta, "installed.json");
            if (!File.Exists(f)) return null;
            // An unreadable record is treated as no installation, so Plan without repair then
            // marks every target file for rebuild.
            try { return LoadSigned(f); } catch (Exception e) { Log("Installationsdaten unlesbar: " + e.Message); return null; }
        }

        public static Manifest LoadSigned(string file)
        {
            var j = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var e = (Dictionary<string, object>)j.DeserializeObject(File.ReadAllText(file));
            // Re-parses from the stored raw manifest bytes and signature, so a saved manifest goes
            // through the same Manifest.Parse as a downloaded one. The version and installed
            // fields are not read back.
            return Manifest.Parse(Convert.FromBase64String((string)e["manifest"]), Convert.FromBase64String((string)e["signature"]),
                                  (string)e["selfUrl"], Convert.ToInt64(e["selfDataStart"]));
        }

        public static void SaveSigned(Manifest m, string file)
        {
            var j = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var e = new Dictionary<string, object>() { { "version", m.Version }, { "selfUrl", m.SelfUrl }, { "selfDataStart", m.SelfDataStart },
                { "manifest", Convert.ToBase64String(m.RawManifest) }, { "signature", Convert.ToBase64String(m.Signature) }, { "installed", DateTime.UtcNow.ToString("o") } };
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A crash during the write leaves any existing file untouched. Only the short gap
            // between Delete and Move leaves nothing at that name.
            File.WriteAllText(file + ".tmp", j.Serialize(e));
            if (File.Exists(file)) File.Delete(file);
            File.Move(file + ".tmp", file);
        }

        /// <summary>Ob das Spiel aus diesem Ordner gestartet ist (exakter Modulpfad, nicht nur Prozessname).</summary>
        public bool GameRunning()
        {
            foreach (var p in Process.GetProcesses())
            {
                // A cheap name filter runs first, so only matching processes have their module
                // path read.
                if (!p.ProcessName.StartsWith("ANWESEND_UE", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Appending the separator stops a folder such as C:\Games\A from matching a
                    // process under C:\Games\AB.
                    if (p.MainModule.FileName.StartsWith(Dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { return true; } // Im Zweifel: als laufend werten
            }
            return false;
        }

        // === Planung + Anwenden ==============================================

        /// <summary>Was zu tun ist, ohne etwas zu aendern.</summary>
        public UpdatePlan Plan(Manifest target, bool repair, CancellationToken ct)
        {
            // Compares each target file with the disk, trusting the installed manifest's hashes
            // unless repair is set. It then works out which needed blocks are neither in installed
            // files nor in the cache.
            var plan = new UpdatePlan { Target = target };
            var installed = Installed();
            var inst = installed == null ? new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase)
                                         : installed.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);

            Stage("Pruefe Dateien", target.Files.Sum(f => f.Size));
            foreach (var f in target.Files)
            {
                ct.ThrowIfCancellationRequested();
                var full = Paths.Full(Dir, f.Path);
                // A missing file or a size mismatch means a rebuild. The hash checks below run
                // only for files whose size already matches.
                bool have = File.Exists(full) && new FileInfo(full).Length == f.Size;
                // Repair rehashes the file on disk. Normal mode treats an equal hash in the
                // installed manifest as proof of unchanged content, which avoids reading every
                // byte.
                if (have && repair)
                    have = HashFile(full, ct) == f.Hash;
                else if (have)
                {
                    ManifestFile old;
                    have = inst.TryGetValue(f.Path, out old) && old.Hash == f.Hash;
                }
                // Progress advances by the file's size whether or not it was hashed, so the total
                // set by Stage is reached.
                P.Done += f.Size; Report();
                if (!have) { plan.Rebuild.Add(f); plan.RebuildBytes += f.Size; }
            }

            // Files from the previous install that the target no longer lists, and that still
            // exist, are scheduled for deletion. Files never recorded are left alone.
            if (installed != null)
                foreach (var f in installed.Files)
                    if (!target.Files.Any(t => string.Equals(t.Path, f.Path, StringComparison.OrdinalIgnoreCase)) &&
                        File.Exists(Paths.Full(Dir, f.Path)))
                        plan.Delete.Add(f.Path);

            // Blockbedarf: woher holen wir die Bytes?
            var local = LocalChunks(installed);
            foreach (var f in plan.Rebuild)
                foreach (var i in f.Chunks)
                {
                    var c = target.Chunks[i];
                    // A block is downloaded only if neither a size-intact installed file nor the
                    // cache has it. The HashSet counts a block shared by several files once in
                    // DownloadBytes.
                    if (local.ContainsKey(c.Hash) || File.Exists(CachePath(c.Hash))) continue;
                    if (plan.DownloadChunks.Add(c.Hash)) plan.DownloadBytes += c.Size;
                }

            return plan;
        }

        /// <summary>Hashes -> lokaler Fundort in den installierten Dateien.</summary>
        private Dictionary<string, Tuple<string, long>> LocalChunks(Manifest installed)
        {
            // Offsets come from summing block sizes in manifest order. For example, blocks of
            // sizes 100 and 50 place the second at offset 100.
            var map = new Dictionary<string, Tuple<string, long>>();
            if (installed == null) return map;
            foreach (var f in installed.Files)
            {
                var full = Paths.Full(Dir, f.Path);
                // Files whose size differs from the record are skipped because their offsets no
                // longer fit. Contents are not hashed here; ChunkData checks each block as it
                // reads it.
                if (!File.Exists(full) || new FileInfo(full).Length != f.Size) continue;
                long off = 0;
                foreach (var i in f.Chunks)
                {
                    var c = installed.Chunks[i];
                    // When a hash occurs in several places, the first location seen is kept.
                    if (!map.ContainsKey(c.Hash)) map[c.Hash] = Tuple.Create(full, off);
                    off += c.Size;
                }
            }
            return map;
        }

        /// <summary>Laden, zusammenbauen, pruefen und ueber ein Journal einbauen.</summary>
        public void Apply(UpdatePlan plan, CancellationToken ct)
        {
            // Checked before taking the lock. Commit checks again, because downloading and
            // assembling can take long.
            if (GameRunning())
                throw new InvalidOperationException("ANWESEND laeuft noch - bitte zuerst das Spiel beenden.");

            Directory.CreateDirectory(Meta);
            FileStream gate;
            // FileShare.None makes a second opener fail with IOException, which becomes the
            // message below. DeleteOnClose removes the lock file when gate is disposed.
            try { gate = new FileStream(Path.Combine(Meta, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException) { throw new InvalidOperationException("Diese Installation wird gerade schon aktualisiert (zweiter Launcher oder Server-Update)."); }

            // The lock is held across recovery, download, assembly and commit.
            using (gate) ApplyLocked(plan, ct);
        }

        private void ApplyLocked(UpdatePlan plan, CancellationToken ct)
        {
            // A journal left by an interrupted run is completed first, so installed.json read
            // below reflects that run.
            RecoverJournal();
            // Platzbedarf: geladene Bloecke + neu gebaute Dateien (nebeneinander) + etwas Reserve.
            var drive = new DriveInfo(Path.GetPathRoot(Dir));
            // Example: 300 MB to download and 1 GB to rebuild need about 1.5 GB free. Staged files
            // sit beside the old copies until Commit, so both must fit.
            long need = plan.DownloadBytes + plan.RebuildBytes + (200L << 20);
            if (drive.AvailableFreeSpace < need)
                throw new IOException(string.Format("Zu wenig Speicherplatz: {0:N0} MB frei, {1:N0} MB noetig.", drive.AvailableFreeSpace >> 20, need >> 20));

            Directory.CreateDirectory(Cache);
            // Read after recovery, so LocalChunks sees the files actually on disk now.
            var installed = Installed();
            // Downloaded collects bytes from Download and from the ChunkData fallback for the
            // final log line.
            P.Downloaded = 0;

            // Order matters: Assemble reads from the cache that Download fills and from installed
            // files that Commit later replaces.
            Download(plan, ct);
            Assemble(plan, LocalChunks(installed), ct);
            Commit(plan);

            Log(string.Format("Insgesamt uebertragen: {0:N0} Bytes (inkl. nachgeladener beschaedigter Bloecke)", P.Downloaded));
        }

        /// <summary>
        /// Spreads blocks over subfolders named by the first two characters of the hash.
        /// </summary>
        private string CachePath(string hash) { return Path.Combine(Cache, hash.Substring(0, 2), hash); }

        /// <summary>
        /// Alle fehlenden Bloecke in den Cache laden. Aneinanderliegende Bloecke werden je Paket zu Bereichsanfragen bis 16 MB zusammengelegt und auf vier Verbindungen verteilt.
        /// </summary>
        private void Download(UpdatePlan plan, CancellationToken ct)
        {
            var byHash = new Dictionary<string, ChunkRef>();
            // Blocks with the same hash share one cache file, so one reference per hash is enough
            // to fetch it.
            foreach (var c in plan.Target.Chunks) if (!byHash.ContainsKey(c.Hash)) byHash[c.Hash] = c;

            // Re-checks the cache so that blocks stored since Plan ran are skipped.
            var need = plan.DownloadChunks.Where(h => !File.Exists(CachePath(h))).Select(h => byHash[h]).ToList();
            long total = need.Sum(c => c.Size);
            Stage("Lade herunter", total);

            // je Paket Bereichsanfragen bilden; eine Luecke beginnt einen neuen Bereich
            var ranges = new List<List<ChunkRef>>();
            // Example for one package: blocks at offset 0 and 4 MiB, each 4 MiB long, join one 8
            // MiB range, and a block at 10 MiB starts a new range because of the gap. A range also
            // closes before exceeding 16 MiB, though a single larger block still gets its own.
            foreach (var g in need.GroupBy(c => plan.Target.SourceOf(c).Url))
            {
                List<ChunkRef> cur = null; long last = -1, bytes = 0;
                foreach (var c in g.OrderBy(c2 => c2.Offset))
                {
                    // last is the end offset of the previous block, so equality means the next
                    // block is adjacent.
                    if (cur == null || c.Offset != last || bytes + c.Size > 16 << 20)
                    {
                        cur = new List<ChunkRef>(); ranges.Add(cur); bytes = 0;
                    }
                    cur.Add(c); last = c.Offset + c.Size; bytes += c.Size;
                }
            }

            var queue = new ConcurrentQueue<List<ChunkRef>>(ranges);
            // The first error wins. Workers stop taking new ranges once it is set, and the others
            // finish the range they hold.
            Exception failure = null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Action worker = delegate
            {
                List<ChunkRef> r;
                while (failure == null && queue.TryDequeue(out r))
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        var src = plan.Target.SourceOf(r[0]);
                        // Manifest offsets are relative to the package's block data, so the
                        // source's DataStart is added.
                        var from = src.DataStart + r[0].Offset;
                        long len = r.Sum(c => c.Size);
                        var data = Updater.Range(src.Url, from, from + len - 1, ct);
                        int pos = 0;
                        foreach (var c in r)
                        {
                            // Each block in the range is hashed separately, so it reaches the
                            // cache only after its hash matches.
                            if (Signing.Sha256Hex(data, pos, c.Size) != c.Hash)
                                throw new InvalidDataException("Pruefsumme eines Datenblocks falsch - bitte erneut versuchen.");
                            var p = CachePath(c.Hash);
                            Directory.CreateDirectory(Path.GetDirectoryName(p));
                            // Writing to .part and renaming keeps half-written blocks off the
                            // final name. If another worker already stored that name, this copy is
                            // discarded.
                            using (var f = new FileStream(p + ".part", FileMode.Create, FileAccess.Write)) f.Write(data, pos, c.Size);
                            if (File.Exists(p)) File.Delete(p + ".part"); else File.Move(p + ".part", p);
                            pos += c.Size;
                        }
                        lock (P)
                        {
                            // Done and Downloaded are shared by all workers, hence the lock. The
                            // rate divides by at least 0.5 s to avoid huge values right after the
                            // start.
                            P.Done += len; P.Downloaded += len;
                            P.Detail = string.Format("{0:N1} von {1:N1} MB  ·  {2:N1} MB/s", P.Done / 1048576.0, P.Total / 1048576.0,
                                                     (P.Done / 1048576.0) / Math.Max(0.5, sw.Elapsed.TotalSeconds));
                        }
                        Report();
                    }
                    catch (Exception e) { failure = failure ?? e; }
            };
            // Blocks until all four workers end. Their errors are caught inside the worker, so
            // WaitAll does not throw for them.
            Task.WaitAll(Enumerable.Range(0, 4).Select(_ => Task.Run(worker)).ToArray());
            // Range's .Result calls wrap errors in AggregateException, so the inner exception is
            // rethrown and the user sees its message.
            if (failure != null) throw failure is AggregateException ? failure.InnerException : failure;
            Log(string.Format("Heruntergeladen: {0:N0} Bytes in {1} Bereichen", total, ranges.Count));
        }

        /// <summary>Neue/geaenderte Dateien aus lokalen und geladenen Bloecken zusammenbauen und jeweils pruefen.</summary>
        private void Assemble(UpdatePlan plan, Dictionary<string, Tuple<string, long>> local, CancellationToken ct)
        {
            // Each file is built in Staging rather than over the installed copy, because installed
            // files may still be the source of local blocks.
            var target = plan.Target;
            Stage("Baue Dateien zusammen", plan.RebuildBytes);
            // Source files stay open across all rebuilt files instead of being reopened for every
            // block, and the finally closes them even when a check fails.
            var handles = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var f in plan.Rebuild)
                {
                    ct.ThrowIfCancellationRequested();
                    var stagedFile = Paths.Full(Staging, f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(stagedFile));
                    using (var sha = SHA256.Create())
                    using (var ws = new FileStream(stagedFile, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    {
                        foreach (var i in f.Chunks)
                        {
                            var c = target.Chunks[i];
                            var data = ChunkData(c, local, handles, target, ct);
                            // Hashing while writing avoids reading the staged file back.
                            sha.TransformBlock(data, 0, data.Length, null, 0);
                            ws.Write(data, 0, data.Length);
                            P.Done += data.Length;
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // Both length and whole-file hash must match the manifest. A mismatch
                        // aborts before Commit, leaving the installed files untouched.
                        if (ws.Length != f.Size || Signing.Hex(sha.Hash) != f.Hash)
                            throw new InvalidDataException("Datei nach dem Zusammenbau fehlerhaft: " + f.Path);
                    }
                    Report();
                }
            }
            finally { foreach (var s in handles.Values) s.Dispose(); }
        }

        private byte[] ChunkData(ChunkRef c, Dictionary<string, Tuple<string, long>> local, Dictionary<string, FileStream> handles, Manifest t, CancellationToken ct)
        {
            // 1) Cache  2) lokale Datei  3) Datenbereich des Servers
            var cache = CachePath(c.Hash);
            // The lookup order is cache, then installed file, then server. A cached block that
            // fails its size or hash check is deleted and the next source tried.
            if (File.Exists(cache))
            {
                var data = File.ReadAllBytes(cache);
                if (data.Length == c.Size && Signing.Sha256Hex(data, 0, data.Length) == c.Hash) return data;
                File.Delete(cache);
            }

            Tuple<string, long> loc;
            if (local.TryGetValue(c.Hash, out loc))
            {
                FileStream fs;
                if (!handles.TryGetValue(loc.Item1, out fs)) { fs = new FileStream(loc.Item1, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20); handles[loc.Item1] = fs; }
                var buf = new byte[c.Size];
                fs.Position = loc.Item2;
                int off = 0;
                // A short read, such as from a file truncated since planning, leaves off below the
                // block size and falls through to the server.
                while (off < buf.Length) { int n = fs.Read(buf, off, buf.Length - off); if (n <= 0) break; off += n; }
                // A mismatch is not an error: the installed copy may have changed, so the block is
                // fetched from the server instead.
                if (off == buf.Length && Signing.Sha256Hex(buf, 0, buf.Length) == c.Hash) return buf;
            }

            var src = t.SourceOf(c);
            // Fetches a single block. Unlike Download, the result is not written to the cache.
            var fetched = Range(src.Url, src.DataStart + c.Offset, src.DataStart + c.Offset + c.Size - 1, ct);
            if (Signing.Sha256Hex(fetched, 0, fetched.Length) != c.Hash)
                throw new InvalidDataException("Pruefsumme eines Datenblocks falsch.");
            // Counted so that the final log includes blocks re-fetched here.
            lock (P) P.Downloaded += fetched.Length;
            return fetched;
        }

        // === Journal / Einbau ================================================

        private string JournalPath { get { return Path.Combine(Meta, "commit.json"); } }

        private void Commit(UpdatePlan plan)
        {
            if (GameRunning()) throw new InvalidOperationException("ANWESEND wurde gestartet - Update wird beim naechsten Mal abgeschlossen.");
            // During this stage Total is a count of files, not bytes.
            Stage("Installiere", plan.Rebuild.Count + plan.Delete.Count);

            // Neues Manifest vorab ablegen; der Wechsel auf installed.json ist der letzte Schritt
            var target = Path.Combine(Meta, "target.json");
            // target.json is written before the journal, so once the journal exists the matching
            // manifest is already on disk.
            SaveSigned(plan.Target, target);

            var cmd = new Dictionary<string, object> { { "move", plan.Rebuild.Select(f => f.Path).ToArray() }, { "delete", plan.Delete.ToArray() } };
            // From here the update counts as committed: RecoverJournal replays it now, or at the
            // next Apply if this run stops.
            File.WriteAllText(JournalPath, new JavaScriptSerializer().Serialize(cmd));
            RecoverJournal();
        }

        /// <summary>Unterbrochenes Update zu Ende fuehren (idempotent).</summary>
        public void RecoverJournal()
        {
            if (!File.Exists(JournalPath)) return;
            var cmd = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(JournalPath));
            // JavaScriptSerializer returns JSON arrays as object[].
            foreach (string p in (object[])cmd["move"])
            {
                // Paths from the journal are validated before they are joined to Staging and Dir.
                Paths.CheckRelative(p);
                var src = Paths.Full(Staging, p);
                var dst = Paths.Full(Dir, p);
                // A missing staged file means an earlier, interrupted replay already moved it,
                // which makes repeating this loop harmless.
                if (!File.Exists(src)) continue; // schon eingebaut
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // The old file is removed first because File.Move does not overwrite.
                if (File.Exists(dst)) File.Delete(dst);
                File.Move(src, dst);
                P.Done++; Report();
            }
            foreach (string p in (object[])cmd["delete"])
            {
                // Paths that Paths.IsProtected flags are kept even when the journal lists them for
                // deletion.
                if (Paths.IsProtected(p)) continue;
                var dst = Paths.Full(Dir, p);
                if (File.Exists(dst)) File.Delete(dst);
            }

            var targetFile = Path.Combine(Meta, "target.json");
            // The rename happens only after all moves and deletes. If a crash comes after it but
            // before the journal is deleted, a replay finds no target.json and keeps the
            // installed.json just written.
            if (File.Exists(targetFile))
            {
                var inst = Path.Combine(Meta, "installed.json");
                if (File.Exists(inst)) File.Delete(inst);
                File.Move(targetFile, inst);
            }
            // Deleting the journal marks completion. Staging and cache are then removed on a
            // best-effort basis.
            File.Delete(JournalPath);
            TryDelete(Staging);

            // Cache aufraeumen
            TryDelete(Cache);
            Log("Installation abgeschlossen.");
        }

        /// <summary>
        /// Swallows errors, such as a file still open elsewhere, so cleanup cannot fail an update.
        /// </summary>
        private static void TryDelete(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }

        private string HashFile(string file, CancellationToken ct)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                // Reads in 4 MiB blocks and checks for cancellation after each read.
                var buf = new byte[4 << 20]; int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) { ct.ThrowIfCancellationRequested(); sha.TransformBlock(buf, 0, n, null, 0); }
                // A length of 0 only finalises the hash; buf is not hashed again.
                sha.TransformFinalBlock(buf, 0, 0);
                return Signing.Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Starts a new phase from zero. Total is in bytes for most stages and a file count for
        /// Installiere.
        /// </summary>
        private void Stage(string name, long total) { P.Stage = name; P.Done = 0; P.Total = total; P.Detail = ""; Report(); }
        /// <summary>
        /// Also called from Download's worker threads, so OnProgress handlers receive calls off the
        /// caller's thread.
        /// </summary>
        private void Report() { OnProgress(P); }
    }

    public static class Config
    {
        /// <summary>
        /// Sent as ANWESEND-Launcher/0.2.3 in the User-Agent of every request.
        /// </summary>
        public const string Version = "0.2.3";
        // The environment variables point the launcher at another update server and its key.
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("ANWESEND_BASE_URL") ?? "https://updates.example/game-updates";
        /// <summary>
        /// Forms the path segment after v1 in the URLs that Latest builds.
        /// </summary>
        public const string Product = "anwesend";
        public const string DefaultChannel = "dev";
        public static readonly string PublicKeyX = Environment.GetEnvironmentVariable("ANWESEND_PUBLIC_KEY_X") ?? "7X_aDdqTSrj54O_QOAqmCRTvOcMPlTKADLVKRvpWiPc";
        public static readonly string PublicKeyY = Environment.GetEnvironmentVariable("ANWESEND_PUBLIC_KEY_Y") ?? "X2Ny03FezqKoUrynlal3lC_qXx8Zj_aiMKdZZC3dqKA";
    }
}
