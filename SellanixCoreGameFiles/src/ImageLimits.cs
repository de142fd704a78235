namespace Sellanix.Core.GameFiles;

/// <summary>
/// The largest side a texture may have.
/// </summary>
public static class ImageLimits
{
    public const int MaxSide = 1 << 14;

    /// <param name="width">The texture's.</param>
    /// <param name="height">The texture's.</param>
    /// <exception cref="InvalidDataException">Not a size a texture is.</exception>
    public static void Check(int width, int height)
    {
        // A side must be 1 to 16384.
        if (width <= 0 || height <= 0 || width > MaxSide || height > MaxSide)
            throw new InvalidDataException($"a texture of {width} x {height}, which no texture of the game is");
    }
}
