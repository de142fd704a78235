namespace Sellanix.Logic;

/// <summary>How to assemble several entries into one value: turn the parts into one value
/// with <paramref name="Of"/>, and split a value back into its parts with <paramref name="Split"/>.</summary>
public sealed record GameOptionMerge(Func<int[], int> Of, Func<int, int[], int[]> Split);

/// <summary>The options editor's behavioural metadata: how a value is shown, its range, the
/// section it shows under and so on.</summary>
public sealed record GameOptionRow
{
    private readonly int dflt;

    /// <summary>The editor's tab strip.</summary>
    public required GameOptionTab Tab { get; init; }

    /// <summary>The subheading the row sits under.</summary>
    public required string Section { get; init; }

    /// <summary>Shown in the UI.</summary>
    public required string Name { get; init; }

    /// <summary>The JSON object key; verbatim, never localised.</summary>
    public required string Key { get; init; }

    /// <summary>Smallest accepted value.</summary>
    public required int Lo { get; init; }

    /// <summary>Largest accepted value.</summary>
    public required int Hi { get; init; }

    /// <summary>Spin-box increment.</summary>
    public required int Step { get; init; }

    /// <summary>The value a <see langword="null"/> options profile stands for.</summary>
    /// <remarks>For a merged option this derives from the parts' own.</remarks>
    public int Default
    {
        // A merged option keeps no default of its own: any value set through init is ignored and
        // the default is rebuilt from the parts' defaults on every read.
        get => Merge is not null
            ? Merge.Of([.. Parts.Select(p => p.Default)])
            : dflt;
        init => dflt = value;
    }

    /// <summary>See <see cref="GameOptionKind"/>.</summary>
    public required GameOptionKind Kind { get; init; }

    /// <summary>Tooltip gloss; <see langword="null"/> where there is none.</summary>
    public required string? Help { get; init; }

    /// <summary>Whether a change waits for a game restart.</summary>
    public required bool Restart { get; init; }

    /// <summary>Whether the row is left out of presets.</summary>
    public required bool PresetExempt { get; init; }

    /// <summary>For a merged option, the entries it assembles.</summary>
    public IReadOnlyList<GameOptionPart> Parts { get; init; }

    /// <summary>The catalogue's own shaping: for a merged option how its value is assembled from
    /// <see cref="Parts"/>.</summary>
    public GameOptionMerge? Merge { get; init; }

    /// <summary>Whether this row is a merged option.</summary>
    public bool IsMerged => Merge is not null;

    /// <summary>The formatter. Receives the value being formatted, plus the snapshot of option values
    /// it is shown against, where there is one.</summary>
    internal Func<int, IGameOptionValues?, string> Format { get; init; } = static (int v, IGameOptionValues? _) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Builds the row's choices.</summary>
    internal Func<IReadOnlyList<GameOptionChoice>>? ChoiceList { get; init; }

    /// <summary>The row's choices, built anew by <see cref="ChoiceList"/> on every call; empty where
    /// there is none.</summary>
    public IReadOnlyList<GameOptionChoice> Choices => ChoiceList?.Invoke() ?? [];

    /// <summary>The readout for <paramref name="value"/>, with nothing to format it against.</summary>
    public string Label(int value) => Format(value, null);

    /// <summary>The readout for <paramref name="value"/>, formatted against the snapshot of option
    /// values it is shown beside.</summary>
    public string Label(int value, IGameOptionValues? values) => Format(value, values);

    /// <summary>
    /// <paramref name="value"/> brought into range and onto the nearest step from <see cref="Lo"/>.
    /// An out-of-range output resolution becomes <c>0</c>.
    /// </summary>
    public int Clamp(int value)
    {
        // An out-of-range output resolution is never pulled to the nearest bound; it falls back to
        // 0 instead.
        if (Key == "output_res")
        {
            return value < Lo || value > Hi ? 0 : value;
        }

        int r = Math.Clamp(value, Lo, Hi);
        if (Step > 1)
        {
            // Rounds half up to the nearest step counted from Lo: with Lo 0, Step 10 and r 14, (14
            // + 5) / 10 = 1 gives 10, while r 15 gives 2 and so 20.
            int steps = (r - Lo + Step / 2) / Step;
            // Rounding up can pass Hi when Hi - Lo is not a whole number of steps, so the result
            // is held at Hi; with Lo 0, Hi 95, Step 10, r 95 would round to 100 and comes back as
            // 95.
            r = Math.Min(Lo + steps * Step, Hi);
        }

        return r;
    }

    /// <summary>
    /// The value the game reads for <paramref name="value"/>: an out-of-range output resolution reads
    /// as <c>0</c>, every other value is clamped to the range, and the rumble strength is rounded to
    /// the nearest multiple of 25.
    /// </summary>
    public int AsRead(int value)
    {
        // Same rule as Clamp for the output resolution, so the stored value and the value the game
        // reads agree.
        if (Key == "output_res")
        {
            return value < Lo || value > Hi ? 0 : value;
        }

        int r = Math.Clamp(value, Lo, Hi);
        if (Key == "rumble_strength")
        {
            // Adds 12 before the integer division so the value rounds to the nearest 25 rather
            // than down: 37 becomes 49 / 25 * 25 = 25, and 38 becomes 50. The inner clamp keeps
            // the result between 0 and 300 whatever the row's own range is.
            r = (Math.Clamp(r, 0, 300) + 12) / 25 * 25;
        }

        return r;
    }
}
