/*
 * Turns a list of probe results into a network verdict and readable report lines. Conclude is the
 * entry point: it counts successes per ReconGroup, picks a NetMode from the domestic and foreign
 * success ratios plus a throttling check, then calls FilterOf, DataLine, PortsLine, Handshakes,
 * SpoofCaught and Loopholes for the remaining lines. The helpers only read the shared results list
 * and keep no state. They pick probes by group, by kind and often by exact label text, so a label
 * in the results must match the literal string used here for its check to fire. Report then prints
 * the verdict followed by each group's probes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MiveNix.Core.Recon;

/// <summary>Выводы — чистые функции. На них держится обещание про сетевой режим.</summary>
public static class ReconRules
{
    /// <summary>
    /// Pulls a speed figure such as "12,5 Мбит/с" out of a download probe's Detail: digits, dots or
    /// commas followed by the unit.
    /// </summary>
    static readonly Regex SpeedRe = new(@"[\d.,]+ Мбит/с");

    // При блокировках по объёму сеть может отдать несколько килобайт и замереть. Поэтому
    // «прошло» — это не сколько-то байт, а ощутимый кусок объёма: меньше 20 КБ считается
    // упором, а не проходом.
    const int SensibleBytes = 20 * 1024;

    /// <summary>
    /// Values other than the three named ones, Normal included, fall to the default text.
    /// </summary>
    public static string Text(this NetMode mode) => mode switch
    {
        NetMode.NoNet => "нет интернета",
        NetMode.Whitelist => "белые списки",
        NetMode.Heavy => "сильные ограничения",
        _ => "обычный интернет",
    };

    /// <summary>
    /// Any value not listed, Unclear included, falls to the default text.
    /// </summary>
    public static string Text(this FilterKind kind) => kind switch
    {
        FilterKind.None => "фильтра нет",
        FilterKind.BySni => "по имени сайта (SNI)",
        FilterKind.ByIp => "по адресу сервера",
        FilterKind.BySniAndIp => "и по имени, и по адресу",
        _ => "не удалось понять",
    };

    /// <summary>
    /// Builds the verdict in three steps: per-group counts, then mode and filter, then the ordered
    /// report lines and headline. The order of the lines added here is the order they are shown.
    /// </summary>
    public static ReconVerdict Conclude(IReadOnlyList<ProbeResult> results)
    {
        (int ok, int total) Count(ReconGroup group)
        {
            // Local counter shared by the five groups below; a group with no probes yields (0, 0).
            var list = results.Where(r => r.Target.Group == group).ToList();
            return (list.Count(r => r.Ok), list.Count);
        }

        var (ruOk, ruTotal) = Count(ReconGroup.Ru);
        var (foreignOk, foreignTotal) = Count(ReconGroup.Foreign);
        var (blockedOk, blockedTotal) = Count(ReconGroup.Blocked);
        var (oursOk, oursTotal) = Count(ReconGroup.Ours);
        var (downOk, downTotal) = Count(ReconGroup.Download);
        // Throttling needs a slow foreign handshake and at least three download probes with fewer
        // than half succeeding. Example: 1 of 3 gives 2 < 3, throttled; 2 of 4 gives 4 < 4, not
        // throttled.
        bool throttled = Squeezed(results) && downTotal >= 3 && downOk * 2 < downTotal;
        // Checked top to bottom. Example: Ru 4 of 5 and Foreign 1 of 6 give 8 >= 5 and 4 <= 6, so
        // Whitelist. Ru 4 of 5 and Foreign 3 of 6 fail the quarter test but 6 <= 6 gives Heavy.
        // Empty results count as zero successes everywhere and give NoNet.
        var mode = ruOk == 0 && foreignOk == 0 ? NetMode.NoNet
            : ruOk * 2 >= ruTotal && (foreignOk * 4 <= foreignTotal || throttled) ? NetMode.Whitelist
            : foreignOk * 2 <= foreignTotal ? NetMode.Heavy
            : NetMode.Normal;
        // The filter is computed for every mode but only shown below for Whitelist and Heavy.
        var filter = FilterOf(results, mode);

        var lines = new List<string>
        {
            $"Российские сайты: {ruOk} из {ruTotal}" + Failed(results, ReconGroup.Ru, ", не открылись: "),
            $"Зарубежные без блокировок: {foreignOk} из {foreignTotal}" + Failed(results, ReconGroup.Foreign, ", не открылись: "),
        };
        // Null when either group lacks a successful timed TLS probe; the line is then omitted.
        var handshakes = Handshakes(results);
        if (handshakes != null) lines.Add(handshakes);

        // The Google group is split by probe kind; only the first Download and the first Mtu probe
        // are reported.
        var google = results.Where(r => r.Target.Group == ReconGroup.Google).ToList();
        var googleTls = google.Where(r => r.Target.Kind == ProbeKind.Tls).ToList();
        var googleQuic = google.Where(r => r.Target.Kind == ProbeKind.Quic).ToList();
        var download = google.FirstOrDefault(r => r.Target.Kind == ProbeKind.Download);
        var mtu = google.FirstOrDefault(r => r.Target.Kind == ProbeKind.Mtu);
        var googleLine = $"Google: сайты {googleTls.Count(r => r.Ok)} из {googleTls.Count}, QUIC {googleQuic.Count(r => r.Ok)} из {googleQuic.Count}";
        if (download != null)
        {
            // A successful download shows whole kilobytes by integer division, e.g. 51200 bytes
            // gives 50 КБ, plus the speed only if the regex found one. A failed download shows its
            // stage text instead.
            var speed = SpeedRe.Match(download.Detail);
            googleLine += ", скачивание: " + (download.Ok
                ? $"{download.Bytes / 1024} КБ" + (speed.Success ? ", " + speed.Value : "")
                : StageText.Text(download.Stage));
        }
        if (mtu != null) googleLine += ", " + (mtu.Ok ? mtu.Detail : "MTU не измерен");
        lines.Add(googleLine);

        // Uses the ping statistics text and falls back to the stage text when PingStats.Of yields
        // null.
        foreach (var ping in results.Where(r => r.Target.Group == ReconGroup.Ping))
            lines.Add("Пинг " + ping.Target.Label + ": " + (PingStats.Of(ping.SampleList)?.Text ?? StageText.Text(ping.Stage)));
        foreach (var trace in results.Where(r => r.Target.Group == ReconGroup.Trace))
            lines.Add("Маршрут до " + trace.Target.Label + ": " + (trace.Detail.Length > 0 ? trace.Detail : StageText.Text(trace.Stage)));
        // Bad appends a count of failures per stage text, or nothing when every blocked site
        // opened.
        lines.Add($"Заблокированные: открылось {blockedOk} из {blockedTotal}" + Bad(results));

        // Hosting networks are split into passing and not passing, and each line appears only when
        // its list is not empty.
        var hosting = results.Where(r => r.Target.Group == ReconGroup.Hosting).ToList();
        var passing = hosting.Where(r => r.Ok).Select(r => r.Target.Label).ToList();
        var notPassing = hosting.Where(r => !r.Ok).Select(r => r.Target.Label).ToList();
        if (passing.Count > 0) lines.Add("Пропускают сети: " + string.Join(", ", passing));
        if (notPassing.Count > 0) lines.Add("Не пропускают: " + string.Join(", ", notPassing));

        var data = DataLine(results);
        if (data != null) lines.Add(data);
        // The filter kind is worth showing only when something is being filtered; NoNet and Normal
        // skip it.
        if (mode is NetMode.Whitelist or NetMode.Heavy) lines.Add("Фильтр: " + filter.Text());
        var caught = SpoofCaught(results);
        if (caught.Count > 0)
            lines.Add("Подмена имени на белое распознаётся: режется " + string.Join(", ", caught));

        var http = results.Where(r => r.Target.Group == ReconGroup.Http).ToList();
        if (http.Count > 0)
            lines.Add($"HTTP без шифрования: {http.Count(r => r.Ok)} из {http.Count}" + Failed(results, ReconGroup.Http, ", нет ответа: "));
        var ipv6 = results.Where(r => r.Target.Group == ReconGroup.Ipv6).ToList();
        // Says IPv6 is absent only when every IPv6 probe ended at NoIpv6; a mix of stages shows
        // the success count.
        if (ipv6.Count > 0)
            lines.Add(ipv6.All(r => r.Stage == Stage.NoIpv6) ? "IPv6: в сети нет" : $"IPv6: {ipv6.Count(r => r.Ok)} из {ipv6.Count}");
        // Data-group downloads are excluded because DataLine already reports them with their
        // kilobytes.
        var stalled = results.Where(r => r.Target.Kind == ProbeKind.Download && r.Target.Group != ReconGroup.Data
                                         && r.Stage == Stage.Stalled).ToList();
        if (stalled.Count > 0)
            lines.Add("Замирает скачивание: " + string.Join(", ", stalled.Select(r => $"{r.Target.Label} после {r.Bytes / 1024} КБ")));

        // Unlike the optional groups, the UDP line is always added, showing "0 из 0" when there
        // were no UDP probes.
        var udp = results.Where(r => r.Target.Group == ReconGroup.Udp).ToList();
        var silent = udp.Where(r => !r.Ok).Select(r => r.Target.Label).ToList();
        lines.Add($"UDP и DNS: {udp.Count(r => r.Ok)} из {udp.Count}" + (silent.Count > 0 ? ", молчат: " + string.Join(", ", silent) : ""));
        // A DNS probe is reported as stubbed when its Detail contains the "(заглушка)" marker.
        var stubbed = udp.Where(r => r.Target.Kind == ProbeKind.UdpDns && r.Detail.Contains("(заглушка)"))
            .Select(r => r.Target.Label).ToList();
        if (stubbed.Count > 0)
            lines.Add("DNS подменяет заблокированное на заглушку: " + string.Join(", ", stubbed));

        lines.Add($"Наши серверы: {oursOk} из {oursTotal}" + Failed(results, ReconGroup.Ours, ", не отвечают: "));
        var routes = GroupLine(results, ReconGroup.Routes);
        if (routes != null) lines.Add("Пути через белые облака: " + routes);
        var ports = PortsLine(results);
        if (ports != null) lines.Add(ports);
        var candidates = GroupLine(results, ReconGroup.Candidates);
        if (candidates != null) lines.Add("Кандидаты с сервера: " + candidates);
        // Each loophole becomes its own line prefixed as a conclusion, in the order Loopholes
        // produced them.
        foreach (var loophole in Loopholes(results, mode))
            lines.Add("Вывод: " + loophole);

        // In Whitelist mode, throttling together with more than a quarter of foreign sites opening
        // means the mode came from throttling, not failures. Example: Foreign 3 of 6 gives 12 > 6,
        // so the throttling headline is used.
        var headline = mode switch
        {
            NetMode.NoNet => "Интернета нет или он режется целиком",
            NetMode.Whitelist => throttled && foreignOk * 4 > foreignTotal
                ? "Похоже на белые списки: разрешённое летает, остальное душат до нуля"
                : "Похоже на белые списки: открываются только разрешённые сайты",
            NetMode.Heavy => "Сильные ограничения: половина зарубежных сайтов не открывается",
            _ => "Обычный интернет, белых списков нет",
        };
        return new ReconVerdict(mode, filter, headline, lines, oursOk, oursTotal);
    }

    /// <summary>
    /// Returns null for a group with no probes, so the caller can skip its line. When nothing
    /// succeeded, the open part reads "ничего".
    /// </summary>
    static string? GroupLine(IReadOnlyList<ProbeResult> results, ReconGroup group)
    {
        var list = results.Where(r => r.Target.Group == group).ToList();
        if (list.Count == 0) return null;
        var open = string.Join(", ", list.Where(r => r.Ok).Select(r => r.Target.Label));
        var closed = list.Where(r => !r.Ok).Select(r => r.Target.Label).ToList();
        return "открыты — " + (open.Length > 0 ? open : "ничего")
            + (closed.Count > 0 ? "; закрыты — " + string.Join(", ", closed) : "");
    }

    /// <summary>
    /// Stalled or Cut means a connection was established before the stop, and TcpRefused means the
    /// host answered with a reset, so in all three the server's address is reachable. The port
    /// lists and the address-versus-protocol conclusion rely on this.
    /// </summary>
    static bool Passed(ProbeResult r) => r.Ok || r.Stage is Stage.Stalled or Stage.Cut or Stage.TcpRefused;

    /// <summary>
    /// Splits port probes into three disjoint lists by port number: Ok, failed but Passed (a reset,
    /// stall or cut), and the rest. Ok implies Passed, so an open port never also lands in the
    /// silent list. Returns null when no port probes ran.
    /// </summary>
    public static string? PortsLine(IReadOnlyList<ProbeResult> results)
    {
        var ports = results.Where(r => r.Target.Group == ReconGroup.Ports).ToList();
        if (ports.Count == 0) return null;
        string Listing(Func<ProbeResult, bool> f) =>
            string.Join(", ", ports.Where(f).Select(r => r.Target.Port));
        string open = Listing(r => r.Ok),
               refused = Listing(r => !r.Ok && Passed(r)),  // RST: сервер на месте, порт закрыт
               silent = Listing(r => !Passed(r));
        return "Порты нашего сервера: открыты — " + (open.Length > 0 ? open : "ни одного")
            + (refused.Length > 0 ? "; отказ (сервер виден) — " + refused : "")
            + (silent.Length > 0 ? "; тишина — " + silent : "");
    }

    /// <summary>
    /// Ok alone is not enough. A transfer that the far end closes, or the time ceiling ends, after
    /// a few kilobytes still reports Ok, so it must also move at least SensibleBytes. Example:
    /// 19 KB counts as a stop, 20 KB counts as moving.
    /// </summary>
    static bool Answered(ProbeResult? r) => r != null && r.Ok && r.Bytes >= SensibleBytes;

    /// <summary>
    /// Collects conclusions about possible ways through. Each check reads the results
    /// independently, so several can fire together. Get returns the first Data-group probe with an
    /// exact label, or null.
    /// </summary>
    public static List<string> Loopholes(IReadOnlyList<ProbeResult> results, NetMode mode)
    {
        var loopholes = new List<string>();
        ProbeResult? Get(string label) =>
            results.FirstOrDefault(r => r.Target.Group == ReconGroup.Data && r.Target.Label == label);
        bool blocked = mode is NetMode.Whitelist or NetMode.Heavy;

        // Сети, куда данные идут, кроме эталонных и проверок по HTTP и под чужим именем.
        var references = new[] { "наш сервер в РФ", "Яндекс CDN (эталон)" };
        // Keeps Data downloads that moved at least SensibleBytes. It then drops the two reference
        // labels and the plain-HTTP and foreign-name variants, so only real candidate networks
        // remain.
        var throughNet = results
            .Where(r => r.Target.Group == ReconGroup.Data && r.Target.Kind == ProbeKind.Download && Answered(r))
            .Select(r => r.Target.Label)
            .ToList()
            .Where(l => !references.Contains(l) && !l.EndsWith(" по HTTP", StringComparison.Ordinal)
                        && l.IndexOf("под именем", StringComparison.Ordinal) < 0)
            .ToList();
        // Only meaningful under filtering. With no Data probes at all, neither message is added.
        if (blocked)
        {
            if (throughNet.Count > 0)
                loopholes.Add("вход ставить в сети, куда идут данные: " + string.Join(", ", throughNet)
                    + ". Пропускают отдельные адреса, а не провайдера целиком: адрес своей"
                    + " машины проверить разведкой (цель с сервера)");
            else if (results.Any(r => r.Target.Group == ReconGroup.Data))
                loopholes.Add("данные не идут ни в одну проверенную сеть, кроме эталона: нужна машина"
                    + " в сети, которой нет в списке");
        }

        // Порты молчат все — режут адрес; порты отвечают, а данные стоят — режут протокол.
        var ports = results.Where(r => r.Target.Group == ReconGroup.Ports).ToList();
        var ruHost = Get("наш сервер в РФ");
        // No port passing at all means the address itself is cut. The else branch needs some port
        // to pass while TLS data to the domestic server stays below SensibleBytes, which points at
        // the protocol instead.
        if (ports.Count > 0 && !ports.Any(Passed))
            loopholes.Add("наш сервер в РФ отрезан по адресу: ни один порт не отвечает, смена порта или протокола не поможет");
        else if (ruHost != null && !Answered(ruHost) && ports.Any(Passed))
            loopholes.Add("до нашего сервера пакеты доходят (порты "
                  + string.Join(", ", ports.Where(Passed).Select(r => r.Target.Port))
                  + "), а данные по TLS стоят: режут по протоколу, пробовать другие порты и маскировку");

        // Compares the same server reached under a whitelisted name and under its own name; only
        // the first moving data counts as a working disguise.
        var asVk = Get("наш сервер под именем vk.com");
        if (asVk != null && Answered(asVk) && ruHost != null && !Answered(ruHost))
            loopholes.Add("под белым именем (vk.com) данные к нашему серверу идут, под своим — нет:"
                  + " маскировка под белый сайт работает");

        var caught = SpoofCaught(results);
        if (caught.Count > 0)
            loopholes.Add("подмену имени на белое ловят (" + string.Join(", ", caught)
                  + "): Reality с чужим белым именем на таком адресе не пройдёт");

        // For each plain-HTTP Data probe that moved data, the suffix is stripped to find its TLS
        // twin, e.g. "X по HTTP" gives "X". A TLS twin that exists but stalls means TLS itself is
        // being cut.
        foreach (var plain in results.Where(r => r.Target.Group == ReconGroup.Data
                     && r.Target.Label.EndsWith(" по HTTP", StringComparison.Ordinal) && Answered(r)))
        {
            var label = plain.Target.Label.Substring(0, plain.Target.Label.Length - " по HTTP".Length);
            var tls = Get(label);
            if (tls != null && !Answered(tls))
                loopholes.Add("в " + label + " голый HTTP проходит, а HTTPS стоит: режут TLS, транспорт без TLS пройдёт");
        }

        // The QUIC probe only needs Ok, while the TCP comparison needs Answered.
        var quic443 = results.FirstOrDefault(r => r.Target.Group == ReconGroup.Udp && r.Target.Label == "QUIC наш сервер в РФ");
        if (quic443?.Ok == true && ruHost != null && !Answered(ruHost))
            loopholes.Add("QUIC (UDP 443) до нашего сервера проходит, а TCP с данными нет:"
                  + " вход на QUIC или Hysteria");

        // Only routes that succeeded and whose label starts with "Yandex" are listed, and only in
        // a filtered mode.
        var yandexCloud = results.Where(r => r.Target.Group == ReconGroup.Routes && r.Ok
            && r.Target.Label.StartsWith("Yandex", StringComparison.Ordinal)).Select(r => r.Target.Label).ToList();
        if (blocked && yandexCloud.Count > 0)
            loopholes.Add("открыты службы Yandex Cloud (" + string.Join(", ", yandexCloud) + "): прокси через"
                  + " функции или шлюз API Яндекса возможен без своей машины");

        // DNS probes are Udp-group probes of kind UdpDns or on port 853. The line is added only
        // for a mix of answering and silent resolvers.
        var dns = results.Where(r => r.Target.Group == ReconGroup.Udp
                                     && (r.Target.Kind == ProbeKind.UdpDns || r.Target.Port == 853)).ToList();
        if (dns.Any(d => !d.Ok) && dns.Any(d => d.Ok))
            loopholes.Add("DNS отвечают: " + string.Join(", ", dns.Where(d => d.Ok).Select(d => d.Target.Label))
                  + "; молчат: " + string.Join(", ", dns.Where(d => !d.Ok).Select(d => d.Target.Label)));

        // Upload needs only Ok, while download must move SensibleBytes. The pair shows that
        // outbound traffic flows while inbound is choked.
        var clientUp = Get("отдача в Cloudflare");
        var clientDown = Get("Cloudflare");
        if (clientUp?.Ok == true && clientDown != null && !Answered(clientDown))
            loopholes.Add("отдача наружу идёт, а приём душат");

        if (Squeezed(results))
            loopholes.Add("зарубежное не рубят, а душат: рукопожатие секунды, данные по капле");

        // Non-download candidates count on Ok alone; download candidates must also move
        // SensibleBytes.
        var choosable = results.Where(r => r.Target.Group == ReconGroup.Candidates && r.Ok
                                           && (r.Target.Kind != ProbeKind.Download || Answered(r)))
            .Select(r => r.Target.Label).ToList();
        if (choosable.Count > 0)
            loopholes.Add("кандидаты с сервера, которые здесь работают: " + string.Join(", ", choosable));
        return loopholes;
    }

    /// <summary>Куда данные после рукопожатия идут ощутимым объёмом, а где стоят.</summary>
    public static string? DataLine(IReadOnlyList<ProbeResult> results)
    {
        // Returns null when no Data probes ran. Otherwise it lists moving labels, or "никуда" when
        // none moved.
        var data = results.Where(r => r.Target.Group == ReconGroup.Data).ToList();
        if (data.Count == 0) return null;
        string Listing(Func<ProbeResult, bool> f) => string.Join(", ", data.Where(f).Select(r => r.Target.Label));
        string moves = Listing(Answered);
        // A stalled probe, or an Ok one that stopped short, shows its kilobytes, e.g. Ok with
        // 12288 bytes shows "(12 КБ)". Other failures show only the label.
        var stands = data.Where(r => !Answered(r))
            .Select(r => r.Target.Label + (r.Stage == Stage.Stalled || r.Ok ? $" ({r.Bytes / 1024} КБ)" : ""))
            .ToList();
        return "Данные после рукопожатия: идут — " + (moves.Length > 0 ? moves : "никуда")
            + (stands.Count > 0 ? "; стоят — " + string.Join(", ", stands) : "");
    }

    /// <summary>
    /// Gives an empty string when nothing in the group failed, so callers can append it
    /// unconditionally.
    /// </summary>
    static string Failed(IReadOnlyList<ProbeResult> results, ReconGroup group, string prefix)
    {
        var bad = results.Where(r => r.Target.Group == group && !r.Ok).Select(r => r.Target.Label).ToList();
        return bad.Count == 0 ? "" : prefix + string.Join(", ", bad);
    }

    /// <summary>Дошло ли до адреса под данным именем; null, если такой проверки не было.</summary>
    static bool? Pair(List<ProbeResult> results, string host, string sni)
        => results.FirstOrDefault(r => r.Target.Label == host + ", имя " + sni) is { } p ? p.Reached : null;

    /// <summary>
    /// Both medians must exist; otherwise there is nothing to compare and the line is skipped.
    /// </summary>
    public static string? Handshakes(IReadOnlyList<ProbeResult> results)
    {
        if (Handshake(results, ReconGroup.Ru) is not { } ru || Handshake(results, ReconGroup.Foreign) is not { } foreign)
            return null;
        return $"Рукопожатие TLS: российские ~{ru} мс, зарубежные ~{foreign} мс"
            + (Squeezed(results) ? " — зарубежное притормаживают" : "");
    }

    /// <summary>Рукопожатие TLS по группе, медиана удачных замеров.</summary>
    static int? Handshake(IReadOnlyList<ProbeResult> results, ReconGroup group)
    {
        // Only successful TLS probes with a positive time count. For an even count the upper
        // middle is taken, e.g. [80, 90, 120, 300] gives index 2, so 120.
        var ok = results.Where(r => r.Target.Group == group && r.Target.Kind == ProbeKind.Tls && r.Ok && r.Millis > 0)
            .Select(r => r.Millis).OrderBy(m => m).ToList();
        return ok.Count == 0 ? null : ok[ok.Count / 2];
    }

    /// <summary>Зарубежное: «рубят» или «душат»? Душат, когда рукопожатие с зарубежным
    /// не короче секунды и в пять раз дольше российского.</summary>
    static bool Squeezed(IReadOnlyList<ProbeResult> results)
    {
        var ru = Handshake(results, ReconGroup.Ru);
        var foreign = Handshake(results, ReconGroup.Foreign);
        // The domestic median must be positive and the foreign one at least 1000 ms and five times
        // larger. Example: 150 and 1200 give 1200 >= 750, squeezed; 300 and 1200 give 1500 > 1200,
        // not squeezed.
        return ru is > 0 and var fast && foreign is >= 1000 and var slow && slow >= fast * 5;
    }

    /// <summary>
    /// A host is examined only if it was reached under its own name or under example.com, which
    /// shows the address itself is open. Then each bait name whose probe explicitly failed is
    /// recorded; a missing probe (null) is not counted.
    /// </summary>
    public static List<string> SpoofCaught(IReadOnlyList<ProbeResult> results)
    {
        var all = results.Where(r => r.Target.Group == ReconGroup.Sni).ToList();
        var caught = new List<string>();
        foreach (var host in new[] { "наш сервер в РФ", "Google", "Hetzner" })
        {
            if (Pair(all, host, "своё") != true && Pair(all, host, "example.com") != true) continue;
            caught.AddRange(new[] { "vk.com", "gosuslugi.ru" }
                .Where(bait => Pair(all, host, bait) == false)
                .Select(bait => bait + " на адресе «" + host + "»"));
        }
        return caught;
    }

    /// <summary>По имени: под белым именем адрес доходит, под своим — нет. По адресу: ни под
    /// каким именем не доходит ни один из проверенных адресов.</summary>
    public static FilterKind FilterOf(IReadOnlyList<ProbeResult> results, NetMode mode)
    {
        // Normal mode has no filter, and with no SNI probes the kind cannot be told.
        if (mode == NetMode.Normal) return FilterKind.None;
        var sniProbes = results.Where(r => r.Target.Group == ReconGroup.Sni).ToList();
        if (sniProbes.Count == 0) return FilterKind.Unclear;
        var hosts = new[] { "наш сервер в РФ", "Google", "Hetzner" };
        // By name: for at least one host, a bait name got through while the host's own name
        // explicitly failed.
        var byName = hosts.Any(host =>
            (Pair(sniProbes, host, "vk.com") == true || Pair(sniProbes, host, "gosuslugi.ru") == true)
            && Pair(sniProbes, host, "своё") == false);
        // By address: no probe labelled for any of the three hosts reached its address. A host
        // with no matching labels does not stop All from returning true.
        var byAddr = hosts.All(host =>
            !sniProbes.Any(r => r.Target.Label.StartsWith(host + ",", StringComparison.Ordinal) && r.Reached));
        // When both tests hold, the combined kind wins over either alone.
        return byName && byAddr ? FilterKind.BySniAndIp
            : byName ? FilterKind.BySni
            : byAddr ? FilterKind.ByIp
            : FilterKind.Unclear;
    }

    static string Bad(IReadOnlyList<ProbeResult> results)
    {
        var bad = results.Where(r => r.Target.Group == ReconGroup.Blocked && !r.Ok).ToList();
        if (bad.Count == 0) return "";
        // Failures are grouped by their stage text, e.g. " (таймаут — 3, сброс — 1)" if those were
        // the texts.
        return " (" + string.Join(", ", bad.GroupBy(r => StageText.Text(r.Stage)).Select(g => $"{g.Key} — {g.Count()}")) + ")";
    }

    /// <summary>
    /// Writes the headline, then the context lines as given, then the verdict lines indented by two
    /// spaces, then a blank line before the per-probe detail.
    /// </summary>
    public static string Report(ReconVerdict verdict, IReadOnlyList<ProbeResult> results, IEnumerable<string> context)
    {
        var b = new StringBuilder();
        b.AppendLine("Разведка: " + verdict.Mode.Text() + " — " + verdict.Headline);
        foreach (var line in context) b.AppendLine(line);
        foreach (var line in verdict.Lines) b.AppendLine("  " + line);
        b.AppendLine();
        // Groups come in the order Enum.GetValues returns them, and empty groups are skipped.
        foreach (ReconGroup g in Enum.GetValues(typeof(ReconGroup)))
        {
            var group = results.Where(r => r.Target.Group == g).ToList();
            if (group.Count == 0) continue;
            b.AppendLine($"[{ReconPlan.Title(g)}] {group.Count(r => r.Ok)} из {group.Count}");
            foreach (var r in group)
            {
                var t = r.Target;
                // The endpoint leaves out the default port 443. It adds the SNI only when it
                // differs from the connect host, and the resolved IP only when present and
                // different.
                var endpoint = t.ConnectHost + (t.Port != 443 ? ":" + t.Port : "")
                               + (t.Sni != t.ConnectHost ? " sni=" + t.Sni : "")
                               + (r.Ip.Length > 0 && r.Ip != t.ConnectHost ? " → " + r.Ip : "");
                var metrics = new List<string>();
                if (r.Millis > 0) metrics.Add(r.Millis + " мс");
                // Download probes always show kilobytes, even when zero, so a transfer that never
                // started reads "0 КБ".
                if (t.Kind == ProbeKind.Download) metrics.Add(r.Bytes / 1024 + " КБ");
                if (r.Detail.Length > 0) metrics.Add(r.Detail);
                b.AppendLine($"  {(r.Ok ? "+" : "-")} {t.Label}: {StageText.Text(r.Stage)}"
                             + (metrics.Count > 0 ? " (" + string.Join(", ", metrics) + ")" : "") + " — " + endpoint);
                // Hops from a trace are printed under their probe with deeper indentation.
                foreach (var h in r.HopList) b.AppendLine("      " + h);
            }
        }
        return b.ToString();
    }
}
