namespace Sellanix.Logic;

/// <summary>One numbered slot in a set: its folder, whether it holds a save, its caption and when it was written.</summary>
public sealed record SaveSlot(int Index, string Folder, bool Used, string? Caption, DateTime? Written)
{
    /// <summary>
    /// Index counts from 0 while file numbers count from 1, so slot 0 is file 1.
    /// </summary>
    public int FileNumber => Index + 1;
}
