namespace Sellanix.Logic;

/// <summary>A shortcut to make: the program it starts, with what, from where, its icon and words.</summary>
public sealed record Shortcut(string Target, string Arguments, string? WorkingDirectory, string Icon, string Description, string Name);

/// <summary>A notice the launcher asks to show: a title and a line of text.</summary>
public sealed record LauncherNotification(string Title, string Text);
