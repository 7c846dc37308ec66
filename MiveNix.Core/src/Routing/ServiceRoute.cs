namespace MiveNix.Core.Routing;

/// <summary>
/// Куда пускать сервис. Default — как задумано каталогом; FollowGame — платформа
/// (лаунчер, античит) идёт следом за играми, которые её тянут.
/// </summary>
public enum ServiceRoute
{
    Default,
    Vpn,
    Direct,
    FollowGame,
}

/// <summary>Режим маршрутизации: российское напрямую, остальное через VPN — или всё через VPN.</summary>
public enum RoutingMode
{
    RuDirectRest,
    TunnelAll,
}
