using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text;
using ZstdSharp;

namespace Sellanix.Core.GameFiles;

/// <summary>
/// A game read from a <c>.nup</c> package: its titles, newest first, each with a RomFS tree.
/// The index is memory-mapped and file data is read with <c>RandomAccess</c>.
/// </summary>
public sealed class NupSource : IGameSource, IDisposable
{
    const uint None = 0xFFFF_FFFF;

    readonly FileStream file;
    readonly Microsoft.Win32.SafeHandles.SafeFileHandle handle;
    readonly MemoryMappedFile map;
    readonly MemoryMappedViewAccessor index;
    readonly long length;                       // the package size / mtime, to watch it change
    readonly DateTime written;
    readonly uint dirCount, fileCount;
    readonly long dirsAt, filesAt, kidsAt, stringsAt;
    readonly (uint Root, uint RomfsDir, uint RomfsFile)[] trees; // per title: its tree roots
    readonly Dictionary<uint, Dictionary<string, uint>> children = new(); // directory → children by name

    public string Path { get; }
    public IReadOnlyList<NupTitle> Titles { get; }
    public uint Version => Titles[0].Version;

    public NupSource(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        file = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1,
            FileOptions.RandomAccess);
        try
        {
            handle = file.SafeFileHandle;
            var info = new FileInfo(Path);
            length = file.Length;
            written = info.LastWriteTimeUtc;
            var h = new byte[176];
            if (RandomAccess.Read(handle, h, 0) != h.Length
                || !h.AsSpan(0, 4).SequenceEqual("NUP\x01"u8))
                throw new InvalidDataException($"{Path} is not a .nup package");
            // A file that stops short of what its header describes is an incomplete copy:
            var declared = (long)BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(64, 8));
            if (declared != 0 && length < declared)
                throw new InvalidDataException(
                    $"The .nup file is incomplete: it is {length >> 20} MB, its header says " +
                    $"{declared >> 20} MB. Copy or download it again.");
            if (!h.AsSpan(128, 4).SequenceEqual("TOC\x01"u8))
                throw new InvalidDataException($"{Path}: no table of contents at 0x80");
            var titles = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(132));
            var dirs = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(136));
            var files = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(144));
            var stringsBase = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(152));
            var stringsLength = BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(160));
            if (titles == 0 || titles > 64 || dirs > int.MaxValue || files > int.MaxValue)
                throw new InvalidDataException($"{Path}: the table of contents makes no sense");
            dirCount = (uint)dirs; fileCount = (uint)files;
            // 0x80 + stringsBase is where the string table begins, so everything before it, the title
            // table, the directories, the files and the children between them, must end there. A file
            // that lies about its offsets would otherwise ask the OS for a view that outruns the file.
            dirsAt = 176 + 64L * titles;
            filesAt = dirsAt + 24L * dirCount;
            kidsAt = filesAt + 80L * fileCount;
            stringsAt = 0x80 + (long)stringsBase;
            long indexBytes = stringsAt + (long)stringsLength;
            if (stringsAt < kidsAt || indexBytes > length)
                throw new InvalidDataException($"{Path}: the table of contents runs past the end of the file");
            map = MemoryMappedFile.CreateFromFile(file, null, 0, MemoryMappedFileAccess.Read,
                HandleInheritability.None, leaveOpen: true);
            index = map.CreateViewAccessor(0, indexBytes, MemoryMappedFileAccess.Read);
            var list = new List<NupTitle>();
            trees = new (uint, uint, uint)[titles];
            for (int i = 0; i < titles; i++)
            {
                var at = 176 + 64L * i;
                list.Add(new NupTitle(i, index.ReadUInt64(at), index.ReadUInt32(at + 20)));
                trees[i] = (index.ReadUInt32(at + 8), index.ReadUInt32(at + 12), index.ReadUInt32(at + 16));
            }
            // Newest first: a file answers from the newest title that has it.
            list.Sort((a, b) => b.Version.CompareTo(a.Version));
            Titles = list;
        }
        catch
        {
            index?.Dispose(); map?.Dispose(); file.Dispose(); throw;
        }
    }

    public string Describe => $"nup {Path} ({length / 1e9:0.00} GB; titles {string.Join(", ", Titles)})";

    /// <summary>The name at <paramref name="offset"/> in the string table. A count that runs past
    /// the table is a file that lies about its directories, and is refused.</summary>
    string Name(uint offset, uint count)
    {
        if (count > 1024 || stringsAt + offset + count > index.Capacity)
            throw new InvalidDataException("the package's index names something outside its names");
        var bytes = new byte[count];
        index.ReadArray(stringsAt + offset, bytes, 0, (int)count);
        return Encoding.UTF8.GetString(bytes);
    }

    string NodeName(uint node) => node < dirCount
        ? Name(index.ReadUInt32(dirsAt + 24L * node), index.ReadUInt32(dirsAt + 24L * node + 4))
        : Name(index.ReadUInt32(filesAt + 80L * (node - dirCount)),
               index.ReadUInt32(filesAt + 80L * (node - dirCount) + 4));

    Dictionary<string, uint> Children(uint dir)
    {
        lock (children)
        {
            if (children.TryGetValue(dir, out var found)) return found;
            var first = index.ReadUInt32(dirsAt + 24L * dir + 8);
            var count = index.ReadUInt32(dirsAt + 24L * dir + 12);
            // The children list sits between the file table and the string table, and a record past
            // it is a lie in the file. Such a package cannot be what it claims to be, so it is
            // refused, and validated once, here, not on every read.
            if ((long)((ulong)first + count) > (stringsAt - kidsAt) / 4 || count > dirCount + fileCount)
                throw new InvalidDataException("the package's index lists children outside its table");
            var nodes = new uint[count];
            index.ReadArray(kidsAt + 4L * first, nodes, 0, (int)count);
            var byName = new Dictionary<string, uint>((int)count, StringComparer.Ordinal);
            foreach (var n in nodes)
                if (n < dirCount + fileCount) byName.TryAdd(NodeName(n), n);
            children[dir] = byName;
            return byName;
        }
    }

    uint Find(uint romfsDir, string romfsPath)
    {
        uint at = romfsDir;
        var clean = GameSource.Clean(romfsPath);
        if (clean.Length == 0) return at;
        foreach (var name in clean.Split('/'))
        {
            if (at >= dirCount || !Children(at).TryGetValue(name, out at)) return None;
        }
        return at;
    }

    bool FindFile(string romfsPath, out uint fileIndex)
    {
        foreach (var t in Titles)
        {
            var tree = trees[t.Index].RomfsFile;
            if (tree == None || tree >= dirCount) continue; // no RomFS
            var node = Find(tree, romfsPath);
            if (node == None || node < dirCount) continue;
            fileIndex = node - dirCount;
            return true;
        }
        fileIndex = 0;
        return false;
    }

    public bool Exists(string romfsPath) => FindFile(romfsPath, out _);

    public IEnumerable<string> List(string dir)
    {
        var clean = GameSource.Clean(dir);
        var prefix = clean.Length == 0 ? "" : clean + "/";
        var seen = new SortedSet<string>(StringComparer.Ordinal);
        // Titles' RomFS trees overlay; each entry once.
        foreach (var t in Titles)
        {
            var tree = trees[t.Index].RomfsFile;
            if (tree == None || tree >= dirCount) continue;
            var at = Find(tree, clean);
            if (at == None || at >= dirCount) continue;
            foreach (var (name, child) in Children(at))
                seen.Add(prefix + name + (child < dirCount ? "/" : ""));
        }
        return seen;
    }

    public string? Stamp(string romfsPath)
    {
        if (!FindFile(romfsPath, out var fileIndex)) return null;
        var record = filesAt + 80L * fileIndex;
        return $"{length}-{written.Ticks}-{index.ReadUInt64(record + 16)}-{index.ReadUInt64(record + 8)}";
    }

    public byte[] Read(string romfsPath)
    {
        if (!FindFile(romfsPath, out var fileIndex))
            throw new FileNotFoundException($"The game has no {romfsPath} ({Path})", romfsPath);
        var record = filesAt + 80L * fileIndex;
        long size = (long)index.ReadUInt64(record + 8), offset = (long)index.ReadUInt64(record + 16);
        long stored = (long)index.ReadUInt64(record + 24);
        var flags = index.ReadByte(record + 64);
        if (size == 0) return Array.Empty<byte>();
        if (size > int.MaxValue || offset < 0 || offset > length)
            throw new InvalidDataException($"{romfsPath}: the package's record for it makes no sense");

        if (flags == 1) // zstd-packed in place: one frame
        {
            if (stored <= 0 || stored > length - offset)
                throw new InvalidDataException($"{romfsPath}: its compressed data runs past the end of the package");
            var frame = ReadAt(offset, (int)stored);
            if (size > 1 << 30) throw new InvalidDataException($"{romfsPath}: larger than any file of the game");
            var o = new byte[size];
            using var decompressor = new Decompressor();
            if (decompressor.Unwrap(frame, o) != size)
                throw new InvalidDataException($"{romfsPath}: it unpacked to the wrong size");
            return o;
        }
        // A record that is not flagged may still hold the legacy packing: a zstd frame where the
        // plain bytes should be.
        if (IsPackedLegacy(romfsPath, offset, size)) return UnpackLegacy(romfsPath, offset, size);
        // A record that runs past the end of the package is one the producer cut short.
        if (size > length - offset)
            throw new InvalidDataException($"{romfsPath}: its data runs past the end of the package (the .nup is incomplete)");
        return ReadAt(offset, (int)size);
    }

    byte[] ReadAt(long offset, int count)
    {
        var o = new byte[count]; int got = 0;
        while (got < count)
        {
            int n = RandomAccess.Read(handle, o.AsSpan(got), offset + got);
            if (n <= 0) throw new EndOfStreamException("The .nup file ends early: it is incomplete. Copy or download it again.");
            got += n;
        }
        return o;
    }

    /// <summary>The content size a zstd frame header declares, or -1 when the bytes are not a
    /// frame or the frame declares none.</summary>
    static long FrameContentSize(ReadOnlySpan<byte> head)
    {
        if (head.Length < 18 || !head[..4].SequenceEqual(ZstdMagic)) return -1;
        var descriptor = head[4];
        int singleSegment = (descriptor >> 5) & 1;
        int position = 5 + (singleSegment == 0 ? 1 : 0) + new[] { 0, 1, 2, 4 }[descriptor & 3];
        int bytes = new[] { singleSegment, 2, 4, 8 }[descriptor >> 6];
        if (bytes == 0) return -1;
        long value = 0;
        for (int i = bytes - 1; i >= 0; i--) value = (value << 8) | head[position + i];
        return bytes == 2 ? value + 256 : value; // 2-byte form stores size - 256
    }

    /// <summary>Whether the bytes at <paramref name="offset"/> are a zstd frame that unpacks to
    /// exactly <paramref name="size"/> bytes: the legacy packing, which stored a packed file
    /// without flagging it.</summary>
    bool IsPackedLegacy(string name, long offset, long size)
    {
        var head = new byte[18];
        if (RandomAccess.Read(handle, head, offset) < 18 || !head.AsSpan(0, 4).SequenceEqual(ZstdMagic))
            return false;
        long declared = FrameContentSize(head);
        // A .zs name is a zstd file by definition: it counts as legacy packing only when its frame
        // declares exactly the file's size and unpacks to another frame. Anything else is told
        // apart by its declared size, or, with none, by unpacking it.
        if (name.EndsWith(".zs", StringComparison.Ordinal))
        {
            if (declared < 0 || declared == size) return declared == size && InnerIsZstd(offset, size);
        }
        if (declared >= 0) return declared == size;
        try { return UnpackLegacy(name, offset, size).Length == size; }
        catch (Exception ex) when (ex is ZstdException or InvalidDataException or IOException)
        { return false; }
    }

    /// <summary>Whether what the zstd stream at <paramref name="offset"/> unpacks to opens with the
    /// zstd magic. Only the first few bytes are decoded, from at most 1 MiB of input.</summary>
    bool InnerIsZstd(long offset, long size)
    {
        try
        {
            using var stream = new DecompressionStream(
                new WindowStream(handle, offset, Math.Min(size, 1 << 20)));
            var head = new byte[4];
            return stream.ReadAtLeast(head, 4, false) == 4 && head.AsSpan().SequenceEqual(ZstdMagic);
        }
        catch (Exception ex) when (ex is ZstdException or IOException) { return false; }
    }

    /// <summary>A file in the legacy packing: the zstd stream at its offset, unpacked to exactly
    /// <paramref name="size"/> bytes.</summary>
    byte[] UnpackLegacy(string name, long offset, long size)
    {
        // 64 KiB of slack past the file's size for the stream's block boundaries.
        using var stream = new DecompressionStream(
            new WindowStream(handle, offset, Math.Min(size + 65536, length - offset)));
        var o = new byte[size];
        int got = stream.ReadAtLeast(o, o.Length, false);
        if (got != size) throw new InvalidDataException($"{name}: unpacked to {got} bytes, {size} expected");
        return o;
    }

    static readonly byte[] ZstdMagic = [0x28, 0xB5, 0x2F, 0xFD];

    // A window of bytes in another file, so the zstd reader unpacks a file's blocks without
    // seeing the rest of the package around them.
    sealed class WindowStream : Stream
    {
        readonly Microsoft.Win32.SafeHandles.SafeFileHandle handle;
        readonly long start, length;
        long position;
        public WindowStream(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long start, long count)
        {
            this.handle = handle; this.start = start; this.length = count;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int n) => Read(buffer.AsSpan(offset, n));
        public override int Read(Span<byte> buffer)
        {
            int count = (int)Math.Min(buffer.Length, length - position);
            if (count <= 0) return 0;
            count = RandomAccess.Read(handle, buffer[..count], start + position);
            position += count;
            return count;
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int n) => throw new NotSupportedException();
    }

    public void Dispose() { index.Dispose(); map.Dispose(); file.Dispose(); }
}
