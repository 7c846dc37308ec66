using System.Diagnostics;
using System.Net.NetworkInformation;

namespace MiveNix.Core.Platform;

/// <summary>Чем найден чужой VPN или обходчик.</summary>
public enum ForeignKind
{
    /// <summary>Запущенная программа VPN, прокси-клиент или обходчик блокировок.</summary>
    Program,
    /// <summary>Сетевой адаптер туннеля, не наш.</summary>
    Adapter,
    /// <summary>Системный прокси указывает на чужую программу на этом компьютере.</summary>
    Proxy,
}

/// <summary>Одна найденная помеха.</summary>
public sealed class ForeignItem
{
    public ForeignKind Kind { get; init; }
    public string Name { get; init; } = "";
    /// <summary>Забирает весь трафик компьютера: спорит с нами за маршруты и DNS.</summary>
    public bool TakesAllTraffic { get; init; }
    /// <summary>Программу можно выключить отсюда (завершить её процессы).</summary>
    public bool CanDisable { get; init; }
    internal IReadOnlyList<int> Pids { get; init; } = [];

    public override string ToString() => Kind switch
    {
        ForeignKind.Adapter => $"адаптер «{Name}»" + (TakesAllTraffic ? ", забирает весь трафик" : ""),
        ForeignKind.Proxy => "системный прокси на " + Name,
        _ => Name + (TakesAllTraffic ? " (забирает весь трафик)" : " (прокси-клиент)"),
    };
}

/// <summary>Другие VPN и обходчики на этом компьютере: процессы известных программ и адаптеры туннелей.</summary>
public static class ForeignVpn
{
    /// <summary>Имя процесса без .exe → как его назвать и забирает ли он весь трафик.</summary>
    static readonly Dictionary<string, (string Name, bool TakesAll)> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["openvpn"] = ("OpenVPN", true),
        ["openvpn-gui"] = ("OpenVPN", true),
        ["openvpnserv"] = ("OpenVPN", true),
        ["wireguard"] = ("WireGuard", true),
        ["amneziavpn"] = ("AmneziaVPN", true),
        ["amneziawg"] = ("AmneziaWG", true),
        ["outline"] = ("Outline", true),
        ["protonvpn"] = ("Proton VPN", true),
        ["protonvpnservice"] = ("Proton VPN", true),
        ["nordvpn"] = ("NordVPN", true),
        ["nordvpn-service"] = ("NordVPN", true),
        ["expressvpn"] = ("ExpressVPN", true),
        ["windscribe"] = ("Windscribe", true),
        ["psiphon3"] = ("Psiphon", true),
        ["hotspotshield"] = ("Hotspot Shield", true),
        ["adguardvpn"] = ("AdGuard VPN", true),
        ["kasperskyvpn"] = ("Kaspersky VPN", true),
        ["lantern"] = ("Lantern", true),
        ["vpnclient"] = ("SoftEther VPN", true),
        ["goodbyedpi"] = ("GoodbyeDPI", true),
        ["winws"] = ("Zapret", true),
        ["ciadpi"] = ("ByeDPI", true),
        ["spoofdpi"] = ("SpoofDPI", true),
        ["greentunnel"] = ("GreenTunnel", true),
        ["v2rayn"] = ("v2rayN", false),
        ["v2ray"] = ("v2ray", false),
        ["xray"] = ("Xray", false),
        ["sing-box"] = ("sing-box", false),
        ["clash"] = ("Clash", false),
        ["clash-verge"] = ("Clash Verge", false),
        ["clash for windows"] = ("Clash for Windows", false),
        ["mihomo"] = ("mihomo", false),
        ["nekoray"] = ("NekoRay", false),
        ["nekobox"] = ("NekoBox", false),
        ["hiddify"] = ("Hiddify", false),
        ["throne"] = ("Throne", false),
        ["hamachi-2"] = ("Hamachi", false),
        ["radminvpn"] = ("Radmin VPN", false),
        ["rvcontrolsvc"] = ("Radmin VPN", false),
        ["zerotier-one"] = ("ZeroTier", false),
        ["tailscaled"] = ("Tailscale", false),
    };

    /// <summary>Метки адаптеров туннелей в имени или описании.</summary>
    static readonly string[] TunnelMarkers =
    [
        "tap-", "tap ", "wintun", "wireguard", "openvpn", "amnezia", "tun", "vpn",
        "zerotier", "hamachi", "radmin", "tailscale",
    ];

    /// <summary>Адаптеры самой Windows для IPv6 через IPv4 — не VPN.</summary>
    static readonly string[] SystemTunnels = ["teredo", "isatap", "6to4", "ip-https"];

    /// <summary>
    /// Что мешает сейчас. ownerPid — наше ядро (его процесс не чужой), mixedPort — наш локальный
    /// прокси (системный прокси на нём — наш).
    /// </summary>
    public static IReadOnlyList<ForeignItem> Scan(int ownerPid, int mixedPort)
    {
        var found = new List<ForeignItem>();
        var own = OwnPids(ownerPid);
        var programs = new Dictionary<string, (bool TakesAll, List<int> Pids)>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                string name;
                try { name = process.ProcessName; }
                catch (InvalidOperationException) { continue; }
                if (!Known.TryGetValue(name, out var known) || own.Contains(process.Id) || IsOurs(process)) continue;
                if (!programs.TryGetValue(known.Name, out var p)) programs[known.Name] = p = (known.TakesAll, []);
                p.Pids.Add(process.Id);
            }
        }
        foreach (var (name, p) in programs)
            found.Add(new ForeignItem { Kind = ForeignKind.Program, Name = name, TakesAllTraffic = p.TakesAll, CanDisable = true, Pids = p.Pids });

        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                // Наш туннель в режиме TUN называется MiveNix (SingBoxConfig).
                if (n.Name.Equals("MiveNix", StringComparison.OrdinalIgnoreCase)) continue;
                bool Marked(string[] markers) => markers.Any(m => n.Name.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0
                                                                  || n.Description.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
                if (n.NetworkInterfaceType != NetworkInterfaceType.Ppp && !Marked(TunnelMarkers) || Marked(SystemTunnels)) continue;
                var name = n.Description.Length > 0 && !n.Description.Equals(n.Name, StringComparison.Ordinal) ? $"{n.Name} ({n.Description})" : n.Name;
                var hasGateway = n.GetIPProperties().GatewayAddresses.Count > 0;
                found.Add(new ForeignItem { Kind = ForeignKind.Adapter, Name = name, TakesAllTraffic = hasGateway || !ForeignPurge.IsLanOverlay(name) });
            }
        }
        catch (NetworkInformationException)
        {
            // список адаптеров недоступен — остаются найденные программы
        }

        try
        {
            var proxy = SystemProxy.Read();
            var local = proxy.Server.StartsWith("127.", StringComparison.Ordinal) || proxy.Server.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase);
            if (proxy.Enabled && local && (mixedPort == 0 || !proxy.Server.EndsWith(":" + mixedPort, StringComparison.Ordinal)) && Listens(proxy.Server))
                found.Add(new ForeignItem { Kind = ForeignKind.Proxy, Name = proxy.Server, TakesAllTraffic = true });
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // настройка прокси не читается — о ней молчим
        }
        return found;
    }

    /// <summary>Список для человека, по строке на помеху.</summary>
    public static string Describe(IReadOnlyList<ForeignItem> items) => string.Join("\n", items.Select(i => "•  " + i));

    /// <summary>Завершает процессы программ, которые можно выключить. Возвращает то, что осталось работать.</summary>
    public static IReadOnlyList<ForeignItem> Disable(IReadOnlyList<ForeignItem> items)
    {
        var left = new List<ForeignItem>();
        foreach (var item in items)
        {
            if (!item.CanDisable) { left.Add(item); continue; }
            var alive = false;
            foreach (var pid in item.Pids)
            {
                try
                {
                    using var process = Process.GetProcessById(pid);
                    process.Kill();
                    alive |= !process.WaitForExit(5000);
                }
                catch (ArgumentException)
                {
                    // уже завершился
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    // нет прав (служба, другой пользователь) — остаётся в списке
                    alive = true;
                }
            }
            if (alive) left.Add(item);
        }
        return left;
    }

    /// <summary>
    /// Слушает ли кто-то адрес прокси «хост:порт». Настройка, оставшаяся от закрытой программы
    /// (в том числе от нашей, упавшей с включённым VPN), ни с кем не спорит: подключение её заменит.
    /// </summary>
    static bool Listens(string server)
    {
        var colon = server.LastIndexOf(':');
        if (colon < 0 || !int.TryParse(server.Substring(colon + 1), out var port)) return false;
        using var client = new System.Net.Sockets.TcpClient();
        try { return client.ConnectAsync(server.Substring(0, colon), port).Wait(1000) && client.Connected; }
        catch (Exception e) when (e is AggregateException or ArgumentException) { return false; }
    }

    static HashSet<int> OwnPids(int ownerPid)
    {
        using var self = Process.GetCurrentProcess();
        return [self.Id, ownerPid];
    }

    /// <summary>Процесс из папки программы — наше ядро (в том числе замер без сеанса).</summary>
    static bool IsOurs(Process process)
    {
        try
        {
            var file = process.MainModule?.FileName;
            return file is { Length: > 0 } && file.StartsWith(AppDomain.CurrentDomain.BaseDirectory, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }
}

/// <summary>Оверлеи локальной сети (игры по сети, удалённый доступ) — весь трафик они не забирают.</summary>
public static class ForeignPurge
{
    static readonly string[] Overlays = ["hamachi", "radmin", "zerotier", "tailscale", "netbird"];

    public static bool IsLanOverlay(string name)
        => Overlays.Any(o => name.IndexOf(o, StringComparison.OrdinalIgnoreCase) >= 0);
}

/// <summary>Выключает все мешающие программы, которые можно выключить.</summary>
public static class ForeignVpnKiller
{
    public static IReadOnlyList<ForeignItem> KillAll()
        => ForeignVpn.Disable([.. ForeignVpn.Scan(0, 0).Where(f => f.CanDisable)]);
}
