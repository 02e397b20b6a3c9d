#!/usr/bin/env python3
# Stand-in for the project's release service (a test double for the real update server).
# It serves as https://updates.example on this machine's port 443 and signs everything with
# the project's Ed25519 TEST key, whose private half lives only in this file.
#   prepare <build>   builds components, signed manifests/identities and installers into <build>/release/
#   serve <build> [--cert C --key K] [--port 443] [--control 8791]   serves them, plus a control port
import argparse, base64, datetime, hashlib, io, json, os, re, shutil, ssl, struct, sys, threading, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from cryptography.hazmat.primitives.asymmetric.ed25519 import Ed25519PrivateKey

KEY = Ed25519PrivateKey.from_private_bytes(base64.b64decode("LZN1nyJUih3Gvz7IbMnPXIbaPwUKqx+C2UaWyg0XxFM="))
BASE = "https://updates.example/releases/staging/"
PREFIX = "/releases/staging/"
VARIANTS = {"2.7.0": ("2.7.0", "normal"), "2.7.1": ("2.7.1", "normal"), "2.7.1-reject": ("2.7.1", "reject-after-health")}
STAMP = (2026, 1, 1, 0, 0, 0)  # fixed zip timestamps so prepare is reproducible
# Strings the C# canonical writer (Utf8JsonWriter, default encoder) copies unescaped.
SAFE = re.compile(r"^[\x20-\x7e]*$")

def sha(data): return hashlib.sha256(data).hexdigest()

def check_strings(v):
    # Refuse anything the C# side would escape differently, so both sides sign the same bytes.
    if isinstance(v, dict):
        for key, value in v.items(): check_strings(key); check_strings(value)
    elif isinstance(v, list):
        for value in v: check_strings(value)
    elif isinstance(v, str) and (not SAFE.match(v) or any(c in v for c in "+<>&'`\"\\")):
        raise ValueError("unsafe string in payload: %r" % v)

def sign(payload):
    check_strings(payload)
    canon = json.dumps(payload, sort_keys=True, separators=(",", ":"), ensure_ascii=True).encode()
    doc = {"payload": payload, "signature": base64.b64encode(KEY.sign(canon)).decode()}
    return json.dumps(doc, indent=2).encode("utf-8")

def make_zip(entries, method=zipfile.ZIP_DEFLATED):
    # File entries only, fixed time, mode 0644.
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w") as z:
        for name, data in entries:
            info = zipfile.ZipInfo(name, STAMP)
            info.compress_type, info.external_attr = method, 0o100644 << 16
            z.writestr(info, data)
    return buf.getvalue()

def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f: f.write(data)

def prepare(build):
    read = lambda p: open(p, "rb").read()
    stubs = read(os.path.join(build, "stubs", "Stubs.exe"))
    icon = read(os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "src", "Teltedor.ico"))
    out = os.path.join(build, "release")
    note = b"placeholder: not part of the release service stand-in\n"
    components = [  # name, version, file, target, entries
        ("engine", "2.7.0", "engine-2.7.0.zip", "Versions/2.7.0/Engine",
         [("teltedor_engine.py", b"# The engine's code is not part of this stand-in release service.\n")]),
        ("python", "3.12", "python-3.12.zip", "Versions/2.7.0/Runtime",
         [("python.exe", stubs), ("Lib/os.py", b"# placeholder for the standard library\n")]),
        ("ffmpeg", "8.1", "ffmpeg-8.1.zip", "Components/FFmpeg/8.1", [("bin/ffmpeg.exe", note)]),
        ("llama", "b11040", "llama-b11040.zip", "Components/Llama/b11040", [("llama-server.exe", note)]),
        ("models", "1", "models-1.zip", "Components/Models/1", [("models/README.txt", note)]),
    ]
    artifacts = []
    for name, version, file, target, entries in components:
        data = make_zip(entries)
        write(os.path.join(out, "components", file), data)
        artifacts.append({"name": name, "version": version, "file": file, "target": target,
                          "size": len(data), "expanded_size": sum(len(d) for _, d in entries),
                          "sha256": sha(data), "url": BASE + "components/" + file,
                          "compatibility": {"os": "windows", "architecture": "x86_64"},
                          "archive_format": "zip", "required": True})
    manifest = sign({"schema": 2, "version": "2.7.0", "artifacts": artifacts})
    assert len(manifest) < 100_000
    write(os.path.join(out, "components.json"), manifest)
    descriptor = {"url": BASE + "components.json", "size": len(manifest), "sha256": sha(manifest)}
    release = {"components": descriptor, "variants": {}}
    for variant, (version, validation) in VARIANTS.items():
        exe = read(os.path.join(build, version, "VelveVio.exe"))
        identity = sign({"schema": 1, "kind": "teltedor-build", "channel": "staging", "version": version,
                         "launcherSha256": sha(exe), "launcherSize": len(exe), "components": descriptor,
                         "userDataSchema": "teltedor-local-v1", "validation": validation})
        write(os.path.join(out, "identities", variant + ".json"), identity)
        payload = make_zip([("Launcher/VelveVio.exe", exe), ("Launcher/application-identity.json", identity),
                            ("Launcher/Teltedor.ico", icon), ("Recovery/application-identity.json", identity)])
        installer = stubs + payload + struct.pack("<Q", len(payload)) + b"TELTSETP"
        path = "installers/TeltedorSetup-%s.exe" % variant
        write(os.path.join(out, path), installer)
        release["variants"][variant] = {"version": version, "installer": {"path": path, "url": BASE + path,
                                        "size": len(installer), "sha256": sha(installer)},
                                        "launcherSha256": sha(exe), "components": descriptor}
    write(os.path.join(out, "release.json"), json.dumps(release, indent=2).encode())
    print("prepared", out)

class State:
    # Current offer, its signed feed (made once per offer) and the HTTPS request log.
    def __init__(self, build):
        self.root = os.path.realpath(os.path.join(build, "release"))
        self.release = json.load(open(os.path.join(self.root, "release.json")))
        self.seq_path = os.path.join(self.root, "sequence.txt")
        self.lock, self.log, self.offer, self.feed = threading.Lock(), [], None, b""
        self.set_offer("2.7.0")

    def set_offer(self, variant):
        with self.lock:
            if variant == self.offer: return  # unchanged offer: keep the very same bytes
            v = self.release["variants"][variant]
            try: seq = int(open(self.seq_path).read().strip()) + 1
            except (OSError, ValueError): seq = 1
            expires = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(days=7)
            self.feed = sign({"schema": 1, "kind": "teltedor-application", "channel": "staging",
                              "version": v["version"], "minimumVersion": "2.7.0",
                              "expiresUtc": expires.strftime("%Y-%m-%dT%H:%M:%SZ"), "sequence": seq,
                              "available": True, "components": v["components"],
                              "installer": {k: v["installer"][k] for k in ("url", "size", "sha256")},
                              "launcher": {"sha256": v["launcherSha256"]}})
            with open(self.seq_path, "w") as f: f.write("%d\n" % seq)
            self.offer = variant
            print("offer %s sequence %d" % (variant, seq), file=sys.stderr)

class Updates(BaseHTTPRequestHandler):
    state = None
    def do_GET(self):
        st, path = self.state, self.path
        with st.lock: st.log.append(path)
        if path == PREFIX + "application.json":
            with st.lock: body = st.feed
            return self.reply(200, body, "application/json")
        full = os.path.realpath(os.path.join(st.root, path[len(PREFIX):])) if path.startswith(PREFIX) else ""
        if not full.startswith(st.root + os.sep) or not os.path.isfile(full):
            return self.reply(404, b"not found\n", "text/plain")
        with open(full, "rb") as f:
            self.send_response(200)
            self.send_header("Content-Type", "application/json" if full.endswith(".json") else "application/octet-stream")
            self.send_header("Content-Length", str(os.fstat(f.fileno()).st_size))
            self.end_headers()
            shutil.copyfileobj(f, self.wfile)

    def reply(self, code, body, ctype):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

class Control(Updates):
    https = None  # the Listener below
    def do_GET(self):
        with self.state.lock: log, offer = list(self.state.log), self.state.offer
        if self.path == "/log": return self.reply(200, "".join(p + "\n" for p in log).encode(), "text/plain")
        if self.path == "/offer": return self.reply(200, offer.encode(), "text/plain")
        self.reply(404, b"not found\n", "text/plain")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode().strip()
        if self.path == "/offer":
            if body not in VARIANTS: return self.reply(400, b"unknown offer\n", "text/plain")
            self.state.set_offer(body)
        elif self.path == "/down": self.https.down()
        elif self.path == "/up": self.https.up()
        elif self.path == "/log/clear":
            with self.state.lock: self.state.log.clear()
        else: return self.reply(404, b"not found\n", "text/plain")
        self.reply(200, b"ok", "text/plain")

class Quiet(ThreadingHTTPServer):
    # One stderr line for a failed connection (e.g. a client that does not trust the cert).
    def handle_error(self, request, client_address):
        print("%s - connection error: %r" % (client_address[0], sys.exc_info()[1]), file=sys.stderr)

class Listener:
    # The HTTPS server; down() closes its listening socket so connects are refused, up() reopens it.
    def __init__(self, port, ctx):
        self.port, self.ctx, self.server, self.lock = port, ctx, None, threading.Lock()
    def up(self):
        with self.lock:
            if self.server: return
            s = Quiet(("127.0.0.1", self.port), Updates)
            # The handshake runs on first read, in the request thread, not in the accept loop.
            s.socket = self.ctx.wrap_socket(s.socket, server_side=True, do_handshake_on_connect=False)
            threading.Thread(target=s.serve_forever, daemon=True).start()
            self.server = s
    def down(self):
        with self.lock:
            if self.server: self.server.shutdown(); self.server.server_close(); self.server = None

def serve(a):
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(a.cert or os.path.join(a.build, "ca", "server.crt"), a.key or os.path.join(a.build, "ca", "server.key"))
    Updates.state = State(a.build)  # after the cert loads, so a failed start uses no sequence number
    Control.https = Listener(a.port, ctx)
    Control.https.up()
    print("serving https://updates.example on 127.0.0.1:%d, control on 127.0.0.1:%d" % (a.port, a.control), file=sys.stderr)
    Quiet(("127.0.0.1", a.control), Control).serve_forever()

if __name__ == "__main__":
    p = argparse.ArgumentParser(description="Stand-in release service (test double).")
    sub = p.add_subparsers(dest="mode", required=True)
    sub.add_parser("prepare").add_argument("build")
    s = sub.add_parser("serve")
    s.add_argument("build"); s.add_argument("--cert"); s.add_argument("--key")
    s.add_argument("--port", type=int, default=443); s.add_argument("--control", type=int, default=8791)
    a = p.parse_args()
    prepare(a.build) if a.mode == "prepare" else serve(a)
