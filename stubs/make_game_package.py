#!/usr/bin/env python3
"""Stand-in for the player's own game dump: writes a small game package, as a .nup file and as
romfs/ and exefs/ folders, holding the files the launcher reads (the title id, exefs/main with its
build id, Pack/ZsDic.pack.zs, the title archive with the logo textures, the music and menu
sounds) and a few more. Everything is computed from the arguments: the texture size, two
colours and a seed. Needs python3, Debian's zstd and astcenc.

    make_game_package.py OUT [--size 128x64] [--colours 2a6fdb,f2c14e] [--seed 1]
                             [--nup game.nup] [--title 0400486024dec000] [--build e0f3ccfa...]
"""
import argparse, math, os, random, shutil, struct, subprocess, tempfile, zlib

TITLE_ARCHIVE = "UI/Layout2Archive/Title.Product.100.Nin_Ounce_NVN2.bntx.zs"
# Texture name -> how it is stored: ASTC with its footprint, BC1 or plain RGBA8.
LOGOS = [("Logo_USEU_00", "astc8x8"), ("TitleLogoAura_00", "bc1"),
         ("TitleBtnDeco_00", "rgba"), ("Logo_GlowL_USEU_00", "astc4x4")]
STREAMS = [f"BGM_LostWood_{i}" for i in range(8)] + [
    "BGM_GreatFairyFountain", "BGM_ShrineOfTime_Child", "BGM_ItemGet_Large",
    "SE_Sys_SysMenu_Cursor00", "SE_Sys_MinusMenu_TabMove_L00", "SE_Sys_MinusMenu_TabMove_R00",
    "SE_Sys_SysMenu_DecideS00", "SE_Sys_SysMenu_DecideL00", "SE_Sys_Cancel00",
    "SE_Sys_PlusMenu_Open00", "SE_Sys_PlusMenu_Close00", "SE_Sys_OcarinaWindow_Success00",
    "SE_Sys_SysMenu_Error00"]
ASTC_KINDS = {"4x4": 0x2D, "8x8": 0x34}


def zstd(data):
    return subprocess.run(["zstd", "-q", "-c", "-19"], input=data, check=True,
                          stdout=subprocess.PIPE).stdout


def png(rgba, w, h):
    rows = b"".join(b"\0" + rgba[y * w * 4:(y + 1) * w * 4] for y in range(h))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 6, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def picture(w, h, c1, c2, seed, index):
    """A logo-like picture: a gradient between the two colours, a ring and seeded stripes."""
    rnd = random.Random(seed * 31 + index)
    cx, cy, r = w * rnd.uniform(0.3, 0.7), h * rnd.uniform(0.3, 0.7), min(w, h) * rnd.uniform(0.2, 0.4)
    stripe = rnd.randint(3, 9)
    out = bytearray(w * h * 4)
    for y in range(h):
        for x in range(w):
            t = (x / max(1, w - 1) + y / max(1, h - 1)) / 2
            px = [round(a + (b - a) * t) for a, b in zip(c1, c2)]
            d = math.hypot(x - cx, y - cy)
            if abs(d - r) < 2.5:
                px = [255 - v for v in px]
            elif (x + y) // stripe % 4 == 0:
                px = [v // 2 for v in px]
            alpha = 255 if index != 1 else max(0, 255 - int(255 * d / (2 * r)))
            out[(y * w + x) * 4:(y * w + x + 1) * 4] = bytes(px + [alpha])
    return bytes(out)


def bc1(rgba, w, h):
    """BC1 blocks, row-major: endpoints from the block's darkest and brightest pixels, each pixel
    given the nearest of the four colours."""
    out = bytearray()
    to565 = lambda p: (p[0] >> 3) << 11 | (p[1] >> 2) << 5 | p[2] >> 3
    from565 = lambda c: [(c >> 11 & 31) * 255 // 31, (c >> 5 & 63) * 255 // 63, (c & 31) * 255 // 31]
    for by in range(0, h, 4):
        for bx in range(0, w, 4):
            px = [rgba[(min(by + j // 4, h - 1) * w + min(bx + j % 4, w - 1)) * 4:][:3] for j in range(16)]
            lo, hi = min(px, key=sum), max(px, key=sum)
            c0, c1 = to565(hi), to565(lo)
            if c0 < c1:
                c0, c1 = c1, c0
            e0, e1 = from565(c0), from565(c1)
            pal = [e0, e1, [(2 * a + b) // 3 for a, b in zip(e0, e1)], [(a + 2 * b) // 3 for a, b in zip(e0, e1)]]
            if c0 == c1:
                pal = [e0] * 4
            sel = 0
            for j, p in enumerate(px):
                k = min(range(4), key=lambda i: sum((p[c] - pal[i][c]) ** 2 for c in range(3)))
                sel |= k << (2 * j)
            out += struct.pack("<HHI", c0, c1, sel)
    return bytes(out)


def astc(rgba, w, h, footprint):
    with tempfile.TemporaryDirectory() as tmp:
        src, dst = os.path.join(tmp, "in.png"), os.path.join(tmp, "out.astc")
        open(src, "wb").write(png(rgba, w, h))
        subprocess.run(["astcenc", "-cl", src, dst, footprint, "-fast", "-silent"], check=True,
                       stdout=subprocess.DEVNULL)
        return open(dst, "rb").read()[16:]


def bntx(textures):
    """A BNTX archive of linear (tile mode 1) textures: (name, format, w, h, data)."""
    head = bytearray(0x30)
    head[0:4] = b"BNTX"
    table = len(head)
    struct.pack_into("<IQ", head, 0x24, len(textures), table)
    body = bytearray(head + bytes(8 * len(textures)))
    for i, (name, fmt, w, h, data) in enumerate(textures):
        at = len(body)
        struct.pack_into("<Q", body, table + 8 * i, at)
        brti = bytearray(0x80)
        brti[0:4] = b"BRTI"
        struct.pack_into("<H", brti, 0x12, 1)
        struct.pack_into("<H", brti, 0x16, 1)
        struct.pack_into("<III", brti, 0x1C, fmt, 0, w)
        struct.pack_into("<I", brti, 0x28, h)
        struct.pack_into("<I", brti, 0x50, len(data))
        brti[0x58:0x5C] = bytes([2, 3, 4, 5])
        name_at = at + 0x80
        encoded = name.encode()
        pointer_at = name_at + 2 + len(encoded)
        data_at = pointer_at + 8
        struct.pack_into("<Q", brti, 0x60, name_at)
        struct.pack_into("<Q", brti, 0x70, pointer_at)
        body += brti + struct.pack("<H", len(encoded)) + encoded + struct.pack("<Q", data_at) + data
    return bytes(body)


def sarc():
    """An empty SARC archive: the dictionary pack of a game whose files need no dictionary."""
    b = bytearray(0x28)
    b[0:4] = b"SARC"
    struct.pack_into("<HHII", b, 4, 0x14, 0xFEFF, len(b), len(b))
    struct.pack_into("<H", b, 0x10, 0x0100)
    b[0x14:0x18] = b"SFAT"
    struct.pack_into("<HHI", b, 0x18, 0x0C, 0, 0x65)
    b[0x20:0x24] = b"SFNT"
    struct.pack_into("<H", b, 0x24, 8)
    return bytes(b)


def bwav(seed, index, music):
    """A mono 16-bit PCM BWAV: a few seeded notes; music loops over its whole length."""
    rnd = random.Random(seed * 131 + index)
    rate, seconds = 16000, 0.6 if music else 0.15
    n = int(rate * seconds)
    notes = [rnd.choice([262, 294, 330, 349, 392, 440, 494, 523]) for _ in range(4)]
    samples = b"".join(struct.pack("<h", int(9000 * math.sin(2 * math.pi * notes[i * 4 // n] * i / rate)))
                       for i in range(n))
    info = bytearray(76)
    data_at = 16 + 76
    struct.pack_into("<HHII", info, 0, 0, 2, rate, n)
    struct.pack_into("<I", info, 48, data_at)
    struct.pack_into("<II", info, 60, n if music else 0xFFFFFFFF, 0)
    head = bytearray(16)
    head[0:4] = b"BWAV"
    struct.pack_into("<HH", head, 4, 0xFEFF, 1)
    struct.pack_into("<H", head, 14, 1)
    return bytes(head + info) + samples


def nso(build, seed):
    """exefs/main: an NSO0 header with the build id at 0x40, then seeded code bytes."""
    rnd = random.Random(seed)
    b = bytearray(0x100)
    b[0:4] = b"NSO0"
    b[0x40:0x60] = bytes.fromhex(build.ljust(64, "0"))
    return bytes(b) + bytes(rnd.randrange(256) for _ in range(4096))


def nup(path, romfs, exefs, title, version=0):
    """A .nup package: one title whose root tree holds exefs/ and whose romfs tree holds romfs."""
    dirs = [["", []], ["", []], ["exefs", []]]          # romfs root, title root, exefs
    dirs[1][1].append(("d", 2))
    files = []

    def dir_of(path):
        for i, d in enumerate(dirs[3:], 3):
            if d[0] == path:
                return i
        parent = dir_of(path.rsplit("/", 1)[0]) if "/" in path else 0
        dirs.append([path, []])
        dirs[parent][1].append(("d", len(dirs) - 1))
        return len(dirs) - 1

    for name in sorted(romfs):
        parent = dir_of(name.rsplit("/", 1)[0]) if "/" in name else 0
        files.append((name, romfs[name]))
        dirs[parent][1].append(("f", len(files) - 1))
    for name in sorted(exefs):
        files.append((name, exefs[name]))
        dirs[2][1].append(("f", len(files) - 1))
    D, F = len(dirs), len(files)
    K = sum(len(d[1]) for d in dirs)
    names = bytearray()

    def name(full):
        b = full.rsplit("/", 1)[-1].encode()
        names.extend(b)
        return len(names) - len(b), len(b)

    dir_names = [name(d[0]) for d in dirs]
    file_names = [name(f[0]) for f in files]
    dirs_at = 0xB0 + 64
    files_at = dirs_at + 24 * D
    kids_at = files_at + 80 * F
    strings_at = kids_at + 4 * K
    data_at = strings_at + len(names)
    head = bytearray(data_at)
    head[0:4] = b"NUP\x01"
    head[0x80:0x84] = b"TOC\x01"
    struct.pack_into("<IQQQQ", head, 0x84, 1, D, F, strings_at - 0x80, len(names))
    struct.pack_into("<QIIII", head, 0xB0, int(title, 16), 1, 0xFFFFFFFF, 0, version)
    kid = 0
    for i, (_, children) in enumerate(dirs):
        struct.pack_into("<IIII", head, dirs_at + 24 * i, *dir_names[i], kid, len(children))
        for kind, j in children:
            struct.pack_into("<I", head, kids_at + 4 * kid, j if kind == "d" else D + j)
            kid += 1
    data = bytearray()
    for i, (_, content) in enumerate(files):
        struct.pack_into("<IIQQQ", head, files_at + 80 * i, *file_names[i], len(content),
                         data_at + len(data), len(content))
        data += content
    head[strings_at:data_at] = names
    struct.pack_into("<Q", head, 0x40, data_at + len(data))
    with open(path, "wb") as f:
        f.write(head + data)


def main():
    p = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    p.add_argument("out")
    p.add_argument("--size", default="128x64")
    p.add_argument("--colours", default="2a6fdb,f2c14e")
    p.add_argument("--seed", type=int, default=1)
    p.add_argument("--nup", default="game.nup")
    p.add_argument("--title", default="0400486024dec000")
    p.add_argument("--build", default="e0f3ccfa" + "5e11a41c" * 3)
    a = p.parse_args()
    w, h = (int(v) for v in a.size.lower().split("x"))
    c1, c2 = ([int(c[i:i + 2], 16) for i in (0, 2, 4)] for c in a.colours.split(","))

    textures = []
    for index, (name, kind) in enumerate(LOGOS):
        rgba = picture(w, h, c1, c2, a.seed, index)
        if kind.startswith("astc"):
            textures.append((name, ASTC_KINDS[kind[4:]] << 8 | 1, w, h, astc(rgba, w, h, kind[4:])))
        elif kind == "bc1":
            textures.append((name, 0x1A01, w, h, bc1(rgba, w, h)))
        else:
            textures.append((name, 0x0B01, w, h, rgba))
    rnd = random.Random(a.seed)
    romfs = {
        "Pack/ZsDic.pack.zs": zstd(sarc()),
        TITLE_ARCHIVE: zstd(bntx(textures)),
        "Pack/Bootup.pack.zs": zstd(bytes(rnd.randrange(256) for _ in range(2048))),
        "Message/USen.Product.100.sarc.zs": zstd(("Hello, " * 40).encode()),
        "System/Resource/ResourceSizeTable.product.rsizetable.zs": zstd(bytes(range(256)) * 4),
    }
    for i, stream in enumerate(STREAMS):
        romfs[f"Sound/Resource/Stream/{stream}.bwav"] = bwav(a.seed, i, stream.startswith("BGM"))
    exefs = {"main": nso(a.build, a.seed), "main.npdm": b"META" + bytes(252)}

    os.makedirs(a.out, exist_ok=True)
    for sub, tree in (("romfs", romfs), ("exefs", exefs)):
        shutil.rmtree(os.path.join(a.out, sub), ignore_errors=True)
        for name, content in tree.items():
            target = os.path.join(a.out, sub, *name.split("/"))
            os.makedirs(os.path.dirname(target), exist_ok=True)
            open(target, "wb").write(content)
    nup(os.path.join(a.out, a.nup), romfs, exefs, a.title)
    print(os.path.join(a.out, a.nup))


if __name__ == "__main__":
    main()
