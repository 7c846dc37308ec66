namespace MiveNix.Core.Recon;

/// <summary>
/// Группы целей разведки. Отчёт печатает группы в порядке объявления, поэтому порядок здесь
/// тот же, в каком ReconPlan.Build набирает цели: сначала сайты, в конце кандидаты с сервера
/// и свои серверы.
/// </summary>
public enum ReconGroup
{
    Ru,
    Foreign,
    Google,
    Ping,
    Trace,
    Blocked,
    Hosting,
    Data,
    Routes,
    Sni,
    Http,
    Ports,
    Ipv6,
    Udp,
    Download,
    Candidates,
    Ours,
}

/// <summary>Чем проверяется цель.</summary>
public enum ProbeKind
{
    Tls,
    Tcp,
    Quic,
    Http,
    Download,
    Upload,
    Mtu,
    PingTcp,
    PingQuic,
    PingIcmp,
    Trace,
    UdpDns,
}

/// <summary>Сетевой режим по итогам разведки, от обычного к самому жёсткому.</summary>
public enum NetMode
{
    Normal,
    Heavy,
    Whitelist,
    NoNet,
}

/// <summary>По чему режет фильтр: по имени сайта, по адресу или по обоим.</summary>
public enum FilterKind
{
    None,
    BySni,
    ByIp,
    BySniAndIp,
    Unclear,
}

/// <summary>Стадия, на которой проверка закончилась: удачей или остановкой.</summary>
public enum Stage
{
    DnsFail,
    DnsBogus,
    TcpTimeout,
    TcpRefused,
    TcpReset,
    TcpUnreachable,
    TcpOk,
    TlsTimeout,
    TlsReset,
    TlsAlert,
    TlsOk,
    UdpSilent,
    UdpOk,
    Stalled,
    Cut,
    Downloaded,
    Uploaded,
    PingOk,
    HttpSilent,
    HttpReset,
    HttpOk,
    NoIpv6,
    IcmpSilent,
    TraceDone,
    MtuFound,
}
