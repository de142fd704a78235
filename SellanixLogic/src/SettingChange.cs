namespace Sellanix.Logic;

/// <summary>A tunable option's current value and the recommended one (same units).</summary>
public sealed record SettingChange(string Key, string Label, int From, int To)
{
    /// <summary>
    /// True only when the recommended value differs from the current one; an unchanged setting
    /// stays in the list but reports false.
    /// </summary>
    public bool Changes => From != To;
}
