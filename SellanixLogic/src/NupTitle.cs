namespace Sellanix.Logic;

/// <summary>A title that will be needed to build from a game file, by its title ID and version.</summary>
public sealed record NupTitle(string Id, uint Version);
