namespace Sellanix.Logic;

/// <summary>One game's set of save slots: its name, its folder, and how many slots it has.</summary>
public sealed class SaveSet
{
    /// <summary>Shown as-is on exports and in the slot listing, so it reads as itself rather than as a folder path.</summary>
    public override string ToString() => Name;
    public string Name { get; set; } = "";
    public string Folder { get; set; } = "";
    public int Slots { get; set; }

    /// <summary>When the set last had a save written, across all its slots.</summary>
    public DateTime Last { get; set; }

    /// <summary>
    /// Set by the caller; nothing here keeps it in step with Slots or Last.
    /// </summary>
    public bool Empty { get; set; }
}
