using System.Collections.Generic;

namespace MiveNix.Core.Platform;

/// <summary>
/// One filter to place: its key, address family, weight tier, whether it permits or blocks,
/// and the conditions it matches on.
/// </summary>
public sealed record GuardFilter(
    string Key,
    bool V6,
    byte Tier,
    bool Permit,
    IReadOnlyList<GuardCondition> Conditions);
