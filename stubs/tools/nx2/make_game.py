#!/usr/bin/env python3
"""Stand-in for Sellanix's tool set: checks a game package and builds a runnable game folder
from it, reporting its work in the "@@" lines the launcher reads. The game it builds is the
stand-in game (game/sellanix.c beside this file), compiled with gcc.

    make_game.py --check --work W (--nup F | --exefs E --romfs R)
    make_game.py --work W (--nup F | --romfs R --exefs E | --update G) --out O --language L
                 [--dlss --ngx-sdk D] [--no-shaders] [--replace]

STANDIN_FILE_MS slows each file down by that many milliseconds.
"""
import hashlib, json, os, shutil, struct, subprocess, sys, time

HERE = os.path.dirname(os.path.abspath(__file__))
TITLE = 0x0400486024DEC000
SUPPORTED = "e0f3ccfa"


def say(line):
    print(line, flush=True)


class Failed(Exception):
    pass


def read_nup(path):
    """The romfs and exefs files of a .nup package, by path."""
    with open(path, "rb") as f:
        data = f.read()
    if data[:4] != b"NUP\x01" or data[0x80:0x84] != b"TOC\x01":
        raise Failed(os.path.basename(path) + " is not a .nup game package")
    declared = struct.unpack_from("<Q", data, 0x40)[0]
    if declared and len(data) < declared:
        raise Failed("the .nup file is incomplete")
    titles, dirs, files, strings, _ = struct.unpack_from("<IQQQQ", data, 0x84)
    strings += 0x80
    dirs_at = 0xB0 + 64 * titles
    files_at, kids_at = dirs_at + 24 * dirs, dirs_at + 24 * dirs + 80 * files
    title = None
    for i in range(titles):
        tid, root, _, romfs, _ = struct.unpack_from("<QIIII", data, 0xB0 + 64 * i)
        if tid == TITLE:
            title = (root, romfs)
    if title is None:
        raise Failed("this .nup file holds another game, not 0400486024DEC000")

    def name(off, n):
        return data[strings + off:strings + off + n].decode()

    def walk(d, prefix, out):
        _, _, first, count = struct.unpack_from("<IIII", data, dirs_at + 24 * d)
        for k in range(count):
            node = struct.unpack_from("<I", data, kids_at + 4 * (first + k))[0]
            if node < dirs:
                off, n = struct.unpack_from("<II", data, dirs_at + 24 * node)
                walk(node, prefix + name(off, n) + "/", out)
            else:
                at = files_at + 80 * (node - dirs)
                off, n, size, offset, stored = struct.unpack_from("<IIQQQ", data, at)
                raw = data[offset:offset + (stored if data[at + 64] == 1 else size)]
                if data[at + 64] == 1:
                    raw = subprocess.run(["zstd", "-d", "-q", "-c"], input=raw, check=True,
                                         stdout=subprocess.PIPE).stdout
                out[prefix + name(off, n)] = raw
        return out

    tree = walk(title[0], "", {}) if title[0] < dirs else {}
    exefs = {k[6:]: v for k, v in tree.items() if k.startswith("exefs/")}
    return walk(title[1], "", {}), exefs


def read_folder(folder):
    out = {}
    for base, _, names in os.walk(folder):
        for n in names:
            p = os.path.join(base, n)
            out[os.path.relpath(p, folder).replace(os.sep, "/")] = open(p, "rb").read()
    return out


def build_id(main):
    if main is None or main[:4] != b"NSO0" or len(main) < 0x60:
        raise Failed("the exefs has no game executable (main)")
    return main[0x40:0x60].hex()


def source(opts):
    """The game's romfs and exefs, from whichever input the options name."""
    if opts.get("--nup"):
        return read_nup(opts["--nup"])
    update = opts.get("--update")
    romfs = os.path.join(update, "romfs") if update else opts.get("--romfs")
    exefs = os.path.join(update, ".sellanix_exefs") if update else opts.get("--exefs")
    if not romfs or not os.path.isdir(romfs):
        raise Failed("no romfs folder: " + str(romfs))
    if not exefs or not os.path.isfile(os.path.join(exefs, "main")):
        raise Failed("no exefs folder with main: " + str(exefs))
    return read_folder(romfs), read_folder(exefs)


def check(opts):
    _, exefs = source(opts)
    bid = build_id(exefs.get("main"))
    if not bid.startswith(SUPPORTED):
        say(f"@@check bad This is build {bid[:8]}. Sellanix supports build {SUPPORTED}.")
    else:
        say(f"@@check ok The game files read (build {bid[:8]}).")


def clock(seconds):
    s = int(round(seconds))
    return f"{s // 60}:{s % 60:02d}"


def build(opts):
    out = os.path.abspath(opts["--out"] if "--out" in opts else opts["--update"])
    work = opts["--work"]
    delay = int(os.environ.get("STANDIN_FILE_MS", "0")) / 1000
    version = open(os.path.join(HERE, "..", "VERSION")).readline().strip()
    # A folder whose build never finished is carried on; one with a whole game is not built over.
    if "--update" not in opts and "--replace" not in opts and os.path.exists(os.path.join(out, "sellanix_version.txt")):
        raise Failed(out + " already holds a game: choose an empty folder")
    start, steps = time.time(), {}

    def stage(sid, text):
        if steps:
            last = list(steps)[-1]
            steps[last] = time.time() - steps[last]
        if sid:
            steps[sid] = time.time()
            say(f"@@stage {sid} {text}")

    stage("read", "Reading your game")
    romfs, exefs = source(opts)
    bid = build_id(exefs.get("main"))
    if not bid.startswith(SUPPORTED):
        raise Failed(f"This is build {bid[:8]}. Sellanix supports build {SUPPORTED}.")
    for i, name in enumerate(sorted(romfs)):
        say(f"@@progress {(i + 1) / len(romfs):.3f}")

    stage("lift", "Lifting the game's code")
    os.makedirs(os.path.join(out, "bin"), exist_ok=True)
    kept = os.path.join(out, ".sellanix_exefs")
    if "--update" not in opts:
        shutil.rmtree(kept, ignore_errors=True)
        os.makedirs(kept)
        for name, data in exefs.items():
            open(os.path.join(kept, name), "wb").write(data)
    main = exefs["main"]
    image = b"".join(hashlib.sha256(main + bytes([i])).digest() for i in range(64))
    open(os.path.join(out, "image.bin"), "wb").write(image)
    say("@@progress 1")

    stage("compile", "Compiling the game")
    changed = [n for n in sorted(romfs)
               if not os.path.isfile(os.path.join(out, "romfs", n))
               or open(os.path.join(out, "romfs", n), "rb").read() != romfs[n]]
    say(f"@@plan {len(changed)} {len(romfs)}")
    game_src = os.path.join(HERE, "game", "sellanix.c")
    subprocess.run(["gcc", "-O1", "-o", os.path.join(out, "bin", "sellanix"), game_src, "-ljpeg", "-lm"],
                   check=True)
    began = time.time()
    for i, name in enumerate(changed):
        t = time.time()
        time.sleep(delay)
        target = os.path.join(out, "romfs", *name.split("/"))
        os.makedirs(os.path.dirname(target), exist_ok=True)
        open(target, "wb").write(romfs[name])
        how = "again" if "--update" in opts or "--replace" in opts else "new"
        say(f"@@file {how} {time.time() - t:.2f} {name.replace(' ', '_')}")
        say(f"@@progress {(i + 1) / len(changed):.3f}")
        rate = (time.time() - began) / (i + 1)
        say(f"@@eta {int(rate * (len(changed) - i - 1))}")
    compile_seconds = time.time() - steps["compile"]

    stage("finish", "Putting the game together")
    with open(os.path.join(out, "sellanix_version.txt"), "w") as f:
        f.write(f"version={version}\nbuilder=stand-in {version}\n")
    open(os.path.join(out, "language.txt"), "w").write(opts.get("--language", "en-US") + "\n")
    if "--dlss" in opts:
        os.makedirs(os.path.join(out, "ngx"), exist_ok=True)
        sdk = opts.get("--ngx-sdk") or ""
        for n in os.listdir(sdk) if os.path.isdir(sdk) else []:
            if n.startswith("libnvidia-ngx-dlss.so"):
                shutil.copy2(os.path.join(sdk, n), os.path.join(out, "ngx"))
    say("@@progress 1")

    if "--no-shaders" in opts:
        say("the shaders were not prepared now: they get prepared the first time you play")
    else:
        stage("shaders", "Preparing the shaders")
        digest = hashlib.sha256()
        for i, name in enumerate(sorted(romfs)):
            digest.update(romfs[name])
            say(f"@@progress {(i + 1) / len(romfs):.3f}")
        open(os.path.join(out, "shaders.bin"), "wb").write(digest.digest())
    stage(None, "")

    total = time.time() - start
    say("the build's steps: " + ", ".join(f"{k} {clock(v)}" for k, v in steps.items()))
    say(f"@@times {int(total)} {int(compile_seconds)} -1")
    os.makedirs(work, exist_ok=True)
    times = os.path.join(work, "build_times.json")
    try:
        history = json.load(open(times))
    except (OSError, ValueError):
        history = {"format": 1, "builds": []}
    history["builds"] = history.get("builds", [])[-19:] + [{
        "when": time.strftime("%Y-%m-%d %H:%M:%S"), "kind": "update" if "--update" in opts else "build",
        "modules": len(romfs), "compiled": len(changed), "compile_seconds": round(compile_seconds, 1),
        "total_seconds": round(total, 1)}]
    json.dump(history, open(times, "w"), indent=1)
    say(f"@@done {out}")


def main(argv):
    flags = {"--check", "--dlss", "--no-shaders", "--replace"}
    values = {"--work", "--nup", "--romfs", "--exefs", "--update", "--out", "--language", "--ngx-sdk"}
    opts, i = {}, 0
    while i < len(argv):
        a = argv[i]
        if a in flags:
            opts[a] = True
        elif a in values and i + 1 < len(argv):
            opts[a] = argv[i + 1]
            i += 1
        else:
            say(f"@@error unknown option {a}")
            return 2
        i += 1
    try:
        if "--check" in opts:
            check(opts)
        elif "--out" in opts or "--update" in opts:
            build(opts)
        else:
            raise Failed("nothing to do: give --check, --out or --update")
    except Failed as e:
        say(f"@@error {e}")
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
