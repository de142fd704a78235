namespace Sellanix.Core.GameFiles;

/// <summary>
/// A sound, decoded to 16-bit two-channel samples.
/// </summary>
public sealed class Pcm
{
    /// <summary>Interleaved signed 16-bit samples, frame by frame.</summary>
    public short[] Samples { get; init; } = Array.Empty<short>();
    /// <summary>The frames per second.</summary>
    public int Rate { get; init; }
    /// <summary>The frames — two <see cref="Samples"/> a piece for the two channels.</summary>
    public int Frames => Samples.Length / 2;
    /// <summary>The length, in seconds.</summary>
    public double Seconds => Rate > 0 ? (double)Frames / Rate : 0;
    /// <summary>The sound's loop, in frames, when it has one.</summary>
    public (int Start, int End)? Loop { get; init; }
    /// <summary>The loudest absolute sample — 0 for one that decoded silent.</summary>
    public int Peak
    {
        // Every sample is read on each access, so the cost grows with the sound's length.
        get
        {
            int peak = 0;
            foreach (short sample in Samples)
            {
                // The peak is the largest absolute value, so with no samples it stays 0.
                // Widened first: the lowest sample, -32768, has no positive short.
                peak = Math.Max(peak, Math.Abs((int)sample));
            }
            return peak;
        }
    }
}
