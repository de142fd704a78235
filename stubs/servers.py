#!/usr/bin/env python3
"""Stand-ins for the servers Sellanix talks to, on 127.0.0.1, one role each:

    servers.py release [--port N] [--key KEY.pem] [--linux-list FILE]
        Sellanix's release list: releases.json, built at each request (its tag is the stand-in
        tool set's VERSION, its tools zip made from stubs/tools with its real size and SHA-256,
        signed_at now), and releases.json.sig when given a P-256 signing key. The shipped update
        key is real, so the launcher refuses this list unless a test sets a key of its own.
        --linux-list writes the Linux list that names the tools zip as a local part.

    servers.py gamebanana [--port N] [--catalogue DIR] [--per-page N]
        GameBanana's API (v11) for the game's section (SELLANIX_GAMEBANANA_API): the Subfeed list,
        the search (which refuses words shorter than three letters, as a cue for the name filter),
        each mod's ProfilePage and the downloads, all made from a folder of mods (default
        stubs/gamebanana): ids from the folder names, file sizes and dates from the files, the
        zips made at each download. A mod.json's "kind" lists a record of another kind (a Tool).

    servers.py texpack [--port N] [--textures DIR] [--parts N]
        The texture pack's server (SELLANIX_TEXPACK_URL): manifest.json, with the sizes and SHA-256
        of the zip parts it cuts from a folder of textures at start (default stubs/texpack); each
        part is zipped again, uncompressed, when it is asked for, with its SHA-256 as its ETag, and
        a range of an unchanged part is answered with the rest of it (206).

Each role prints "listening on http://127.0.0.1:PORT" once it serves, and runs until killed.
"""
import argparse, base64, hashlib, io, json, os, sys, time, zipfile, zlib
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
        status, body, kind, *headers = answer(self, path) if answer else (404, b"not here", "text/plain")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        for name, value in headers:
            self.send_header(name, value)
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


def gamebanana_role(a, base):
    catalogue = a.catalogue or os.path.join(STUBS, "gamebanana")
    ids = lambda name: zlib.crc32(name.encode()) % 90000 + 10000

    def mods():
        out = []
        for folder in sorted(os.listdir(catalogue)):
            meta_file = os.path.join(catalogue, folder, "mod.json")
            if os.path.isfile(meta_file):
                out.append((folder, json.load(open(meta_file))))
        return out

    def files(folder):
        root = os.path.join(catalogue, folder, "files")
        return [(name, os.path.join(root, name)) for name in sorted(os.listdir(root))] if os.path.isdir(root) else []

    def newest(path):
        return max((int(os.stat(os.path.join(b, n)).st_mtime) for b, _, ns in os.walk(path) for n in ns), default=0)

    def record(folder, meta):
        model = meta.get("kind") or ("Wip" if meta.get("wip") else "Mod")
        return {"_idRow": ids(folder), "_sModelName": model,
                "_sName": meta["name"], "_aSubmitter": {"_sName": meta.get("author", "")},
                "_aRootCategory": {"_sName": meta.get("category", "")},
                # Only shown and opened, never fetched: the address GameBanana gives.
                "_sProfileUrl": f"https://gamebanana.com/{model.lower()}s/{ids(folder)}",
                "_tsDateUpdated": newest(os.path.join(catalogue, folder))}

    def paged(records, page):
        per = a.per_page
        return json.dumps({"_aMetadata": {"_nRecordCount": len(records), "_nPerpage": per,
                                          "_bIsComplete": page * per >= len(records)},
                           "_aRecords": records[(page - 1) * per:page * per]}).encode()

    def query(path):
        from urllib.parse import parse_qs, urlsplit
        return {k: v[0] for k, v in parse_qs(urlsplit(path).query).items()}

    def subfeed(h, _):
        records = [record(f, m) for f, m in mods()]
        return 200, paged(records, int(query(h.path).get("_nPage", 1))), "application/json"

    def search(h, _):
        q = query(h.path)
        words = q.get("_sSearchString", "")
        if len(words) < 3:
            return 400, b'{"_sErrorCode":"short"}', "application/json"
        found = [record(f, m) for f, m in mods() if words.lower() in (m["name"] + " " + m.get("description", "")).lower()]
        return 200, paged(found, int(q.get("_nPage", 1))), "application/json"

    def profile(h, path):
        kind, num = path.split("/")[1:3]
        for folder, meta in mods():
            if ids(folder) == int(num) and (kind == "Wip") == bool(meta.get("wip")):
                listed = [{"_idRow": ids(folder + "/" + name), "_sFile": name.replace(" ", "_") + ".zip",
                           "_sDescription": "The " + name + " files", "_sDownloadUrl": f"{base}/dl/{ids(folder + '/' + name)}",
                           "_nFilesize": len(zip_folder(p)), "_tsDateAdded": newest(p)} for name, p in files(folder)]
                body = {"_idRow": ids(folder), "_sName": meta["name"], "_sText": meta.get("description", ""),
                        "_aFiles": listed}
                return 200, json.dumps(body).encode(), "application/json"
        return 404, b"{}", "application/json"

    def download(h, path):
        for folder, _ in mods():
            for name, p in files(folder):
                if f"/dl/{ids(folder + '/' + name)}" == path:
                    return 200, zip_folder(p), "application/zip"
        return 404, b"", "text/plain"

    Handler.routes.update({"/Game/*": subfeed, "/Util/Search/Results": search,
                           "/Mod/*": profile, "/Wip/*": profile, "/dl/*": download})


def texpack_role(a, base):
    folder = a.textures or os.path.join(STUBS, "texpack")
    names = sorted(n for n in os.listdir(folder) if n.endswith(".png"))
    groups = [names[i::a.parts] for i in range(a.parts)]

    def part(i):
        out = io.BytesIO()
        with zipfile.ZipFile(out, "w", zipfile.ZIP_STORED) as z:
            for n in groups[i]:
                z.writestr(zipfile.ZipInfo(n, (2026, 1, 1, 0, 0, 0)), open(os.path.join(folder, n), "rb").read())
        return out.getvalue()

    parts = [{"name": f"part{i + 1}.zip", "size": len(part(i)), "sha256": hashlib.sha256(part(i)).hexdigest(),
              "files": len(groups[i]), "unpacked": sum(os.path.getsize(os.path.join(folder, n)) for n in groups[i])}
             for i in range(a.parts)]
    manifest = json.dumps({
        "id": "standin-" + hashlib.sha256("".join(p["sha256"] for p in parts).encode()).hexdigest()[:12],
        "textures": len(names), "files": len(names), "unpacked": sum(p["unpacked"] for p in parts),
        "download": sum(p["size"] for p in parts), "parts": parts}, indent=1).encode()
    Handler.routes["/manifest.json"] = lambda *_: (200, manifest, "application/json")

    def serve_part(h, i):
        # A range asked for on an unchanged part (its ETag as If-Range, or none) is answered with
        # 206 and the rest of it from there.
        body, etag = part(i), '"' + parts[i]["sha256"] + '"'
        asked = h.headers.get("Range", "")
        if asked.startswith("bytes=") and asked.endswith("-") and h.headers.get("If-Range", etag) == etag:
            start = int(asked[6:-1])
            print(f"part{i + 1}.zip: {asked}, {len(body) - start} of {len(body)} bytes sent", file=sys.stderr, flush=True)
            return (206, body[start:], "application/zip", ("ETag", etag),
                    ("Content-Range", f"bytes {start}-{len(body) - 1}/{len(body)}"))
        return 200, body, "application/zip", ("ETag", etag)

    for i in range(a.parts):
        Handler.routes[f"/part{i + 1}.zip"] = lambda h, p, i=i: serve_part(h, i)


def main():
    p = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    p.add_argument("role", choices=["release", "gamebanana", "texpack"])
    p.add_argument("--port", type=int, default=0)
    p.add_argument("--key")
    p.add_argument("--linux-list")
    p.add_argument("--catalogue")
    p.add_argument("--per-page", type=int, default=3)
    p.add_argument("--textures")
    p.add_argument("--parts", type=int, default=2)
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    base = f"http://127.0.0.1:{server.server_address[1]}"
    {"release": release_role, "gamebanana": gamebanana_role, "texpack": texpack_role}[a.role](a, base)
    print(f"listening on {base}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
