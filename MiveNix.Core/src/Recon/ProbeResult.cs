using System.Collections.Generic;

namespace MiveNix.Core.Recon;

/// <summary>
/// Итог одной проверки. Millis и элементы SampleList — время в мс; 0 значит «замера нет»
/// (нет ответа), как у Icmp.Echo. Bytes — сколько данных прошло; Reached — дошло ли до
/// адреса (соединение открылось), даже если дальше проверку оборвали.
/// </summary>
public sealed record ProbeResult(
    ReconTarget Target,
    bool Ok,
    Stage Stage,
    bool Reached = false,
    int Millis = 0,
    long Bytes = 0,
    string Detail = "",
    string Ip = "")
{
    /// <summary>Замеры пинга по порядку, 0 — ответа не было.</summary>
    public IReadOnlyList<int> SampleList { get; init; } = [];

    /// <summary>Строки маршрута по узлам, по одной на узел.</summary>
    public IReadOnlyList<string> HopList { get; init; } = [];
}
