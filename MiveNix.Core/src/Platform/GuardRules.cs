namespace MiveNix.Core.Platform;

/// <summary>Plain request rules for building the leak guard.</summary>
public sealed record GuardRules(
    IReadOnlyList<string> AllowedExes, bool AllowLan = true,
    ulong TunnelLuid = 0, bool TunnelByAddress = false, string? TestRange = null,
    IReadOnlyList<System.Net.IPAddress>? IcmpTo = null);
