/*
 * Builds a .nup file as one header buffer followed by the file data. The header holds a fixed
 * block, 24-byte directory entries, 80-byte file entries, a flat list of child node numbers and a
 * pool of name bytes, in that order. Directories are derived from the slash-separated keys, and
 * files are taken in ordinal key order. Every table offset is computed before anything is written,
 * so each entry can point straight at its name and its data.
 */
using System.Buffers.Binary;
using System.Text;

namespace Sellanix.Tests.Core;

/// <summary>Writes a one-title .nup package of the game's title id from romfs paths and their
/// bytes; packed files are stored as one zstd frame each (flag 1).</summary>
static class NupWriter
{
    public const ulong TitleId = 0x0400486024DEC000;

    public static void Write(string path, IReadOnlyDictionary<string, byte[]> files, bool pack = false, ulong version = 0)
    {
        // Index 0 is the root, with the empty path. In a child list a file appears as its index in
        // fileList, and a directory appears as minus its own index minus one.
        var dirs = new List<(string Path, List<int> Kids)> { ("", new()) };
        var fileList = files.OrderBy(f => f.Key, StringComparer.Ordinal).ToList();
        // Finds or adds the directory for a path, adding its parents first, so a parent always has
        // a lower index than its child; "a/b" on an empty list adds "a" at 1 under the root, then
        // "a/b" at 2 under "a".
        int DirOf(string p)
        {
            var i = dirs.FindIndex(d => d.Path == p);
            if (i >= 0) return i;
            var parent = DirOf(p.Contains('/') ? p[..p.LastIndexOf('/')] : "");
            dirs.Add((p, new()));
            dirs[parent].Kids.Add(-dirs.Count);        // negative: a directory, fixed below
            return dirs.Count - 1;
        }
        for (int i = 0; i < fileList.Count; i++)
        {
            var k = fileList[i].Key;
            dirs[DirOf(k.Contains('/') ? k[..k.LastIndexOf('/')] : "")].Kids.Add(i);
        }
        // K always equals D - 1 + F, because every directory but the root and every file is listed
        // exactly once as some directory's child; with no files, D is 1 and K is 0.
        int D = dirs.Count, F = fileList.Count, K = dirs.Sum(d => d.Kids.Count);
        var names = new MemoryStream();
        (int Off, int Len) Name(string full)
        {
            // Only the last path segment is stored, so the root's empty path gives a zero-length
            // name; equal names are written again, not shared.
            var b = Encoding.UTF8.GetBytes(full[(full.LastIndexOf('/') + 1)..]);
            var at = (int)names.Length; names.Write(b); return (at, b.Length);
        }
        var dirNames = dirs.Select(d => Name(d.Path)).ToList();
        var fileNames = fileList.Select(f => Name(f.Key)).ToList();
        // The tables start after 240 header bytes; with 2 directories and 3 files, directories
        // start at 240, files at 288, kids at 528 and strings at 544.
        long dirsAt = 176 + 64, filesAt = dirsAt + 24L * D, kidsAt = filesAt + 80L * F, stringsAt = kidsAt + 4L * K;
        long dataAt = stringsAt + names.Length;
        var data = new MemoryStream();
        var head = new byte[dataAt];
        "NUP\x01"u8.CopyTo(head);
        "TOC\x01"u8.CopyTo(head.AsSpan(128));
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(132), 1);
        BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(136), (ulong)D);
        BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(144), (ulong)F);
        // The string table offset is stored relative to 0x80, where the second magic is written.
        BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(152), (ulong)(stringsAt - 0x80));
        BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(160), (ulong)names.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(176), TitleId);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(184), uint.MaxValue);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(188), uint.MaxValue);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(192), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(196), (uint)version);
        int kid = 0;
        for (int d = 0; d < D; d++)
        {
            var at = (int)dirsAt + 24 * d;
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(at), (uint)dirNames[d].Off);
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(at + 4), (uint)dirNames[d].Len);
            // kid runs on across directories, so each directory's children form one contiguous run
            // in the shared list, in directory order.
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(at + 8), (uint)kid);
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(at + 12), (uint)dirs[d].Kids.Count);
            foreach (var k in dirs[d].Kids)
            {
                // Child entries become node numbers: a directory keeps its own index (-k - 1), and
                // files are numbered after all directories (D + k), so with D = 3 file 0 is node
                // 3.
                var node = k < 0 ? -k - 1 : D + k;
                BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan((int)kidsAt + 4 * kid++), (uint)node);
            }
        }
        using var zstd = new ZstdSharp.Compressor();
        for (int f = 0; f < F; f++)
        {
            var at = (int)filesAt + 80 * f;
            var bytes = fileList[f].Value;
            // With pack, each file becomes one compressed frame, and the entry keeps both the
            // original length and the stored length.
            var stored = pack ? zstd.Wrap(bytes).ToArray() : bytes;
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(at), (uint)fileNames[f].Off);
            BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(at + 4), (uint)fileNames[f].Len);
            BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(at + 8), (ulong)bytes.Length);
            // Data offsets are absolute offsets in the file, counted from the start of the header
            // buffer.
            BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(at + 16), (ulong)(dataAt + data.Length));
            BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(at + 24), (ulong)stored.Length);
            head[at + 64] = (byte)(pack ? 1 : 0);
            data.Write(stored);
        }
        names.ToArray().CopyTo(head, stringsAt);
        // Offset 64 gets the end of the data, which is only known once every file has been stored.
        BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(64), (ulong)(dataAt + data.Length));
        using var o = File.Create(path);
        o.Write(head);
        data.WriteTo(o);
    }
}
