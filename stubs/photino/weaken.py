#!/usr/bin/env python3
"""Part of the stand-in loader for Photino's native library on systems older than the one it was
built for (glibc 2.38, GCC 13): marks its needs of GLIBC_2.38 and GLIBCXX_3.4.31 weak, so the
loader only warns; shim.cpp supplies the three symbols it takes from them.

    weaken.py Photino.Native.so
"""
import struct, sys

WEAK = 0x2
NAMES = {b"GLIBC_2.38", b"GLIBCXX_3.4.31"}


def main(path):
    data = bytearray(open(path, "rb").read())
    if data[:4] != b"\x7fELF" or data[4] != 2:
        sys.exit(path + ": not a 64-bit ELF file")
    shoff, = struct.unpack_from("<Q", data, 0x28)
    shentsize, shnum = struct.unpack_from("<HH", data, 0x3A)
    sections = [struct.unpack_from("<IIQQQQIIQQ", data, shoff + i * shentsize) for i in range(shnum)]
    changed = 0
    for _, kind, _, _, offset, _, link, info, _, _ in sections:
        if kind != 0x6FFFFFFE:          # SHT_GNU_verneed
            continue
        strtab = sections[link][4]
        at = offset
        for _ in range(info):
            _, _, _, aux, nxt = struct.unpack_from("<HHIII", data, at)
            a = at + aux
            while True:
                _, flags, _, name, anxt = struct.unpack_from("<IHHII", data, a)
                end = data.index(b"\0", strtab + name)
                if bytes(data[strtab + name:end]) in NAMES and not flags & WEAK:
                    struct.pack_into("<H", data, a + 4, flags | WEAK)
                    changed += 1
                if not anxt:
                    break
                a += anxt
            if not nxt:
                break
            at += nxt
    open(path, "wb").write(data)
    print(f"{path}: {changed} version needs made weak")


if __name__ == "__main__":
    main(sys.argv[1])
