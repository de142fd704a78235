namespace Sellanix.Logic;

/// <summary>A running process the launcher knows how to kill. Only what it needs, which both platforms can give.</summary>
public sealed record RunningProcess(int Id, string Name, string? Exe);
