using System.Buffers.Binary;
using System.Text;
using ZstdSharp;

namespace Sellanix.Core.GameFiles;

/// <summary>
/// NUS content is zstd, mostly compressed with the shared dictionaries the game keeps in
/// <see cref="DictionaryPack"/>. A frame names its dictionary by id; decoding uses the
/// dictionary that id names, else the one the file's name calls for.
/// </summary>
public sealed class Zs
{
    public const string DictionaryPack = "Pack/ZsDic.pack.zs";

    readonly IGameSource source;
    readonly Lazy<Dictionary<string, byte[]>> dictionaries;

    public Zs(IGameSource source)
    {
        this.source = source;
        dictionaries = new Lazy<Dictionary<string, byte[]>>(() =>
            Sarc(Decompress(source.Read(DictionaryPack), null)));
    }

    /// <summary>The shared dictionaries, keyed by their names inside <see cref="DictionaryPack"/>
    /// (<c>zs.zsdic</c>, <c>pack.zsdic</c>, <c>bcett.byml.zsdic</c>).</summary>
    public IReadOnlyDictionary<string, byte[]> Dictionaries => dictionaries.Value;

    /// <summary>The dictionary a file is packed with, by its file name: containing <c>bcett</c>
    /// → <c>bcett.byml.zsdic</c>, ending in <c>.pack.zs</c> → <c>pack.zsdic</c>, anything else
    /// → <c>zs.zsdic</c>.</summary>
    public static string DictionaryFor(string romfsPath)
    {
        // A path without '/' is used whole, since LastIndexOf returns -1.
        var name = romfsPath[(romfsPath.LastIndexOf('/') + 1)..];
        // bcett is tested first, so a .pack.zs name that contains it still gets the bcett
        // dictionary.
        return name.Contains("bcett", StringComparison.Ordinal) ? "bcett.byml.zsdic"
             : name.EndsWith(".pack.zs", StringComparison.Ordinal) ? "pack.zsdic"
             : "zs.zsdic";
    }

    public byte[] Unpack(string romfsPath) => Unpack(romfsPath, source.Read(romfsPath));

    /// <summary>As <see cref="Unpack(string)"/>, on bytes already read: with the dictionary the
    /// frame's id names, else the one <see cref="DictionaryFor"/> names.</summary>
    public byte[] Unpack(string romfsPath, byte[] data)
    {
        var dictionaries = this.dictionaries.Value;
        dictionaries.TryGetValue(DictionaryFor(romfsPath), out var dictionary);
        uint wanted = FrameDictionaryId(data);
        // The by-name dictionary stays when the frame names no id or its id matches. It is also
        // the fallback when no shared dictionary has the wanted id.
        if (wanted != 0 && (dictionary is null || DictionaryId(dictionary) != wanted))
            dictionary = dictionaries.Values.FirstOrDefault(d => DictionaryId(d) == wanted)
                         ?? dictionary;
        return Decompress(data, dictionary);
    }

    /// <summary>The most bytes <see cref="Decompress"/> unpacks a frame to: a frame that declares
    /// more, or a frame without a declared size that unpacks past it, is refused, so a hostile
    /// file cannot exhaust memory.</summary>
    public const int MaxUnpacked = 1 << 30; // 1 GiB

    public static byte[] Decompress(ReadOnlySpan<byte> data, byte[]? dictionary, int max = MaxUnpacked)
    {
        using var dec = new Decompressor();
        if (dictionary is not null) dec.LoadDictionary(dictionary);
        var size = Decompressor.GetDecompressedSize(data);
        if (size > (ulong)max)
            throw new InvalidDataException($"a zstd frame that unpacks to {size} bytes, more than a game file is");
        // A size of 0 counts as undeclared, so a frame declaring empty content also takes the
        // streaming path.
        if (size > 0)
        {
            var output = new byte[size];
            int n = dec.Unwrap(data, output);
            // The output is trimmed when fewer bytes were written than the frame declared.
            return n == output.Length ? output : output[..n];
        }
        // Frames without a content size (streaming) go through the streaming decoder.
        using var stream = new DecompressionStream(new MemoryStream([.. data]));
        // The streaming decoder is separate from dec, so the dictionary has to be loaded again.
        if (dictionary is not null) stream.LoadDictionary(dictionary);
        using var result = new MemoryStream();
        var buffer = new byte[1 << 16];
        for (int n; (n = stream.Read(buffer)) > 0;)
        {
            result.Write(buffer, 0, n);
            // This is checked after each 64 KiB chunk, so up to max plus one buffer is held before
            // the frame is refused.
            if (result.Length > max)
                throw new InvalidDataException($"a zstd frame that unpacks to more than {max} bytes, more than a game file is");
        }
        return result.ToArray();
    }

    /// <summary>The dictionary id a frame names in its header (0 when
    /// none).</summary>
    static uint FrameDictionaryId(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 6 || BinaryPrimitives.ReadUInt32LittleEndian(frame) != 0xFD2FB528) return 0;
        var descriptor = frame[4];
        int singleSegment = (descriptor >> 5) & 1;
        // The window descriptor byte follows the frame descriptor only when the single-segment
        // flag (bit 5) is clear, so the dictionary id starts at byte 5 or 6.
        int position = 5 + (singleSegment == 0 ? 1 : 0);
        // Bits 0–1 of the descriptor give the id field's width in bytes, and 0 means the frame
        // names no dictionary.
        int bytes = new[] { 0, 1, 2, 4 }[descriptor & 3];
        uint id = 0;
        // The id is read little-endian, and bytes past the end of a short frame count as 0. For
        // example, descriptor 0x02 with bytes 34 12 at position 6 gives id 0x1234.
        for (int i = bytes - 1; i >= 0; i--)
            id = (id << 8) | (position + i < frame.Length ? frame[position + i] : 0u);
        return id;
    }

    /// <summary>A zstd dictionary's id (little-endian at bytes 4–7 of a real dictionary,
    /// 0 for dictionaries without the magic, which have no id).</summary>
    static uint DictionaryId(byte[] dict) =>
        dict.Length >= 8 && BinaryPrimitives.ReadUInt32LittleEndian(dict) == 0xEC30A537
            ? BinaryPrimitives.ReadUInt32LittleEndian(dict.AsSpan(4)) : 0;

    /// <summary>
    /// SARC, the archive inside decompressed packs: a SARC header, then <c>SFAT</c> entries
    /// (name hash, attributes, start/end) and an <c>SFNT</c> name table. Keys are the names
    /// when an entry has one, else its hash in hex.
    /// </summary>
    public static Dictionary<string, byte[]> Sarc(byte[] b)
    {
        if (b.Length < 32 || b[0] != 'S' || b[1] != 'A' || b[2] != 'R' || b[3] != 'C')
            throw new InvalidDataException("not a SARC archive");
        int dataOffset = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(12));
        ushort files = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(26));
        // The 32 header bytes, 16 bytes per SFAT entry and the 8-byte SFNT header come first. With
        // 3 files the first name starts at 0x20 + 48 + 8 = 88.
        int names = 0x20 + 16 * files + 8; // SFNT header
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        for (int i = 0; i < files; i++)
        {
            var e = b.AsSpan(0x20 + 16 * i);
            uint hash = BinaryPrimitives.ReadUInt32LittleEndian(e);
            uint attributes = BinaryPrimitives.ReadUInt32LittleEndian(e[4..]);
            int start = BinaryPrimitives.ReadInt32LittleEndian(e[8..]);
            int end = BinaryPrimitives.ReadInt32LittleEndian(e[12..]);
            string key;
            // A nonzero top attribute byte marks a named entry, and the low 16 bits give its name
            // offset in 4-byte units.
            if (attributes >> 24 != 0)
            {
                int at = names + (int)(attributes & 0xFFFF) * 4;
                // A name ends at the next zero byte, or at the end of the archive if none follows.
                var zero = Array.IndexOf(b, (byte)0, at);
                key = Encoding.UTF8.GetString(b, at, (zero < 0 ? b.Length : zero) - at);
            }
            else key = hash.ToString("x8");
            // Start and end are relative to the data offset. A later entry with the same key
            // replaces an earlier one.
            result[key] = b[(dataOffset + start)..(dataOffset + end)];
        }
        return result;
    }
}
