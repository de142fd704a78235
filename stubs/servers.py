#!/usr/bin/env python3
"""Stand-ins for the servers Sellanix talks to, on 127.0.0.1, one role each:

    servers.py release [--port N] [--key KEY.pem] [--linux-list FILE]
        Sellanix's release list: releases.json, built at each request (its tag is the stand-in
        tool set's VERSION, its tools zip made from stubs/tools with its real size and SHA-256,
        signed_at now), and releases.json.sig when given a P-256 signing key. The shipped update
        key is real, so the launcher refuses this list unless a test sets a key of its own.
        --linux-list writes the Linux list that names the tools zip as a local part.

Each role prints "listening on http://127.0.0.1:PORT" once it serves, and runs until killed.
"""
import argparse, base64, hashlib, io, json, os, sys, threading, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STUBS = os.path.dirname(os.path.abspath(__file__))


def zip_folder(folder):
    """A zip of a folder's files, with paths relative to it and fixed times, so it is the same
    bytes for the same files."""
    out = io.BytesIO()
    with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
        for base, dirs, names in os.walk(folder):
            dirs[:] = sorted(d for d in dirs if d != "__pycache__")
            for n in sorted(names):
                p = os.path.join(base, n)
                info = zipfile.ZipInfo(os.path.relpath(p, folder).replace(os.sep, "/"), (2026, 1, 1, 0, 0, 0))
                info.external_attr = (os.stat(p).st_mode & 0xFFFF) << 16
                info.compress_type = zipfile.ZIP_DEFLATED
                z.writestr(info, open(p, "rb").read())
    return out.getvalue()


class Handler(BaseHTTPRequestHandler):
    routes = {}

    def do_GET(self):
        path = self.path.split("?")[0]
        answer = self.routes.get(path) or next(
            (f for p, f in self.routes.items() if p.endswith("*") and path.startswith(p[:-1])), None)
        status, body, kind = answer(self, path) if answer else (404, b"not here", "text/plain")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


def release_role(a, base):
    tools = os.path.join(STUBS, "tools")
    tag = open(os.path.join(tools, "VERSION")).readline().strip()
    archive = zip_folder(tools)
    sha = hashlib.sha256(archive).hexdigest()
    url = f"{base}/download/{tag}/Sellanix-Tools.zip"
    if a.linux_list:
        os.makedirs(os.path.dirname(os.path.abspath(a.linux_list)), exist_ok=True)
        zip_path = os.path.splitext(a.linux_list)[0] + "-Sellanix-Tools.zip"
        open(zip_path, "wb").write(archive)
        open(a.linux_list, "w").write(f"tag {tag}\npart {sha} {len(archive)} . file://{zip_path}\ntree\n")
    key = None
    if a.key:
        from cryptography.hazmat.primitives import hashes, serialization
        from cryptography.hazmat.primitives.asymmetric import ec
        private = serialization.load_pem_private_key(open(a.key, "rb").read(), None)
        key = lambda data: base64.b64encode(private.sign(data, ec.ECDSA(hashes.SHA256()))) + b"\n"
    last = {}

    def releases(_, path):
        now = time.strftime("%Y-%m-%dT%H:%M:%S", time.gmtime()) + f".{int(time.time() * 1e6) % 1000000:06d}Z"
        body = json.dumps({
            "tag_name": tag, "name": "Sellanix " + tag, "prerelease": False,
            "body": "**The stand-in release**\n- its tools are the stand-in tool set",
            "html_url": base + "/releases/" + tag, "published_at": now, "signed_at": now,
            "assets": [{"name": "Sellanix-Tools.zip", "browser_download_url": url,
                        "size": len(archive), "sha256": sha}],
        }, indent=1).encode()
        last["body"] = body
        return 200, body, "application/json"

    def signature(_, path):
        if key is None or "body" not in last:
            return 404, b"unsigned", "text/plain"
        return 200, key(last["body"]), "text/plain"

    Handler.routes.update({
        "/releases.json": releases,
        "/releases.json.sig": signature,
        f"/download/{tag}/Sellanix-Tools.zip": lambda *_: (200, archive, "application/zip"),
    })


def main():
    p = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    p.add_argument("role", choices=["release"])
    p.add_argument("--port", type=int, default=0)
    p.add_argument("--key")
    p.add_argument("--linux-list")
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    base = f"http://127.0.0.1:{server.server_address[1]}"
    {"release": release_role}[a.role](a, base)
    print(f"listening on {base}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
