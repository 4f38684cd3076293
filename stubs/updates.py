#!/usr/bin/env python3
"""Stand-in for the update server and the release tool that publishes to it; neither is part of this project.

  updates.py serve ROOT PORT                                serve ROOT on 127.0.0.1:PORT, byte ranges answered with 206
  updates.py game ROOT BASE CHANNEL VERSION SRC [SERVER]    publish the files under SRC as a signed game release
  updates.py launcher ROOT BASE CHANNEL VERSION EXE         publish EXE as a signed launcher release
  updates.py sample N DIR GAME_EXE                          write the files of sample game release N (1 or 2) to DIR
  updates.py keys                                           print the launcher's ANWESEND_PUBLIC_KEY_X and _Y settings

BASE is the launcher's ANWESEND_BASE_URL, e.g. http://127.0.0.1:8765, and ROOT the folder served under it.
Releases are signed with an ECDSA P-256 key made on first use (publisher-key.pem beside this file, kept out of git).
"""
import base64, datetime, hashlib, http.server, io, json, os, random, re, sys, zipfile
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec
from cryptography.hazmat.primitives.asymmetric.utils import decode_dss_signature

KEY = os.path.join(os.path.dirname(os.path.abspath(__file__)), "publisher-key.pem")
CHUNK = 1 << 20
STAMP = (2026, 1, 1, 0, 0, 0)


def key():
    if not os.path.exists(KEY):
        k = ec.generate_private_key(ec.SECP256R1())
        with open(KEY, "wb") as f:
            f.write(k.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8, serialization.NoEncryption()))
    with open(KEY, "rb") as f:
        return serialization.load_pem_private_key(f.read(), None)


def sign(data):
    # The launcher takes the signature as r and s, 32 bytes each.
    r, s = decode_dss_signature(key().sign(data, ec.ECDSA(hashes.SHA256())))
    return r.to_bytes(32, "big") + s.to_bytes(32, "big")


def keys():
    n = key().public_key().public_numbers()
    b64 = lambda v: base64.urlsafe_b64encode(v.to_bytes(32, "big")).rstrip(b"=").decode()
    print("ANWESEND_PUBLIC_KEY_X=" + b64(n.x))
    print("ANWESEND_PUBLIC_KEY_Y=" + b64(n.y))


def folder(root, component, channel):
    path = "v1/anwesend/%s/windows-x64/%s" % (component, channel)
    os.makedirs(os.path.join(root, path), exist_ok=True)
    return path


def write_json(path, value):
    with open(path, "w") as f:
        json.dump(value, f)


def game(root, base, channel, version, src, server=""):
    path = folder(root, "game", channel)
    url = "%s/%s/anwesend-%s.zip" % (base, path, version)
    # Chunks that earlier packages hold: hash -> [url, dataStart, offset]; the new package refers to them.
    index_file = os.path.join(root, "chunks.json")
    index = json.load(open(index_file)) if os.path.exists(index_file) else {}
    files, chunks, data, seen, own = [], [], bytearray(), {}, []
    for dirpath, _, names in sorted(os.walk(src)):
        for name in sorted(names):
            content = open(os.path.join(dirpath, name), "rb").read()
            refs = []
            for off in range(0, len(content), CHUNK):
                piece = content[off:off + CHUNK]
                h = hashlib.sha256(piece).hexdigest()
                if h not in seen:
                    seen[h] = len(chunks)
                    if h in index:
                        u, start, o = index[h]
                        chunks.append({"hash": h, "size": len(piece), "offset": o, "url": u, "dataStart": start})
                    else:
                        chunks.append({"hash": h, "size": len(piece), "offset": len(data)})
                        own.append((h, len(data)))
                        data += piece
                refs.append(seen[h])
            rel = os.path.relpath(os.path.join(dirpath, name), src).replace(os.sep, "/")
            files.append({"path": rel, "size": len(content), "hash": hashlib.sha256(content).hexdigest(), "chunks": refs})
    manifest = json.dumps({"version": version, "created": datetime.datetime.now(datetime.timezone.utc).isoformat(timespec="seconds"),
                           "notes": "Version %s\n- Neue Dateien fuer Kapitel 1\n- Fehler behoben" % version,
                           "exe": "ANWESEND_UE.exe", "server": server, "files": files, "chunks": chunks}).encode()
    # Entry order and plain headers as the launcher reads them: manifest.sig, manifest.json, then
    # chunks.bin with a 20-byte ZIP64 extra field, so chunk data starts 60 bytes after its header.
    package = os.path.join(root, path, "anwesend-%s.zip" % version)
    with zipfile.ZipFile(package, "w") as z:
        z.writestr(zipfile.ZipInfo("manifest.sig", STAMP), sign(manifest))
        z.writestr(zipfile.ZipInfo("manifest.json", STAMP), manifest)
        with z.open(zipfile.ZipInfo("chunks.bin", STAMP), "w", force_zip64=True) as w:
            w.write(data)
        assert z.getinfo("chunks.bin").header_offset == 149 + len(manifest)
    start = 149 + len(manifest) + 60
    for h, o in own:
        index[h] = [url, start, o]
    write_json(index_file, index)
    write_json(os.path.join(root, path, "latest.json"), {"version": version, "artifact": {"url": url}})
    print("Spiel %s veroeffentlicht: %d Dateien, %d Bloecke, %d neu" % (version, len(files), len(chunks), len(own)))


def launcher(root, base, channel, version, exe):
    path = folder(root, "launcher", channel)
    program = open(exe, "rb").read()
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr("AnwesendLauncher.exe", program)
        z.writestr("AnwesendLauncher.exe.sig", sign(program))
    name = "AnwesendLauncher-%s.zip" % version
    open(os.path.join(root, path, name), "wb").write(buf.getvalue())
    write_json(os.path.join(root, path, "latest.json"), {"version": version, "artifact": {
        "url": "%s/%s/%s" % (base, path, name), "size": len(buf.getvalue()), "sha256": hashlib.sha256(buf.getvalue()).hexdigest()}})
    print("Launcher %s veroeffentlicht" % version)


def sample(n, out, game_exe):
    # Release 2 changes one chunk of the large file and the version file, adds a file and drops one.
    rnd = random.Random(17)
    pak = bytearray(rnd.randbytes(3 * CHUNK + 4321))
    movie = rnd.randbytes(300000)
    exe = open(game_exe, "rb").read()
    files = {"ANWESEND_UE.exe": exe, "ANWESEND_UE/Binaries/Win64/ANWESEND_UE.exe": exe,
             "ANWESEND_UE/Build.version": ("1.%d.0" % (n - 1)).encode()}
    if n == 1:
        files["ANWESEND_UE/Content/Movies/Intro.bk2"] = movie
    else:
        pak[CHUNK + 100:CHUNK + 200] = bytes(100)
        files["ANWESEND_UE/Content/Paks/Kapitel2.pak"] = rnd.randbytes(200000)
    files["ANWESEND_UE/Content/Paks/ANWESEND_UE-Windows.pak"] = bytes(pak)
    for rel, content in files.items():
        os.makedirs(os.path.dirname(os.path.join(out, rel)) or out, exist_ok=True)
        open(os.path.join(out, rel), "wb").write(content)


class Ranges(http.server.BaseHTTPRequestHandler):
    root = "."

    def do_GET(self):
        parts = [p for p in self.path.split("?")[0].split("/") if p not in ("", ".", "..")]
        file = os.path.join(self.root, *parts)
        if not os.path.isfile(file):
            return self.send_error(404)
        size = os.path.getsize(file)
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        start, end = (int(m[1]), min(int(m[2] or size - 1), size - 1)) if m else (0, size - 1)
        if m and start > end:
            return self.send_error(416)
        self.send_response(206 if m else 200)
        if m:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.send_header("Content-Length", str(end - start + 1))
        self.end_headers()
        with open(file, "rb") as f:
            f.seek(start)
            self.wfile.write(f.read(end - start + 1))

    def log_message(self, *args):
        pass


def serve(root, port):
    Ranges.root = root
    http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), Ranges).serve_forever()


if __name__ == "__main__":
    commands = {"serve": serve, "game": game, "launcher": launcher, "keys": keys,
                "sample": lambda n, out, exe: sample(int(n), out, exe)}
    if len(sys.argv) < 2 or sys.argv[1] not in commands:
        sys.exit(__doc__)
    commands[sys.argv[1]](*sys.argv[2:])
