using System.Collections.Generic;

namespace Sellanix.Logic;

public sealed record QuickCheck(bool Ok, string Text, IReadOnlyList<NupTitle>? Titles = null, string? BuildId = null)
{
    /// <summary>False while a first reading of a dump is still to come.</summary>
    public bool Final => !Ok || BuildId is not null;
}
