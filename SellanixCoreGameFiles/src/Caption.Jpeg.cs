namespace Sellanix.Core.GameFiles;

public static partial class Caption
{
    /// <summary>
    /// The JPEG inside a caption savefile: from its start-of-image marker, segment by segment, to
    /// its end-of-image marker, so a header before it and padding after it are left out.
    /// </summary>
    /// <exception cref="InvalidDataException">The file holds no picture.</exception>
    public static byte[] Jpeg(byte[] captionSav)
    {
        var b = captionSav.AsSpan();
        int start = -1;
        for (int i = 0; i + 2 < b.Length; i++)
        {
            if (b[i] == 0xFF && b[i + 1] == 0xD8 && b[i + 2] == 0xFF) { start = i; break; }
        }
        if (start < 0) throw new InvalidDataException("no picture in the caption file");
        int at = start + 2;
        while (at + 1 < b.Length)
        {
            if (b[at] != 0xFF) throw new InvalidDataException("the caption's picture is damaged");
            byte marker = b[at + 1];
            if (marker == 0xFF) { at++; continue; }   // fill byte
            if (marker == 0xD9) return b[start..(at + 2)].ToArray();
            if (marker == 0x01 || marker is >= 0xD0 and <= 0xD7) { at += 2; continue; }
            if (at + 3 >= b.Length) break;
            at += 2 + (b[at + 2] << 8 | b[at + 3]);
            if (marker != 0xDA) continue;
            // After the start of scan come the entropy-coded bytes, up to the next marker that is
            // neither a stuffed zero nor a restart.
            while (at + 1 < b.Length && !(b[at] == 0xFF && b[at + 1] != 0 && b[at + 1] is < 0xD0 or > 0xD7))
                at++;
        }
        throw new InvalidDataException("the caption's picture has no end");
    }
}
