namespace Sellanix.Core.GameFiles;

public static partial class Caption
{
    /// <summary>
    /// Collects the JPEG of a caption savefile.
    /// </summary>
    public static byte[] JpegFromFile(string captionSavPath)
    {
        // The file is opened so the game may still write or delete it meanwhile.
        using var f = new System.IO.FileStream(captionSavPath, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
        var b = new byte[f.Length];
        f.ReadExactly(b);
        return Jpeg(b);
    }
}
