namespace Sellanix.Logic;

/// <summary>
/// A release's version for ordering. The number parts compare as numbers,
/// so 0.10.0 counts after 0.2.0. With equal numbers, a release counts above
/// its prerelease, and then one marked After counts above one that is not.
/// </summary>
public sealed record ReleaseKey(IReadOnlyList<int> Numbers, bool Released,
                                bool After) : IComparable<ReleaseKey>
{
    public int CompareTo(ReleaseKey? o)
    {
        if (o is null) return 1;
        // Only the shared length is compared here; for example 1.2 against 1.2.0 falls to the
        // count check.
        for (int i = 0; i < Math.Min(Numbers.Count, o.Numbers.Count); i++)
        {
            if (Numbers[i] != o.Numbers[i]) return Numbers[i].CompareTo(o.Numbers[i]);
        }
        // With a shared prefix equal, more parts counts higher, so 1.2.0 is above 1.2.
        if (Numbers.Count != o.Numbers.Count) return Numbers.Count.CompareTo(o.Numbers.Count);
        if (Released != o.Released) return Released ? 1 : -1;   // a release counts above its own prerelease
        // After is weighed only when the numbers and release state already match.
        if (After != o.After) return After ? 1 : -1;
        return 0;
    }
}
