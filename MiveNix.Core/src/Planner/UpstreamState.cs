namespace MiveNix.Core.Planner;

/// <summary>Что сервер сообщает о пути за входом.</summary>
public enum UpstreamState
{
    Unknown,
    Ok,
    Down,
}
