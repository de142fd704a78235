using System.Text.Json.Nodes;

namespace Sellanix.Logic;

/// <summary>The launcher's accent color: its default and the reading of a color code.</summary>
public static class LauncherColor
{
public const string Default = "#e0b23e";

/// <summary>The well-formed form of a color code: a leading hash and six hex
/// digits, any case (`#e0b23e`), lower-cased so a comparison with the stored
/// one counts the same code. Anything else is `null`.</summary>
public static string? Parse(string? s) =>
    s is { Length: 7 } && s[0] == '#' && s.Skip(1).All(char.IsAsciiHexDigit) ? s.ToLowerInvariant() : null;

/// <summary>Reads an incoming message's "hex" value as a color choice. `null`
/// when the message has none, or a malformed one.</summary>
public static string? FromCommand(JsonNode? message) =>
    message is JsonObject o && o["hex"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
        ? Parse(v.GetValue<string>()) : null;
}

/// <summary>The color chosen in this run, held in memory and written to the
/// settings only when Keep is called.</summary>
public sealed class LauncherColorChoice
{
readonly Settings settings;
/// <summary>
/// Volatile so a color taken on one thread is seen when Keep or Current runs on another.
/// </summary>
volatile string? chosen;
readonly object keeping = new();

public LauncherColorChoice(Settings settings) { this.settings = settings; }

/// <summary>The color a window paints: the player's own choice for this run, or
/// what was kept.</summary>
public string Current => chosen ?? settings.Color;

/// <summary>Records an incoming color command for this run: `null` for a
/// malformed message, so it never repaints.</summary>
public string? Take(JsonNode? message)
{
    var hex = LauncherColor.FromCommand(message);
    // A malformed message leaves the earlier choice in place rather than clearing it.
    if (hex != null) chosen = hex;
    return hex;
}

/// <summary>Keeps the chosen color for the next start when it differs from the
/// stored one. The check is under the lock, so two calls at once write only
/// once.</summary>
public void Keep()
{
    lock (keeping)
    {
        var hex = chosen;
        // Only a change is written, so keeping the same color again costs no settings write.
        if (hex != null && hex != settings.Color) settings.Color = hex;
    }
}
}
