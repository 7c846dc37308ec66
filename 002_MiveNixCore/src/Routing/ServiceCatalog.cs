using System.Collections.Generic;

namespace MiveNix.Core.Routing;

/// A service group for display.
public sealed record ServiceGroup(string Id, string Title);

/// A routable service.
/// Kind: "service" | "game" | "launcher" | "anticheat". Processes let the classifier see games,
/// launchers and anticheat that have no domain.
public sealed record ServiceItem(string Id, string Group, string Title,
                                 ServiceRoute Default, IReadOnlyList<string> Domains,
                                 string Kind = "service",
                                 IReadOnlyList<string>? Processes = null,
                                 IReadOnlyList<string>? Folders = null,
                                 IReadOnlyList<string>? With = null,
                                 string Note = "")
{
    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "Game" or "GAME" is not a game. Kind is a free
    /// string with no check against the four listed values; any other value is neither game nor
    /// platform.
    /// </summary>
    public bool IsGame => Kind == "game";
    /// Launchers and anticheat count as platforms.
    public bool IsPlatform => Kind is "launcher" or "anticheat";
}
