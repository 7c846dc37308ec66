namespace MiveNix.Core;

/// <summary>
/// One core-group member, for the instant-switch list.
/// </summary>
public sealed record GroupItem(string Tag, int DelayMs);
