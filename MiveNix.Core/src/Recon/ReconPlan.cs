/*
 * Builds the flat list of probe targets for one check run. Fixed host tables and a few per-call
 * inputs become ReconTarget records, each with a ReconGroup, a ProbeKind, a port, an optional SNI
 * override, a path and a byte budget. Build reads the static tables, some of them declared below
 * it, and calls SniAddresses and TraceTargets to put the caller's own host into fixed lists.
 * Server profile entries are added last: duplicates are dropped, and TransportOf supplies part of
 * each label. Title gives each group its display heading.
 */
using System.Collections.Generic;
using System.Linq;
using MiveNix.Core.Model;
using MiveNix.Core.Planner;

namespace MiveNix.Core.Recon;

/// <summary>
/// Что мы проверяем: сайты, облака, DNS, порты и собственные серверы, разложенные по группам.
/// Прямые задания по TLS и QUIC, путь до CDN и облаков, HTTP без шифрования, те же узлы по IPv6
/// и весь тракт своего сервера.
/// </summary>
public static class ReconPlan
{
    // Объём проверки скачивания: 256 KiB.
    public const int DownloadBytes = 262144;

    // Объём для данных после рукопожатия: меньше, чем у скачивания, чтобы группа не стала проверкой скорости.
    public const int DataBytes = 64 * 1024;

    /// <summary>
    /// Passed as the trailing argument only to Ping-group targets. Every other target leaves it out
    /// and gets the record's default.
    /// </summary>
    public const int PingSamples = 10;

    /// <summary>
    /// The discard arm returns the same text as Ours, so any group value not listed here is shown
    /// under the own-servers heading.
    /// </summary>
    public static string Title(this ReconGroup group) => group switch
    {
        ReconGroup.Ours => "Наши серверы",
        ReconGroup.Ru => "Российские сайты",
        ReconGroup.Foreign => "Зарубежные сайты без блокировок",
        ReconGroup.Google => "Google и QUIC",
        ReconGroup.Ping => "Пинги",
        ReconGroup.Trace => "Маршрут по узлам",
        ReconGroup.Blocked => "Заблокированные сайты",
        ReconGroup.Hosting => "Хостинги и облака",
        ReconGroup.Data => "Данные после рукопожатия",
        ReconGroup.Routes => "Пути через белые облака",
        ReconGroup.Sni => "Имя сайта против адреса",
        ReconGroup.Http => "HTTP без шифрования",
        ReconGroup.Ports => "Порты нашего сервера",
        ReconGroup.Ipv6 => "IPv6",
        ReconGroup.Udp => "UDP и DNS",
        ReconGroup.Download => "Скачивание",
        ReconGroup.Candidates => "С сервера: кандидаты на вход",
        _ => "Наши серверы"
    };

    /// <summary>
    /// Each host becomes one TLS target on 443, with the host as its label and a null SNI override.
    /// </summary>
    public static readonly string[] Ru =
    [
        "ya.ru", "yandex.ru", "dzen.ru", "kinopoisk.ru", "vk.com", "ok.ru", "mail.ru", "max.ru",
        "gosuslugi.ru", "nalog.gov.ru", "mos.ru", "sberbank.ru", "tbank.ru", "vtb.ru", "alfabank.ru",
        "ozon.ru", "wildberries.ru", "avito.ru", "rutube.ru", "2gis.ru", "hh.ru", "rzd.ru",
        "mts.ru", "megafon.ru", "beeline.ru", "t2.ru", "rt.ru",
    ];

    public static readonly string[] Foreign = ["google.com", "wikipedia.org", "github.com", "apple.com", "microsoft.com", "amazon.com", "steampowered.com", "openai.com"];

    public static readonly string[] GoogleTls = ["www.google.com", "www.gstatic.com", "connectivitycheck.gstatic.com", "play.googleapis.com", "gemini.google.com", "www.youtube.com", "i.ytimg.com"];
    public static readonly string[] GoogleQuic = ["www.google.com", "www.gstatic.com", "gemini.google.com", "www.youtube.com", "i.ytimg.com"];

    public static readonly string[] Blocked = ["youtube.com", "instagram.com", "facebook.com", "x.com", "discord.com", "telegram.org", "linkedin.com", "rutracker.org"];

    /// <summary>
    /// Name is the displayed label and Host is the address dialled. Each pair becomes one TLS
    /// target in the Hosting group. Several of these providers return in DataFiles with a path for
    /// a download.
    /// </summary>
    public static readonly (string Name, string Host)[] Hosting =
    [
        ("Yandex Cloud", "storage.yandexcloud.net"),
        // CDN Яндекса — статика его сайтов.
        ("Яндекс CDN", "yastatic.net"),
        ("VK Cloud", "hb.bizmrg.com"),
        ("Selectel", "selectel.ru"),
        ("Timeweb", "timeweb.cloud"), ("Beget", "beget.com"),
        ("REG.RU", "reg.ru"), ("RUVDS", "ruvds.com"), ("Cloud.ru", "cloud.ru"), ("DDoS-Guard", "ddos-guard.net"), ("Qrator", "qrator.net"),
        ("Aeza", "aeza.net"), ("Cloudflare", "speed.cloudflare.com"), ("Hetzner", "nbg1-speed.hetzner.com"),
        ("Vultr", "fra-de-ping.vultr.com"), ("OVH", "proof.ovh.net"), ("Amazon", "s3.amazonaws.com"), ("Google Cloud", "storage.googleapis.com"),
        ("Firstbyte", "firstbyte.ru"), ("HOSTKEY", "hostkey.ru"), ("1cloud", "1cloud.ru"), ("Serverspace", "serverspace.ru"),
        ("Sprinthost", "sprinthost.ru"), ("Majordomo", "www.majordomo.ru"), ("McHost", "mchost.ru"),
    ];

    /// <summary>Адреса для проб «имя сайта против адреса». Наш сервер берётся из профиля, остальные тут.</summary>
    public static (string Label, string Host)[] SniAddresses(string ourHost) =>
    [
        ("Яндекс", "ya.ru"),
        ("наш сервер в РФ", ourHost),
        ("Google", "www.google.com"),
        ("Hetzner", "nbg1-speed.hetzner.com"),
    ];

    /// <summary>
    /// До кого снимается маршрут по узлам. «наш сервер в РФ» добавляется из профиля.
    /// </summary>
    public static (string Label, string Host)[] TraceTargets(string ourHost) =>
    [
        ("Google", "www.google.com"),
        ("наш сервер в РФ", ourHost),
        ("Hetzner", "nbg1-speed.hetzner.com"),
        ("Яндекс", "ya.ru"),
    ];

    /// <summary>
    /// Targets come out in a fixed group order: Ru, Foreign, Google, Ping, Trace, Blocked, Hosting,
    /// Data, Routes, Sni, Http, Ports, Ipv6, Udp, Download, then extra, then Ours. ourHost is put
    /// into the Ping, Trace, Data, Sni, Http, Ports, Udp and Download groups. providerDns must not
    /// be null, because its Length is read.
    /// </summary>
    public static List<ReconTarget> Build(string ourHost, IReadOnlyList<Entry> entries, IReadOnlyList<(string Label, string Host)> infraHosts,
        string providerDns = "", IReadOnlyList<ReconTarget>? extra = null)
    {
        // The list is in insertion order, and nothing here sorts or deduplicates it except
        // Distinct on infraHosts and the entries loop at the end.
        var targets = new List<ReconTarget>();

        foreach (var h in Ru) targets.Add(new ReconTarget(ReconGroup.Ru, h, h, 443, null, ProbeKind.Tls, "/", DownloadBytes));
        foreach (var h in Foreign) targets.Add(new ReconTarget(ReconGroup.Foreign, h, h, 443, null, ProbeKind.Tls, "/", DownloadBytes));

        foreach (var h in GoogleTls) targets.Add(new ReconTarget(ReconGroup.Google, h, h, 443, null, ProbeKind.Tls, "/", DownloadBytes));
        // Same host, port and path as the TLS line above. Only the label and ProbeKind.Quic
        // differ.
        foreach (var h in GoogleQuic) targets.Add(new ReconTarget(ReconGroup.Google, $"QUIC {h}", h, 443, null, ProbeKind.Quic, "/", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Google, "скачивание dl.google.com", "dl.google.com", 443, null, ProbeKind.Download, "/android/repository/platform-tools-latest-windows.zip", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Google, "MTU пути до Google", "www.google.com", 443, null, ProbeKind.Mtu, "/", DownloadBytes));

        // Google is pinged over TCP, QUIC and ICMP with the same PingSamples count, and Yandex and
        // our server give domestic figures beside it. The ICMP targets still carry port 443,
        // because every ReconTarget is built with a port.
        targets.Add(new ReconTarget(ReconGroup.Ping, "Google, TCP", "www.google.com", 443, null, ProbeKind.PingTcp, "/", DownloadBytes, PingSamples));
        targets.Add(new ReconTarget(ReconGroup.Ping, "Google, QUIC", "www.google.com", 443, null, ProbeKind.PingQuic, "/", DownloadBytes, PingSamples));
        targets.Add(new ReconTarget(ReconGroup.Ping, "Google, ICMP", "www.google.com", 443, null, ProbeKind.PingIcmp, "/", DownloadBytes, PingSamples));
        targets.Add(new ReconTarget(ReconGroup.Ping, "YouTube, QUIC", "www.youtube.com", 443, null, ProbeKind.PingQuic, "/", DownloadBytes, PingSamples));
        targets.Add(new ReconTarget(ReconGroup.Ping, "DNS Google 8.8.8.8, ICMP", "8.8.8.8", 443, null, ProbeKind.PingIcmp, "/", DownloadBytes, PingSamples));
        targets.Add(new ReconTarget(ReconGroup.Ping, "Яндекс, TCP (для сравнения)", "ya.ru", 443, null, ProbeKind.PingTcp, "/", DownloadBytes, PingSamples));
        targets.Add(new ReconTarget(ReconGroup.Ping, "Яндекс, ICMP (для сравнения)", "ya.ru", 443, null, ProbeKind.PingIcmp, "/", DownloadBytes, PingSamples));
        targets.Add(new ReconTarget(ReconGroup.Ping, "наш сервер в РФ, TCP", ourHost, 443, null, ProbeKind.PingTcp, "/", DownloadBytes, PingSamples));
        targets.Add(new ReconTarget(ReconGroup.Ping, "наш сервер в РФ, ICMP", ourHost, 443, null, ProbeKind.PingIcmp, "/", DownloadBytes, PingSamples));

        // One Trace target per TraceTargets pair, in that method's order, so ourHost is the second
        // trace.
        foreach (var (label, host) in TraceTargets(ourHost))
            targets.Add(new ReconTarget(ReconGroup.Trace, label, host, 443, null, ProbeKind.Trace, "/", DownloadBytes));

        foreach (var h in Blocked) targets.Add(new ReconTarget(ReconGroup.Blocked, h, h, 443, null, ProbeKind.Tls, "/", DownloadBytes));
        foreach (var (name, host) in Hosting) targets.Add(new ReconTarget(ReconGroup.Hosting, name, host, 443, null, ProbeKind.Tls, "/", DownloadBytes));

        // Data-group downloads get DataBytes (65536) as their byte budget. That is a quarter of
        // the 262144 the Download group uses.
        targets.Add(new ReconTarget(ReconGroup.Data, "наш сервер в РФ", ourHost, 443, null, ProbeKind.Download, "/dl/MiveNix-android.apk", DataBytes));
        foreach (var (name, host, path) in DataFiles)
            targets.Add(new ReconTarget(ReconGroup.Data, name, host, 443, null, ProbeKind.Download, path, DataBytes));
        // HttpFiles targets stay in the Data group rather than Http. They are Download probes on
        // port 80, told apart only by the " по HTTP" label suffix.
        foreach (var (name, host, path) in HttpFiles)
            targets.Add(new ReconTarget(ReconGroup.Data, $"{name} по HTTP", host, 80, null, ProbeKind.Download, path, DataBytes));

        // The fourth argument overrides the TLS name. The connection goes to ourHost but carries
        // vk.com as its SNI, so the result can be set against the plain "наш сервер в РФ" Data
        // line above.
        targets.Add(new ReconTarget(ReconGroup.Data, "наш сервер под именем vk.com", ourHost, 443, "vk.com", ProbeKind.Download, "/dl/MiveNix-android.apk", DataBytes));
        targets.Add(new ReconTarget(ReconGroup.Data, "Hetzner под именем vk.com", "nbg1-speed.hetzner.com", 443, "vk.com", ProbeKind.Download, "/100MB.bin", DataBytes));
        // Upload probe to Cloudflare's /__up path. Unlike the other Data targets, it is given
        // DownloadBytes rather than DataBytes.
        targets.Add(new ReconTarget(ReconGroup.Data, "отдача в Cloudflare", "speed.cloudflare.com", 443, null, ProbeKind.Upload, "/__up", DownloadBytes));

        // Each Routes host gets only a TLS handshake probe on 443. No path is fetched.
        foreach (var (label, host) in Routes)
            targets.Add(new ReconTarget(ReconGroup.Routes, label, host, 443, null, ProbeKind.Tls, "/", DownloadBytes));

        // SNI против адреса: каждый адрес и под своим именем, и под чужими.
        foreach (var (label, host) in SniAddresses(ourHost))
        {
            // A null SNI means the host's own name. The inner loop then adds one target per
            // SniNames entry, giving 4 × (1 + 4) = 20 Sni targets. For example, "Яндекс, имя
            // vk.com" dials ya.ru with vk.com as its SNI.
            targets.Add(new ReconTarget(ReconGroup.Sni, $"{label}, имя своё", host, 443, null, ProbeKind.Tls, "/", DownloadBytes));
            foreach (var name in SniNames) targets.Add(new ReconTarget(ReconGroup.Sni, $"{label}, имя {name}", host, 443, name, ProbeKind.Tls, "/", DownloadBytes));
        }

        // generate_204 is this host's connectivity-check path. The other four Http targets request
        // "/".
        targets.Add(new ReconTarget(ReconGroup.Http, "Google generate_204", "connectivitycheck.gstatic.com", 80, null, ProbeKind.Http, "/generate_204", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Http, "ya.ru", "ya.ru", 80, null, ProbeKind.Http, "/", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Http, "наш сервер в РФ", ourHost, 80, null, ProbeKind.Http, "/", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Http, "example.com", "example.com", 80, null, ProbeKind.Http, "/", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Http, "rutracker.org (заблокирован)", "rutracker.org", 80, null, ProbeKind.Http, "/", DownloadBytes));

        // One plain TCP connect per OurPorts entry, all against ourHost.
        foreach (var port in OurPorts) targets.Add(new ReconTarget(ReconGroup.Ports, $"порт {port}", ourHost, port, null, ProbeKind.Tcp, "/", DownloadBytes));

        // Ipv6 is set only on this group's four targets.
        targets.Add(new ReconTarget(ReconGroup.Ipv6, "Google по IPv6", "www.google.com", 443, null, ProbeKind.Tls, "/", DownloadBytes, Ipv6: true));
        targets.Add(new ReconTarget(ReconGroup.Ipv6, "Яндекс по IPv6", "ya.ru", 443, null, ProbeKind.Tls, "/", DownloadBytes, Ipv6: true));
        targets.Add(new ReconTarget(ReconGroup.Ipv6, "YouTube по IPv6", "www.youtube.com", 443, null, ProbeKind.Tls, "/", DownloadBytes, Ipv6: true));
        targets.Add(new ReconTarget(ReconGroup.Ipv6, "Cloudflare по IPv6", "speed.cloudflare.com", 443, null, ProbeKind.Tls, "/", DownloadBytes, Ipv6: true));

        // Skipped when providerDns is empty, and the Udp group then starts with Yandex DNS.
        if (providerDns.Length > 0)
            targets.Add(new ReconTarget(ReconGroup.Udp, $"DNS провайдера {providerDns}", providerDns, 53, null, ProbeKind.UdpDns, "/", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Udp, "DNS Яндекса 77.88.8.8", "77.88.8.8", 53, null, ProbeKind.UdpDns, "/", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Udp, "DNS Google 8.8.8.8", "8.8.8.8", 53, null, ProbeKind.UdpDns, "/", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Udp, "DNS Cloudflare 1.1.1.1", "1.1.1.1", 53, null, ProbeKind.UdpDns, "/", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Udp, "QUIC Яндекс", "ya.ru", 443, null, ProbeKind.Quic, "/", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Udp, "QUIC наш сервер в РФ", ourHost, 443, null, ProbeKind.Quic, "/", DownloadBytes));
        // DNS over TLS on 853. The host is a bare IP address, so the handshake name comes from the
        // override field.
        targets.Add(new ReconTarget(ReconGroup.Udp, "DNS по TLS Яндекса (853)", "77.88.8.8", 853, "common.dot.dns.yandex.net", ProbeKind.Tls, "/", DownloadBytes));

        targets.Add(new ReconTarget(ReconGroup.Download, "наш сервер в РФ", ourHost, 443, null, ProbeKind.Download, "/dl/MiveNix-android.apk", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Download, "Selectel", "speedtest.selectel.ru", 443, null, ProbeKind.Download, "/100MB", DownloadBytes));
        // The byte count goes into the query string, so this request asks for 262144 bytes, which
        // matches the budget passed with it.
        targets.Add(new ReconTarget(ReconGroup.Download, "Cloudflare", "speed.cloudflare.com", 443, null, ProbeKind.Download, $"/__down?bytes={DownloadBytes}", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Download, "Hetzner", "nbg1-speed.hetzner.com", 443, null, ProbeKind.Download, "/100MB.bin", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Download, "Vultr", "fra-de-ping.vultr.com", 443, null, ProbeKind.Download, "/vultr.com.100MB.bin", DownloadBytes));
        targets.Add(new ReconTarget(ReconGroup.Download, "OVH", "proof.ovh.net", 443, null, ProbeKind.Download, "/files/10Mb.dat", DownloadBytes));
        // Caller-supplied targets are added unchanged, after all built-in groups and before Ours.
        // They are not deduplicated.
        if (extra != null) targets.AddRange(extra);

        // Свои серверы в конце.
        foreach (var (label, host) in infraHosts.Distinct()) targets.Add(new ReconTarget(ReconGroup.Ours, label, host, 443, null, ProbeKind.Tls, "/", DownloadBytes));

        // This set dedups profile entries only; the infraHosts targets above never enter it.
        // Distinct there compares whole (Label, Host) tuples, so one host under two labels still
        // gives two targets.
        var seen = new HashSet<string>();
        foreach (var entry in entries)
        {
            // A missing or empty TLS server name falls back to the server address, so every entry
            // gets a non-empty SNI value.
            var sni = entry.Tls?.ServerName is { Length: > 0 } s ? s : entry.Server;
            // DisplayName and transport are not in the key. For example, two TCP entries on
            // s.example:443 without TLS both give "s.example|443|s.example|False". Only the first
            // is kept, and its name labels the target.
            var key = $"{entry.Server}|{entry.Port}|{sni}|{ServerPing.IsUdp(entry)}";
            if (!seen.Add(key)) continue;
            var label = $"{entry.DisplayName} ({TransportOf(entry)}, порт {entry.Port})";
            // UDP entries are probed with QUIC and all others with TLS, each on the entry's own
            // port and effective SNI.
            targets.Add(ServerPing.IsUdp(entry)
                ? new ReconTarget(ReconGroup.Ours, label, entry.Server, entry.Port, sni, ProbeKind.Quic, "/", DownloadBytes)
                : new ReconTarget(ReconGroup.Ours, label, entry.Server, entry.Port, sni, ProbeKind.Tls, "/", DownloadBytes));
        }

        return targets;
    }

    /// <summary>
    /// Combines the protocol name in upper case, the network layer and the security layer, in that
    /// order.
    /// </summary>
    public static string TransportOf(Entry entry)
    {
        // Reality is checked first because it sits inside the Tls settings. Any other non-null Tls
        // counts as plain TLS.
        var layer = entry.Tls is { Reality: not null } ? "Reality" : entry.Tls != null ? "TLS" : "без TLS";
        // Only Entry.Vless entries have a transport switch; every other entry type is reported as
        // TCP. The h3 arm must come before the plain XHttp arm, or XHTTP over QUIC would show as
        // XHTTP.
        var net = entry is Entry.Vless v ? v.Transport switch
        {
            Transport.WebSocket => "WS",
            Transport.XHttp when entry.Tls is { } t && t.Alpn.Any(a => string.Equals(a, "h3", System.StringComparison.OrdinalIgnoreCase)) => "XHTTP+QUIC",
            Transport.XHttp => "XHTTP", Transport.Grpc => "gRPC", Transport.HttpUpgrade => "HTTPUpgrade", _ => "TCP",
        } : "TCP";
        // For example, an Entry.Vless over WebSocket with TLS and no Reality, whose Protocol
        // prints as Vless, yields "VLESS WS+TLS".
        return $"{entry.Protocol.ToString().ToUpperInvariant()} {net}+{layer}";
    }

    public static readonly (string Label, string Host)[] Routes =
    [
        ("Yandex Cloud Functions", "functions.yandexcloud.net"),
        ("Yandex API Gateway", "apigw.yandexcloud.net"),
        ("Yandex Serverless Containers", "serverless-containers.api.cloud.yandex.net"),
        ("Yandex Object Storage, сайты", "website.yandexcloud.net"),
        ("консоль Yandex Cloud", "console.yandex.cloud"),
        ("хранилище VK Cloud", "hb.ru-msk.vkcloud-storage.ru"),
        ("хранилище Selectel", "s3.storage.selcloud.ru"),
        ("хранилище Cloud.ru", "s3.cloud.ru"),
        ("CDN ВКонтакте", "sun9-1.userapi.com"),
        ("CDN Одноклассников", "st.mycdn.me"),
        ("CDN Яндекса (картинки)", "avatars.mds.yandex.net"),
        ("CDN Ozon", "cdn1.ozone.ru"),
    ];

    /// <summary>
    /// Each port yields one Tcp probe against ourHost, labelled "порт N".
    /// </summary>
    public static readonly int[] OurPorts = [22, 80, 443, 853, 2053, 2083, 2096, 8080, 8443, 9443];

    /// <summary>
    /// Name, host and path of a file for a Data-group download capped at DataBytes. The Cloudflare
    /// path asks for exactly 65536 bytes through its query string.
    /// </summary>
    public static readonly (string Name, string Host, string Path)[] DataFiles =
    [
        ("Яндекс CDN (эталон)", "yastatic.net", "/jquery/3.3.1/jquery.min.js"),
        ("Yandex Cloud", "storage.yandexcloud.net", "/yandexcloud-yc/release/1.38.0/linux/amd64/yc"),
        ("VK Cloud", "cloud.vk.ru", "/docs/"),
        ("Selectel", "selectel.ru", "/"), ("Timeweb", "timeweb.cloud", "/"), ("Beget", "beget.com", "/ru"),
        ("RUVDS", "ruvds.com", "/ru-rub"), ("Cloud.ru", "cloud.ru", "/"), ("DDoS-Guard", "ddos-guard.net", "/"), ("Aeza", "aeza.net", "/en"),
        ("Cloudflare", "speed.cloudflare.com", $"/__down?bytes={DataBytes}"), ("Hetzner", "nbg1-speed.hetzner.com", "/100MB.bin"),
        ("Vultr", "fra-de-ping.vultr.com", "/vultr.com.100MB.bin"), ("OVH", "proof.ovh.net", "/files/10Mb.dat"),
        ("Amazon", "s3.amazonaws.com", "/aws-cli/awscli-bundle.zip"), ("Google Cloud", "storage.googleapis.com", "/flutter_infra_release/releases/releases_linux.json"),
        ("Firstbyte", "firstbyte.ru", "/"), ("HOSTKEY", "hostkey.ru", "/"), ("1cloud", "1cloud.ru", "/"),
        ("Sprinthost", "sprinthost.ru", "/"),
        ("Majordomo", "www.majordomo.ru", "/"), ("McHost", "mchost.ru", "/"),
    ];

    // Те же облака по HTTP.
    public static readonly (string Name, string Host, string Path)[] HttpFiles =
    [
        ("Selectel", "speedtest.selectel.ru", "/100MB"),
        ("Hetzner", "nbg1-speed.hetzner.com", "/100MB.bin"),
        ("Vultr", "fra-de-ping.vultr.com", "/vultr.com.100MB.bin"),
    ];

    /// <summary>Чужие SNI против адресов из <see cref="SniAddresses"/>.</summary>
    public static readonly string[] SniNames = ["vk.com", "gosuslugi.ru", "example.com", "youtube.com"];
}
