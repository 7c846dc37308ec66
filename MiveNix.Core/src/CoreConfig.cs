using System.Collections.Generic;

namespace MiveNix.Core;

/// <summary>
/// The generated core configuration.
/// </summary>
public sealed record CoreConfig(
    string Text,
    IReadOnlyList<string> EntryTags,
    string GroupTag,
    string AutoGroupTag);
