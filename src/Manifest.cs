using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Anwesend.Launcher
{
    /// <summary>The signed description of one release: its files, cut into chunks, and where the chunks lie.</summary>
    public sealed class Manifest
    {
        public string Version, Created, Notes, Exe, Server;
        public readonly List<ManifestFile> Files = new List<ManifestFile>();
        public readonly List<ChunkRef> Chunks = new List<ChunkRef>();
        public byte[] RawManifest, Signature;
        public string SelfUrl;
        public long SelfDataStart;
        // Chunks that an earlier package already holds; all others lie in this manifest's own package.
        private readonly Dictionary<ChunkRef, ChunkSource> elsewhere = new Dictionary<ChunkRef, ChunkSource>();

        public long Total { get { return Files.Sum(f => f.Size); } }

        public static Manifest Parse(byte[] manifestJson, byte[] signature, string selfUrl, long selfDataStart)
        {
            // The signature covers the exact bytes, so it is checked before anything is read.
            if (!Signing.Verify(manifestJson, signature))
                throw new InvalidDataException("Signatur des Manifests ungueltig.");
            var j = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(Encoding.UTF8.GetString(manifestJson));
            var m = new Manifest
            {
                RawManifest = manifestJson, Signature = signature, SelfUrl = selfUrl, SelfDataStart = selfDataStart,
                Version = (string)j["version"], Created = (string)j["created"], Notes = (string)j["notes"],
                Exe = (string)j["exe"], Server = (string)j["server"] ?? ""
            };
            foreach (Dictionary<string, object> c in (object[])j["chunks"])
            {
                var r = new ChunkRef { Hash = (string)c["hash"], Size = Convert.ToInt32(c["size"]), Offset = Convert.ToInt64(c["offset"]) };
                if (c.ContainsKey("url")) m.elsewhere[r] = new ChunkSource { Url = (string)c["url"], DataStart = Convert.ToInt64(c["dataStart"]) };
                m.Chunks.Add(r);
            }
            foreach (Dictionary<string, object> f in (object[])j["files"])
                m.Files.Add(new ManifestFile
                {
                    Path = (string)f["path"], Size = Convert.ToInt64(f["size"]), Hash = (string)f["hash"],
                    Chunks = ((object[])f["chunks"]).Select(Convert.ToInt32).ToArray()
                });
            return m;
        }

        public ChunkSource SourceOf(ChunkRef chunk)
        {
            ChunkSource s;
            return elsewhere.TryGetValue(chunk, out s) ? s : new ChunkSource { Url = SelfUrl, DataStart = SelfDataStart };
        }
    }

    public sealed class ManifestFile
    {
        public string Path, Hash;
        public long Size;
        public int[] Chunks;
    }

    public sealed class ChunkRef
    {
        public string Hash;
        public int Size;
        public long Offset;
    }

    /// <summary>A package that chunk bytes are read from, and where its chunk data starts.</summary>
    public sealed class ChunkSource
    {
        public string Url;
        public long DataStart;
    }

    public sealed class UpdatePlan
    {
        public Manifest Target;
        public readonly List<ManifestFile> Rebuild = new List<ManifestFile>();
        public long RebuildBytes;
        public readonly List<string> Delete = new List<string>();
        public readonly HashSet<string> DownloadChunks = new HashSet<string>();
        public long DownloadBytes;
        public bool UpToDate { get { return Rebuild.Count == 0 && Delete.Count == 0; } }
    }

    public sealed class Progress
    {
        public string Stage = "", Detail = "";
        public long Done, Total, Downloaded;
    }

    public static class Paths
    {
        public static string Full(string root, string relativePath)
        {
            CheckRelative(relativePath);
            return Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        public static void CheckRelative(string path)
        {
            var parts = (path ?? "").Split('/', '\\');
            // An empty first part is an empty or rooted path; a colon names a drive or a stream.
            if (parts[0].Length == 0 || path.Contains(":") || parts.Contains(".."))
                throw new InvalidDataException("Ungueltiger Pfad im Manifest: " + path);
        }

        /// <summary>Paths an update never deletes: the launcher's own data and the game's saves, logs and server status.</summary>
        public static bool IsProtected(string path)
        {
            try { CheckRelative(path); } catch (InvalidDataException) { return true; }
            var parts = path.Split('/', '\\');
            return parts[0].Equals(".anwesend", StringComparison.OrdinalIgnoreCase) ||
                   (parts.Length > 1 && parts[0].Equals("ANWESEND_UE", StringComparison.OrdinalIgnoreCase) && parts[1].Equals("Saved", StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class Signing
    {
        public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

        public static string Sha256Hex(byte[] data, int offset, int count)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data, offset, count));
        }

        /// <summary>ECDSA P-256 with SHA-256; the signature is r and s, 32 bytes each.</summary>
        public static bool Verify(byte[] data, byte[] signature)
        {
            if (signature == null || signature.Length != 64) return false;
            var curve = ECNamedCurveTable.GetByName("P-256");
            var key = curve.Curve.CreatePoint(new Org.BouncyCastle.Math.BigInteger(1, Base64Url(Config.PublicKeyX)), new Org.BouncyCastle.Math.BigInteger(1, Base64Url(Config.PublicKeyY)));
            var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(false, new ECPublicKeyParameters(key, new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H)));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        private static byte[] Base64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
