using MiveNix.Core.Routing;

namespace MiveNix.Core;

/// <summary>
/// Всё, из чего ядро собирает конфигурацию, кроме самих входов, в порядке вызова в
/// Supervisor.BuildConfig.
/// </summary>
/// <param name="MixedPort">Локальный прокси (HTTP и SOCKS5) на 127.0.0.1.</param>
/// <param name="ApiPort">Порт API управления ядром на 127.0.0.1.</param>
/// <param name="ApiSecret">Ключ API управления.</param>
/// <param name="EntryOrder">Теги входов в порядке планировщика.</param>
/// <param name="Chosen">Вход, выбранный при запуске.</param>
/// <param name="LogLevel">Уровень журнала ядра: "info" или "warn".</param>
/// <param name="Direct">Свои «напрямую»: домены и адреса (CIDR).</param>
/// <param name="Proxy">Свои «через VPN»: домены и адреса (CIDR).</param>
/// <param name="RemoteDns">DNS-сервер за туннелем для режима TUN; пусто — системный.</param>
/// <param name="LanPort">Порт раздачи по сети, 0 — раздачи нет.</param>
/// <param name="TcpRoutes">Процесс → куда его TCP (Direct / Vpn).</param>
/// <param name="UdpRoutes">Процесс → куда его UDP (Direct / Vpn).</param>
/// <param name="Matched">Сервисы, чьи процессы получили маршрут.</param>
/// <param name="Dpi">Маршруты обхода DPI.</param>
public sealed record EngineSettings(
    RoutingMode Mode,
    bool TunMode,
    int MixedPort,
    int ApiPort,
    string ApiSecret,
    string DataDir,
    string RuleSetDir,
    IReadOnlyList<string> EntryOrder,
    string Chosen,
    string LogLevel,
    IReadOnlyList<string> Direct,
    IReadOnlyList<string> Proxy,
    string RemoteDns,
    int LanPort,
    IReadOnlyDictionary<string, ServiceRoute> TcpRoutes,
    IReadOnlyDictionary<string, ServiceRoute> UdpRoutes,
    IReadOnlyList<string> Matched,
    IReadOnlyList<DpiRoute> Dpi);
