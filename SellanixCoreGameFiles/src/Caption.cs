namespace Sellanix.Core.GameFiles;

public static partial class Caption
{
    /// <summary>
    /// Collects the JPEG of a caption savefile.
    /// </summary>
    public static byte[] JpegFromFile(string captionSavPath)
    {
        // The file is opened so the game may still write or delete it meanwhile.
        using var f = new FileStream(captionSavPath, FileMode.Open,
            FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var b = new byte[f.Length];
        f.ReadExactly(b);
        return Jpeg(b);
    }
}
