using System.Text.Json.Nodes;

namespace Sellanix.Logic;

/// <summary>
/// One group a <see cref="RandoSetting"/> sits under.
/// </summary>
/// <param name="Id">The group id — also <see cref="RandoSetting.Group"/> on the settings it holds.</param>
/// <param name="Label">What the picker shows.</param>
/// <param name="Tip">Hover copy for the group.</param>
public sealed record RandoGroup(string Id, string Label, string Tip);

/// <summary>One pickable value of a setting.</summary>
/// <param name="Id">The value as written on the command line.</param>
/// <param name="Label">What the picker shows.</param>
/// <param name="Tip">Hover copy for the value.</param>
public sealed record RandoChoice(string Id, string Label, string Tip);

/// <summary>
/// A condition a setting reads its live-ness off.
/// </summary>
/// <param name="On">The setting this one watches.</param>
/// <param name="Not">True when the condition is inverted.</param>
/// <param name="Values">The values the watched setting is matched against.</param>
public sealed record RandoDep(string On, bool Not, IReadOnlyList<JsonNode> Values);

/// <summary>
/// One setting the picker offers. The shape differs per <see cref="Kind"/> and a row only
/// fills the part its kind has.
/// </summary>
public sealed class RandoSetting
{
    /// <summary>The option's switch name and identity on every surface.</summary>
    public string Id { get; init; } = "";
    /// <summary>The control's own row label.</summary>
    public string Label { get; init; } = "";
    /// <summary>The id of the group the setting sits under.</summary>
    public string Group { get; init; } = "";
    /// <summary>The group's display tag.</summary>
    public string Tag { get; init; } = "";
    /// <summary>What the row's help text says.</summary>
    public string Tip { get; init; } = "";
    /// <summary>The control kind.</summary>
    public string Kind { get; init; } = "";
    /// <summary>The order the option sits in under its <see cref="Group"/>.</summary>
    public int Num { get; init; }
    /// <summary>The declared default; null when none is declared.</summary>
    public JsonNode? Default { get; init; }
    /// <summary>The choices and their label / tip, in reading order.</summary>
    public IReadOnlyList<RandoChoice> Choices { get; init; } = Array.Empty<RandoChoice>();
    /// <summary>The control's value step for an int setting.</summary>
    public long Step { get; init; } = 1;
    /// <summary>The inclusive lower bound an int setting accepts.</summary>
    public long Min { get; init; }
    /// <summary>The inclusive upper bound an int setting accepts.</summary>
    public long Max { get; init; }
    /// <summary>The setting another one sizes itself against, if any.</summary>
    public string? MaxBy { get; init; }
    /// <summary>The step count applied against <see cref="MaxBy"/>.</summary>
    public long Times { get; init; }
    /// <summary>The last item slot an item setting offers.</summary>
    public int MaxItems { get; init; }
    /// <summary>The value a disabled switch carries.</summary>
    public JsonNode? Disabled { get; init; }
    /// <summary>True when this switch has a <see cref="Disabled"/> value.</summary>
    public bool HasDisabled { get; init; }
    /// <summary>The conditions this setting reads its own live-ness off, or empty for one that simply stands.</summary>
    public IReadOnlyList<RandoDep> Deps { get; init; } = Array.Empty<RandoDep>();
    /// <summary>True for a legacy override.</summary>
    public bool Legacy { get; init; }
    /// <summary>True for a setting marked unsupported.</summary>
    public bool Unsupported { get; init; }
    /// <summary>The choices that are no longer offered.</summary>
    public IReadOnlySet<string> NotLive { get; init; } = new HashSet<string>();
    /// <summary>True when this choice is still offered.</summary>
    public bool IsLive(string choice) => !NotLive.Contains(choice);
}

/// <summary>
/// A named bundle of setting overrides that lay over whatever the picker already holds.
/// </summary>
/// <param name="Id">The bundle's id.</param>
/// <param name="Name">The card's header.</param>
/// <param name="Tip">The card's hover copy.</param>
/// <param name="Order">The bundle's place among the presets.</param>
/// <param name="Settings">The bundle's own setting rows.</param>
public sealed record RandoPreset(string Id, string Name, string Tip, int Order, JsonObject Settings);
