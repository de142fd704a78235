using System.Runtime.InteropServices;

namespace Sellanix.Core.GameFiles;

/// <summary>Reads the game's <c>.bwav</c> sounds: DSP ADPCM or 16-bit PCM, mono or stereo.</summary>
/// <remarks>
/// Each channel of a file is added to the left side, the right side or both, by its pan. A mono file is played on both sides.
/// </remarks>
public static class Bwav
{
    /// <summary>The peak a mix is normalized to by default, as a share of the full scale.</summary>
    public const double DefaultPeak = 0.7;

    /// <summary>The size of the <c>smpl</c> chunk written for a looping track.</summary>
    public const int SmplChunkSize = 68;

    /// <summary>
    /// Little-endian, as all numbers of the file are read.
    /// </summary>
    static int U16(byte[] b, long at) => b[at] | b[at + 1] << 8;

    static long U32(byte[] b, long at)
        => b[at] | (long)b[at + 1] << 8 | (long)b[at + 2] << 16 | (long)b[at + 3] << 24;

    /// <summary>Decodes a one- or two-channel BWAV into 16-bit stereo, with its sample rate and where it loops.</summary>
    public static Pcm Decode(byte[] b)
    {
        // The sixteen bytes of header must be there before the channel count at 14 and the rate
        // and length at 20 and 24 are read.
        if (b.Length < 16 || b[0] != 'B' || b[1] != 'W' || b[2] != 'A' || b[3] != 'V')
            throw new InvalidDataException("not a BWAV file");
        int n = U16(b, 14);
        // Each channel has a 76-byte info block after the header; all of them must fit before any
        // is read.
        if (n < 1 || n > 2 || 16 + n * 76 > b.Length)
            throw new InvalidDataException($"BWAV with {n} channels (one or two are decoded)");

        long rate = U32(b, 20), length = U32(b, 24);
        // A length over an hour at the given rate is refused, so a broken header cannot ask for a
        // huge buffer.
        if (rate is < 8000 or > 96000 || length == 0 || length > rate * 3600)
            throw new InvalidDataException($"BWAV with a rate of {rate} and {length} samples");
        // Every channel is checked before any is decoded, so a cut-off file throws instead of
        // being read past its end.
        for (int c = 0; c < n; c++)
            if (!Whole(b, 16 + c * 76, length))
                throw new InvalidDataException(
                    $"BWAV channel {c} is cut off or of an unknown codec ({U16(b, 16 + c * 76)})");
        // Int sums, so two channels on the same side add without wrapping before the clamp.
        var l = new int[length];
        var r = new int[length];
        for (int c = 0; c < n; c++)
            Channel(b, 16 + c * 76, l, r, length);

        var samples = new short[length * 2];
        for (long f = 0; f < length; f++)
        {
            double left = l[f], right = r[f];
            // A mono track was added to both sides; scaling by about 1/√2 keeps its loudness near
            // that of a stereo pair.
            if (n == 1) { left *= 0.7071; right *= 0.7071; }
            samples[2 * f] = (short)Math.Clamp((int)left, short.MinValue, short.MaxValue);
            samples[2 * f + 1] = (short)Math.Clamp((int)right, short.MinValue, short.MaxValue);
        }
        // The loop is taken from the first channel's info block only.
        return new Pcm { Rate = (int)rate, Samples = samples, Loop = LoopOf(b, 16, length) };
    }

    static (int Start, int End)? LoopOf(byte[] b, long info, long frames)
    {
        long end = U32(b, info + 60), start = U32(b, info + 64);
        // An end of 0xFFFFFFFF marks a track that does not loop.
        if (end == uint.MaxValue) return null;
        end = Math.Min(end, frames);
        // An empty or reversed loop, such as start 100 and end 100, is dropped.
        return start >= end ? null : ((int)start, (int)end);
    }

    /// <summary>Whether every frame of a track is there and it uses a codec that is read (0 PCM, 1 ADPCM).</summary>
    static bool Whole(byte[] b, long info, long frames)
    {
        int codec = U16(b, info);
        // A channel is never read past the file's frame count, even if its own count is larger.
        long n = Math.Min(U32(b, info + 8), frames), at = U32(b, info + 48);
        long tail = n % 14;
        // ADPCM packs 14 samples in 8 bytes: a header byte and 7 of nibbles. For 30 frames: 2 × 8
        // = 16 bytes, then a tail of 2 takes 1 + 1, so 18.
        long size = n / 14 * 8 + (tail == 0 ? 0 : 1 + (tail + 1) / 2);
        return codec == 0 ? at + n * 2 <= b.Length
             : codec == 1 ? at + size <= b.Length
             : false;
    }

    /// <summary>Adds one track to the left side, the right side or both, by its pan.</summary>
    static void Channel(byte[] b, long info, int[] left, int[] right, long frames)
    {
        // The pan value: 0 adds to the left only, 1 to the right only, anything else to both.
        int codec = U16(b, info), pan = U16(b, info + 2);
        long n = Math.Min(U32(b, info + 8), frames), at = U32(b, info + 48);
        if (codec == 0)
        {
            for (long f = 0; f < n; f++)
            {
                int v = (short)U16(b, at + 2 * f);
                if (pan != 1) left[f] += v;
                if (pan != 0) right[f] += v;
            }
            return;
        }

        var c = new int[16];
        for (int i = 0; i < 16; i++)
            c[i] = (short)U16(b, info + 16 + 2 * i);
        // The decoder needs the last two output samples; both start at zero.
        long a = 0, prev = 0;
        for (long f = 0; f < n; f++)
        {
            long page = at + f / 14 * 8;
            int local = (int)(f % 14);
            // The page's header byte: the high nibble picks a coefficient pair (eight pairs), the
            // low one is the shift.
            int predictor = b[page] >> 4 & 7, shift = b[page] & 15;
            // The even sample of a byte is in its high nibble.
            int u = b[page + 1 + local / 2] >> ((local & 1) == 0 ? 4 : 0) & 15;
            // Nibbles are signed: 8 to 15 stand for -8 to -1.
            if (u >= 8) u -= 16;
            // Coefficients are in 1/2048 steps, so the nibble is scaled by 2^11 to match them.
            long sum = ((long)u << shift << 11) + c[2 * predictor] * a + c[2 * predictor + 1] * prev;
            // Adding 1024 rounds to nearest before the fixed point is dropped.
            int sample = (int)Math.Max(short.MinValue, Math.Min(short.MaxValue, (sum + 1024) >> 11));
            prev = a; a = sample;
            if (pan != 1) left[f] += sample;
            if (pan != 0) right[f] += sample;
        }
    }

    /// <summary>Mixes tracks and normalizes the mix by its loudest sample.</summary>
    /// <param name="peak">The share of the full scale the loudest sample is brought to.</param>
    /// <exception cref="ArgumentException">There is nothing to mix, or the tracks have different rates.</exception>
    public static Pcm Mix(double peak, params Pcm[] tracks)
    {
        if (tracks.Length == 0)
            throw new ArgumentException("nothing to mix");
        // The mix is as long as the longest track; shorter ones are silent at the end.
        int n = tracks.Max(t => t.Samples.Length), rate = tracks[tracks.Length - 1].Rate;
        var sum = new int[n];
        foreach (var t in tracks)
        {
            if (t.Rate != rate)
                throw new ArgumentException($"tracks of different rates ({t.Rate}, {rate}) cannot be mixed");
            for (int i = 0; i < t.Samples.Length; i++)
                sum[i] += t.Samples[i];
        }
        // Starting at 1 keeps a silent mix from a division by zero.
        int loudest = 1;
        foreach (int v in sum) loudest = Math.Max(loudest, Math.Abs(v));
        // For a peak of 0.7 and a loudest sum of 40000, g is 0.7 × 32767 / 40000 ≈ 0.573.
        double g = peak * short.MaxValue / loudest;
        var samples = new short[n];
        for (int i = 0; i < n; i++)
            samples[i] = (short)Math.Clamp((int)(sum[i] * g), short.MinValue, short.MaxValue);
        // The mix loops only when every track has the same loop.
        var loop = tracks[0].Loop;
        foreach (var t in tracks)
            if (t.Loop != loop) { loop = null; break; }
        return new Pcm { Rate = rate, Samples = samples, Loop = loop };
    }

    /// <summary>Mixes tracks to the default peak.</summary>
    /// <exception cref="ArgumentException">There is nothing to mix, or the tracks have different rates.</exception>
    public static Pcm Mix(params Pcm[] tracks)
        => Mix(DefaultPeak, tracks);

    /// <summary>Brings a track's loudest sample to the given peak.</summary>
    public static Pcm Normalize(Pcm track, double peak = DefaultPeak)
        => Mix(peak, track);

    /// <summary>Multiplies a track by a factor, clipping what leaves the range.</summary>
    public static Pcm Gain(Pcm track, double gain)
    {
        var s = track.Samples;
        var o = new short[s.Length];
        for (int i = 0; i < s.Length; i++)
            o[i] = (short)Math.Clamp((int)(s[i] * gain), short.MinValue, short.MaxValue);
        return new Pcm { Rate = track.Rate, Samples = o, Loop = track.Loop };
    }

    /// <summary>A track as a stereo 16-bit PCM WAV, with a <c>smpl</c> chunk when it loops.</summary>
    public static byte[] ToWav(Pcm pcm)
    {
        // Two bytes per sample; Samples already holds both sides.
        int data = pcm.Samples.Length * 2;
        int smpl = pcm.Loop == null ? 0 : SmplChunkSize;
        var wav = new byte[44 + data + smpl];
        void Tag(int at, string tag)
        {
            for (int i = 0; i < 4; i++)
                wav[at + i] = (byte)tag[i];
        }
        void Put(int at, int value, int bytes)
        {
            for (int i = 0; i < bytes; i++)
                wav[at + i] = (byte)(value >> 8 * i);
        }
        Tag(0, "RIFF");
        // The RIFF size counts everything after its first eight bytes.
        Put(4, 36 + data + smpl, 4);
        Tag(8, "WAVE");
        Tag(12, "fmt ");
        Put(16, 16, 4);
        Put(20, 1, 2);
        Put(22, 2, 2);
        Put(24, pcm.Rate, 4);
        // Bytes per second: four bytes for each stereo frame.
        Put(28, pcm.Rate * 4, 4);
        Put(32, 4, 2);
        Put(34, 16, 2);
        Tag(36, "data");
        Put(40, data, 4);
        // The samples are copied in memory order, which is right only on little-endian machines;
        // others are swapped below.
        MemoryMarshal.AsBytes(pcm.Samples.AsSpan()).CopyTo(wav.AsSpan(44));
        if (!BitConverter.IsLittleEndian)
            for (int i = 44; i + 1 < 44 + data; i += 2)
                (wav[i], wav[i + 1]) = (wav[i + 1], wav[i]);
        if (pcm.Loop is var (start, end))
        {
            Tag(44 + data, "smpl");
            int c = 44 + data;
            // The chunk size leaves out its eight-byte header: 68 - 8 = 60.
            Put(c + 4, SmplChunkSize - 8, 4);
            Put(c + 16, pcm.Rate > 0 ? (int)(1_000_000_000L / pcm.Rate) : 0, 4); // sample period in ns
            Put(c + 20, 60, 4);
            Put(c + 36, 1, 4);   // one loop
            Put(c + 52, start, 4);
            // The chunk's loop end is inclusive, while Loop's end is exclusive.
            Put(c + 56, end - 1, 4);
        }
        return wav;
    }

    static (int Start, int End)? SmplLoop(byte[] wav, int at, int n)
    {
        // Offset 28 holds the loop count; a chunk with none gives no loop.
        if (n < 60 || at + 36 + 24 > wav.Length || U32(wav, at + 28) == 0) return null;
        long start = U32(wav, at + 36 + 8), end = U32(wav, at + 36 + 12);
        // One is added back to make the inclusive end exclusive again.
        return start > end || end >= int.MaxValue ? null : ((int)start, (int)end + 1);
    }

    /// <summary>Reads a 16-bit stereo PCM WAV, taking the rate from its header and the loop from its <c>smpl</c> chunk.</summary>
    /// <exception cref="InvalidDataException">Not a WAV, or one without data.</exception>
    /// <exception cref="NotSupportedException">A WAV that is not 16-bit stereo.</exception>
    public static Pcm FromWav(byte[] wav)
    {
        // Only the first bytes of "RIFF" and "WAVE" are checked.
        if (wav.Length < 12 || wav[0] != 'R' || wav[8] != 'W')
            throw new InvalidDataException("not a WAV file");
        int rate = 0, at = 12;
        short[]? samples = null;
        (int Start, int End)? loop = null;
        while (at + 8 <= wav.Length)
        {
            string tag = System.Text.Encoding.ASCII.GetString(wav, at, 4);
            // A chunk claiming more than is left is cut to the end of the file.
            int n = (int)Math.Min(U32(wav, at + 4), wav.Length - at - 8);
            if (tag == "fmt ")
            {
                if (U16(wav, at + 8 + 2) != 2 || U16(wav, at + 8 + 14) != 16)
                    throw new NotSupportedException("only 16-bit stereo WAV files are read");
                rate = (int)U32(wav, at + 8 + 4);
            }
            else if (tag == "data" && samples == null)
            {
                // Only the first data chunk is read; an odd last byte is dropped.
                samples = new short[n / 2];
                MemoryMarshal.Cast<byte, short>(wav.AsSpan(at + 8, n / 2 * 2)).CopyTo(samples);
            }
            // smpl holds where the sound loops
            else if (tag == "smpl") loop = SmplLoop(wav, at + 8, n);
            // Chunks are padded to an even size.
            at += 8 + n + (n & 1);
        }
        if (samples == null)
            throw new InvalidDataException("WAV without data");
        // A loop ending past the last stereo frame is dropped.
        if (loop is var (start, e) && e > samples.Length / 2) loop = null;
        return new Pcm { Rate = rate, Samples = samples, Loop = loop };
    }
}
