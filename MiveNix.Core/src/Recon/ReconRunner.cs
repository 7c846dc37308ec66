using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Storage;

namespace MiveNix.Core.Recon;

/// <summary>Что разведка берёт у программы: заметку человека, строки о программе и цели.</summary>
public sealed record ReconInput(string Note, bool VpnRunning, string EngineText, IReadOnlyList<ReconTarget> Targets);

/// <summary>Ход разведки для экрана: строки групп и сколько проверок сделано из скольких.</summary>
public sealed record ReconProgress(IReadOnlyList<DiagnosisCheck> Groups, int Done, int Total);

/// <summary>Итог разведки: строки групп, отчёт разработчику и вывод; заметка и время — для истории.</summary>
public sealed record ReconOutcome(IReadOnlyList<DiagnosisCheck> Groups, string Report, ReconVerdict Verdict, string Note, DateTime At);

/// <summary>Прошлая разведка: когда, где (заметка) и что вышло.</summary>
public sealed class ReconRecord
{
    public DateTime At { get; set; }
    public string Note { get; set; } = "";
    [JsonConverter(typeof(JsonStringEnumConverter))] public NetMode Mode { get; set; }
    public string Headline { get; set; } = "";

    [JsonIgnore] public string Summary => $"{At:dd.MM.yyyy HH:mm}, {(Note.Length > 0 ? Note : "без заметки")}: {Mode.Text()}";
}

/// <summary>
/// Прогон разведки: каждая цель проверяется мимо туннеля по своему виду (ProbeKind), итоги
/// уходят в ReconRules за выводом и отчётом. Группы идут по порядку, цели внутри группы —
/// по несколько сразу.
/// </summary>
public static class ReconRunner
{
    const string HistoryFile = "recon-history.json";
    const int HistoryKeep = 20;

    const int ConnectMillis = 5000;
    // Сколько ждать следующего куска данных: дольше — «замерло».
    const int IoMillis = 5000;
    // Потолок на одну передачу: медленно, но идущее — не замершее.
    const int TransferMillis = 20000;
    const int IcmpMillis = 1500;
    // Один замер пинга (TCP, QUIC): в серии из десяти долгое ожидание растягивает группу.
    const int PingMillis = 1500;
    const int MaxHops = 20;
    const int Workers = 8;

    // Заблокированное имя, на котором видно, подменяет ли DNS ответ заглушкой.
    const string BlockedName = "rutracker.org";

    static IEnumerable<ReconGroup> Order => Enum.GetValues(typeof(ReconGroup)).Cast<ReconGroup>();

    /// <summary>По строке на группу, все ждут.</summary>
    public static IReadOnlyList<DiagnosisCheck> InitialGroups()
        => Order.Select(g => new DiagnosisCheck(g.ToString(), g.Title())).ToList();

    /// <summary>
    /// Цели из профиля: «наш сервер в РФ» — сервер подписки, свои серверы — серверы всех
    /// подписок и входы активной, DNS провайдера — с физического адаптера.
    /// </summary>
    public static ReconInput InputFrom(AppSettings settings, string note, bool vpnRunning, string engineText)
    {
        var ourHost = HostOf(settings.SubscriptionUrl);
        var infra = settings.Profiles.Select(p => p.Url).Append(settings.SubscriptionUrl).Select(HostOf)
            .Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(h => ("сервер подписки " + h, h)).ToList();
        var providerDns = DirectNet.Find().ProviderDns
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "";
        // Без подписки нашего сервера нет: его строки выпадают, а не проверяют пустое имя.
        var targets = ReconPlan.Build(ourHost, settings.Profile?.Entries ?? [], infra, providerDns)
            .Where(t => t.ConnectHost.Length > 0).ToList();
        return new ReconInput(note.Trim(), vpnRunning, engineText, targets);
    }

    static string HostOf(string url)
        => Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ? uri.Host : "";

    /// <summary>
    /// Проверяет все цели входа и цели с сервера (подписанный файл в dataDir). bind — сокеты на
    /// физическом адаптере, мимо VPN. openIcmp пропускает ICMP к адресам пингов и маршрутов
    /// через защиту от утечек на время прогона.
    /// </summary>
    public static ReconOutcome Run(ReconInput input, Action<ReconProgress> progress, CancellationToken ct, bool bind,
        Func<IReadOnlyList<IPAddress>, IDisposable?> openIcmp, string dataDir)
    {
        var at = DateTime.Now;
        var net = DirectNet.Find(bind);
        var (fromServer, issued) = ReconTargets.Load(dataDir);
        // Цели с сервера встают перед своими серверами, как extra в ReconPlan.Build.
        var targets = input.Targets.Where(t => t.Group != ReconGroup.Ours).Concat(fromServer)
            .Concat(input.Targets.Where(t => t.Group == ReconGroup.Ours)).ToList();

        var groups = Order.ToList();
        var rows = InitialGroups().ToArray();
        var results = new ProbeResult[targets.Count];
        var done = 0;
        var gate = new object();
        void Tell()
        {
            ReconProgress p;
            lock (gate) p = new ReconProgress(rows.ToArray(), done, targets.Count);
            progress(p);
        }

        var icmpTo = targets.Where(t => t.Kind is ProbeKind.PingIcmp or ProbeKind.Trace or ProbeKind.Mtu)
            .Select(t => t.ConnectHost).Distinct()
            .SelectMany(h => { try { return Addresses(net, h); } catch { return Array.Empty<IPAddress>(); } })
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct().ToList();
        using var icmp = openIcmp(icmpTo);

        for (var gi = 0; gi < groups.Count; gi++)
        {
            var g = gi;
            var inGroup = Enumerable.Range(0, targets.Count).Where(i => targets[i].Group == groups[g]).ToList();
            if (inGroup.Count == 0)
            {
                lock (gate) rows[g] = rows[g] with { State = CheckState.Ok, Detail = "нечего проверять" };
                continue;
            }
            var groupDone = 0;
            lock (gate) rows[g] = rows[g] with { State = CheckState.Running, Detail = $"0 из {inGroup.Count}" };
            Tell();
            Parallel.ForEach(inGroup, new ParallelOptions { MaxDegreeOfParallelism = Workers, CancellationToken = ct }, i =>
            {
                results[i] = Probe(net, targets[i]);
                lock (gate)
                {
                    done++;
                    groupDone++;
                    rows[g] = rows[g] with { Detail = $"{groupDone} из {inGroup.Count}" };
                }
                Tell();
            });
            var ok = inGroup.Count(i => results[i].Ok);
            lock (gate)
                rows[g] = rows[g] with
                {
                    State = ok == inGroup.Count ? CheckState.Ok : ok == 0 ? CheckState.Failed : CheckState.Warning,
                    Detail = $"{ok} из {inGroup.Count}",
                };
        }
        Tell();

        var verdict = ReconRules.Conclude(results);
        var context = new List<string>();
        if (input.Note.Length > 0) context.Add("Где: " + input.Note);
        context.Add($"Когда: {at:yyyy-MM-dd HH:mm}");
        context.Add("VPN: " + (input.VpnRunning ? "включён, проверка шла мимо него" : "выключен"));
        if (input.EngineText.Length > 0) context.Add(input.EngineText);
        context.Add(net.Describe());
        if (net.ResolverUsed.Length > 0) context.Add("Имена разрешал: " + net.ResolverUsed);
        if (fromServer.Count > 0) context.Add($"Цели с сервера: {fromServer.Count}" + (issued.Length > 0 ? ", выпуск " + issued : ""));
        var report = ReconRules.Report(verdict, results, context);
        AppLog.I("recon", $"разведка: {verdict.Mode.Text()}, {targets.Count} проверок");
        return new ReconOutcome(rows, report, verdict, input.Note, at);
    }

    /// <summary>Прошлые разведки, новые первыми; пусто, если их не было или файл не читается.</summary>
    public static IReadOnlyList<ReconRecord> History(string dataDir)
    {
        try
        {
            var path = Path.Combine(dataDir, HistoryFile);
            return File.Exists(path) ? JsonSerializer.Deserialize<List<ReconRecord>>(File.ReadAllText(path)) ?? [] : [];
        }
        catch { return []; }
    }

    /// <summary>Записывает разведку в историю первой; хранятся последние HistoryKeep.</summary>
    public static void Remember(string dataDir, ReconOutcome outcome)
    {
        var runs = History(dataDir).ToList();
        runs.Insert(0, new ReconRecord { At = outcome.At, Note = outcome.Note, Mode = outcome.Verdict.Mode, Headline = outcome.Verdict.Headline });
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(Path.Combine(dataDir, HistoryFile), JsonSerializer.Serialize(runs.Take(HistoryKeep).ToList()));
    }

    // --- проверки

    /// <summary>Адрес, названный прямо, идёт через карту адресов; имя разрешается мимо туннеля.</summary>
    static IReadOnlyList<IPAddress> Addresses(DirectNet net, string host)
        => IPAddress.TryParse(host, out var ip) ? [net.Map(ip)] : net.Resolve(host);

    static ProbeResult Probe(DirectNet net, ReconTarget t)
    {
        IPAddress address;
        try
        {
            var family = t.Ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            var found = Addresses(net, t.ConnectHost).FirstOrDefault(a => a.AddressFamily == family);
            if (found == null) return new ProbeResult(t, false, t.Ipv6 ? Stage.NoIpv6 : Stage.DnsFail);
            if (!IPAddress.TryParse(t.ConnectHost, out _) && Stub(found))
                return new ProbeResult(t, false, Stage.DnsBogus, Ip: found.ToString());
            address = found;
        }
        catch (Exception ex) { return new ProbeResult(t, false, Stage.DnsFail, Detail: Short(ex)); }

        return t.Kind switch
        {
            ProbeKind.Tcp => Tcp(net, t, address),
            ProbeKind.Quic => Quic(net, t, address),
            ProbeKind.Http or ProbeKind.Download or ProbeKind.Upload => Transfer(net, t, address),
            ProbeKind.Mtu => Mtu(net, t, address),
            ProbeKind.PingTcp or ProbeKind.PingQuic or ProbeKind.PingIcmp => Ping(net, t, address),
            ProbeKind.Trace => Trace(net, t, address),
            ProbeKind.UdpDns => UdpDns(net, t, address),
            _ => Tls(net, t, address),
        };
    }

    static ProbeResult Tcp(DirectNet net, ReconTarget t, IPAddress a)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var s = net.Connect(a, t.Port, ConnectMillis);
            return new ProbeResult(t, true, Stage.TcpOk, true, Ms(sw), Ip: a.ToString());
        }
        catch (Exception ex) { return new ProbeResult(t, false, TcpStage(ex), Detail: Short(ex), Ip: a.ToString()); }
    }

    /// <summary>Рукопожатие TLS с именем цели; Millis — от начала соединения до конца рукопожатия.</summary>
    static ProbeResult Tls(DirectNet net, ReconTarget t, IPAddress a)
    {
        var sw = Stopwatch.StartNew();
        Socket s;
        try { s = net.Connect(a, t.Port, ConnectMillis); }
        catch (Exception ex) { return new ProbeResult(t, false, TcpStage(ex), Detail: Short(ex), Ip: a.ToString()); }
        using (s)
        {
            try
            {
                using var ssl = DirectNet.Tls(s, t.Sni, IoMillis);
                return new ProbeResult(t, true, Stage.TlsOk, true, Ms(sw), Detail: ssl.SslProtocol.ToString(), Ip: a.ToString());
            }
            catch (Exception ex)
            {
                // Отказ сервера (alert) — ответ с адреса: до него дошло.
                var stage = TlsStage(ex);
                return new ProbeResult(t, false, stage, stage == Stage.TlsAlert, Detail: Short(ex), Ip: a.ToString());
            }
        }
    }

    /// <summary>
    /// HTTP-запрос: Http ждёт только ответа, Download читает тело до t.Bytes, Upload отдаёт
    /// t.Bytes и ждёт ответа. Порт 80 — без TLS. Bytes — сколько прошло тела.
    /// </summary>
    static ProbeResult Transfer(DirectNet net, ReconTarget t, IPAddress a)
    {
        var sw = Stopwatch.StartNew();
        Socket s;
        try { s = net.Connect(a, t.Port, ConnectMillis); }
        catch (Exception ex) { return new ProbeResult(t, false, TcpStage(ex), Detail: Short(ex), Ip: a.ToString()); }
        using (s)
        {
            Stream stream;
            if (t.Kind == ProbeKind.Http || t.Port == 80)
            {
                s.ReceiveTimeout = s.SendTimeout = IoMillis;
                stream = new NetworkStream(s, false);
            }
            else
            {
                try { stream = DirectNet.Tls(s, t.Sni, IoMillis); }
                catch (Exception ex)
                {
                    var stage = TlsStage(ex);
                    return new ProbeResult(t, false, stage, stage == Stage.TlsAlert, Detail: Short(ex), Ip: a.ToString());
                }
            }
            using (stream)
            {
                var handshake = Ms(sw);
                var upload = t.Kind == ProbeKind.Upload;
                var clock = Stopwatch.StartNew();
                long sent = 0, body = 0;
                var status = 0;
                try
                {
                    var head = Encoding.ASCII.GetBytes($"{(upload ? "POST" : "GET")} {t.Path} HTTP/1.1\r\nHost: {t.ConnectHost}\r\n"
                        + "User-Agent: Mozilla/5.0\r\nAccept: */*\r\n"
                        + (upload ? $"Content-Type: application/octet-stream\r\nContent-Length: {t.Bytes}\r\n" : "")
                        + "Connection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    if (upload)
                    {
                        var chunk = new byte[16384];
                        while (sent < t.Bytes)
                        {
                            var n = (int)Math.Min(chunk.Length, t.Bytes - sent);
                            stream.Write(chunk, 0, n);
                            sent += n;
                        }
                    }
                    stream.Flush();
                    status = ReadResponse(stream, t.Kind == ProbeKind.Download ? t.Bytes : 0, ref body);
                }
                catch (Exception ex)
                {
                    var silent = TimedOut(ex);
                    var moved = upload ? sent : body;
                    var stage = t.Kind == ProbeKind.Http ? (silent ? Stage.HttpSilent : Stage.HttpReset)
                        : silent ? Stage.Stalled : Stage.Cut;
                    return new ProbeResult(t, false, stage, true, handshake, moved, Speed(moved, clock), a.ToString());
                }
                // Соединение закрыли, не ответив ни строчки: обрыв, а не ответ.
                if (status == 0)
                    return new ProbeResult(t, false, t.Kind == ProbeKind.Http ? Stage.HttpReset : Stage.Cut, true, handshake, upload ? sent : body, Ip: a.ToString());
                return t.Kind switch
                {
                    ProbeKind.Http => new ProbeResult(t, true, Stage.HttpOk, true, Ms(sw), body, $"HTTP {status}", a.ToString()),
                    ProbeKind.Upload => new ProbeResult(t, true, Stage.Uploaded, true, handshake, sent, $"HTTP {status}, {Speed(sent, clock)}", a.ToString()),
                    _ => new ProbeResult(t, true, Stage.Downloaded, true, handshake, body, $"HTTP {status}, {Speed(body, clock)}", a.ToString()),
                };
            }
        }
    }

    /// <summary>
    /// Читает ответ и возвращает его код; body — сколько байт тела пришло, и при обрыве тоже.
    /// limit 0 — хватит заголовков; иначе до limit байт тела, конца ответа или потолка времени.
    /// </summary>
    static int ReadResponse(Stream stream, long limit, ref long body)
    {
        var clock = Stopwatch.StartNew();
        var buffer = new byte[16384];
        var head = new MemoryStream();
        var inBody = false;
        while (clock.ElapsedMilliseconds < TransferMillis)
        {
            var n = stream.Read(buffer, 0, buffer.Length);
            if (n <= 0) break;
            if (inBody) body += n;
            else
            {
                head.Write(buffer, 0, n);
                var end = Encoding.ASCII.GetString(head.ToArray()).IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (end < 0) continue;
                inBody = true;
                body = head.Length - end - 4;
            }
            if (body >= limit) break;
        }
        var text = Encoding.ASCII.GetString(head.ToArray());
        return text.StartsWith("HTTP/", StringComparison.Ordinal) && text.Length >= 12
               && int.TryParse(text.Substring(9, 3), out var code) ? code : 0;
    }

    static ProbeResult Quic(DirectNet net, ReconTarget t, IPAddress a)
    {
        var ms = QuicReply(net, a, t.Port, IoMillis);
        return ms > 0
            ? new ProbeResult(t, true, Stage.UdpOk, true, ms, Ip: a.ToString())
            : new ProbeResult(t, false, Stage.UdpSilent, Ip: a.ToString());
    }

    /// <summary>
    /// Пакет QUIC с версией из зарезервированных (0x?a?a?a?a): сервер QUIC отвечает на него
    /// согласованием версий (RFC 9000, 6.1), шифровать ничего не нужно. Время ответа, 0 — ответа нет.
    /// </summary>
    static int QuicReply(DirectNet net, IPAddress a, int port, int waitMillis)
    {
        try
        {
            using var s = net.Udp(a.AddressFamily);
            s.ReceiveTimeout = waitMillis;
            var packet = new byte[1200];   // меньше 1200 байт сервер отбрасывает молча
            packet[0] = 0xC0;               // длинный заголовок, Initial
            packet[1] = 0x1a; packet[2] = 0x2a; packet[3] = 0x3a; packet[4] = 0x4a;
            var ids = Guid.NewGuid().ToByteArray();
            packet[5] = 8;
            Array.Copy(ids, 0, packet, 6, 8);
            packet[14] = 8;
            Array.Copy(ids, 8, packet, 15, 8);
            var sw = Stopwatch.StartNew();
            s.SendTo(packet, new IPEndPoint(a, port));
            var buffer = new byte[2048];
            while (sw.ElapsedMilliseconds < waitMillis)
            {
                EndPoint from = new IPEndPoint(a.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
                s.ReceiveFrom(buffer, ref from);
                if (((IPEndPoint)from).Address.Equals(a)) return Ms(sw);
            }
        }
        catch (SocketException) { }
        return 0;
    }

    /// <summary>Серия из t.Samples замеров: TCP-соединение, ответ QUIC или ICMP echo.</summary>
    static ProbeResult Ping(DirectNet net, ReconTarget t, IPAddress a)
    {
        var samples = new List<int>();
        var failed = t.Kind == ProbeKind.PingIcmp ? Stage.IcmpSilent : t.Kind == ProbeKind.PingQuic ? Stage.UdpSilent : Stage.TcpTimeout;
        for (var i = 0; i < Math.Max(1, t.Samples); i++)
        {
            if (t.Kind == ProbeKind.PingIcmp)
            {
                var echo = Icmp.Send(a, net.Local4, 128, PingMillis);
                samples.Add(echo.Outcome == Icmp.Outcome.Reply ? echo.Millis : 0);
            }
            else if (t.Kind == ProbeKind.PingQuic) samples.Add(QuicReply(net, a, t.Port, PingMillis));
            else
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    using var s = net.Connect(a, t.Port, PingMillis);
                    samples.Add(Ms(sw));
                }
                catch (Exception ex)
                {
                    samples.Add(0);
                    failed = TcpStage(ex);
                }
            }
        }
        var ok = samples.Where(m => m > 0).OrderBy(m => m).ToList();
        return ok.Count > 0
            ? new ProbeResult(t, true, Stage.PingOk, true, ok[ok.Count / 2], Ip: a.ToString()) { SampleList = samples }
            : new ProbeResult(t, false, failed, Ip: a.ToString()) { SampleList = samples };
    }

    /// <summary>Маршрут по узлам: echo с растущим TTL, пока не ответит сама цель.</summary>
    static ProbeResult Trace(DirectNet net, ReconTarget t, IPAddress a)
    {
        var hops = new List<string>();
        var answered = 0;
        var silentRun = 0;
        for (var ttl = 1; ttl <= MaxHops && silentRun < 4; ttl++)
        {
            var echo = Icmp.Send(a, net.Local4, (byte)ttl, IcmpMillis);
            if (echo.From == null || echo.Outcome is Icmp.Outcome.Timeout or Icmp.Outcome.Error)
            {
                hops.Add($"{ttl}. *");
                silentRun++;
                continue;
            }
            silentRun = 0;
            answered++;
            var name = net.Ptr(echo.From, 700);
            hops.Add($"{ttl}. {echo.From}{(name.Length > 0 ? " (" + name + ")" : "")} {echo.Millis} мс");
            if (echo.Outcome == Icmp.Outcome.Reply)
                return new ProbeResult(t, true, Stage.TraceDone, true, echo.Millis, Detail: $"{ttl} узлов, ~{echo.Millis} мс", Ip: a.ToString()) { HopList = hops };
            if (echo.Outcome == Icmp.Outcome.Unreachable) break;
        }
        return new ProbeResult(t, false, Stage.IcmpSilent, Detail: answered > 0 ? $"до цели не дошёл, ответили узлов: {answered}" : "", Ip: a.ToString()) { HopList = hops };
    }

    /// <summary>MTU пути: самый большой echo с запретом дробления, что доходит (от 576 до 1500).</summary>
    static ProbeResult Mtu(DirectNet net, ReconTarget t, IPAddress a)
    {
        bool Fits(int payload) => Icmp.Send(a, net.Local4, 128, IcmpMillis, payload, true).Outcome == Icmp.Outcome.Reply;
        // Заголовки IP и ICMP — 28 байт сверх данных.
        int low = 576 - 28, high = 1500 - 28;
        if (!Fits(low)) return new ProbeResult(t, false, Stage.IcmpSilent, Ip: a.ToString());
        if (Fits(high)) low = high;
        else
            while (high - low > 1)
            {
                var mid = (low + high) / 2;
                if (Fits(mid)) low = mid; else high = mid;
            }
        return new ProbeResult(t, true, Stage.MtuFound, true, Detail: $"MTU {low + 28}", Ip: a.ToString());
    }

    /// <summary>
    /// Ответит ли DNS по UDP: запрос имени российского сайта. Любой ответ, даже отказ, — ответ;
    /// заблокированное имя, разрешённое в частный адрес, — заглушка.
    /// </summary>
    static ProbeResult UdpDns(DirectNet net, ReconTarget t, IPAddress a)
    {
        var sw = Stopwatch.StartNew();
        var name = ReconPlan.Ru[0];
        string detail;
        try { detail = net.Query(a, name, 1) is { Count: > 0 } found ? $"{name} → {found[0]}" : $"{name}: пустой ответ"; }
        catch (Exception ex) when (ex is DirectNet.DnsNameException or IOException) { detail = $"{name}: {ex.Message}"; }
        catch (Exception ex) { return new ProbeResult(t, false, Stage.UdpSilent, Detail: Short(ex), Ip: a.ToString()); }
        var ms = Ms(sw);
        try
        {
            if (net.Query(a, BlockedName, 1).FirstOrDefault(Stub) is { } stub)
                detail += $"; {BlockedName} → {stub} (заглушка)";
        }
        catch { }
        return new ProbeResult(t, true, Stage.UdpOk, true, ms, Detail: detail, Ip: a.ToString());
    }

    // --- разбор ошибок

    /// <summary>Нулевой или частный адрес в ответ на публичное имя — заглушка провайдера.</summary>
    static bool Stub(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b.Length == 4 && (b.All(x => x == 0) || b[0] == 10 || b[0] == 172 && (b[1] & 0xF0) == 16 || b[0] == 192 && b[1] == 168);
    }

    static SocketError? SocketErrorOf(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is SocketException s) return s.SocketErrorCode;
        return null;
    }

    static bool TimedOut(Exception ex)
        => ex is TimeoutException || SocketErrorOf(ex) is SocketError.TimedOut or SocketError.WouldBlock;

    static Stage TcpStage(Exception ex) => TimedOut(ex) ? Stage.TcpTimeout : SocketErrorOf(ex) switch
    {
        SocketError.ConnectionRefused => Stage.TcpRefused,
        SocketError.ConnectionReset or SocketError.ConnectionAborted => Stage.TcpReset,
        _ => Stage.TcpUnreachable,
    };

    static Stage TlsStage(Exception ex)
    {
        if (TimedOut(ex)) return Stage.TlsTimeout;
        if (SocketErrorOf(ex) != null) return Stage.TlsReset;
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e.Message.IndexOf("alert", StringComparison.OrdinalIgnoreCase) >= 0) return Stage.TlsAlert;
        return Stage.TlsReset;
    }

    static string Short(Exception ex)
    {
        var e = ex;
        while (e.InnerException != null) e = e.InnerException;
        return e.Message.Length > 120 ? e.Message.Substring(0, 120) : e.Message;
    }

    static int Ms(Stopwatch sw) => Math.Max(1, (int)sw.ElapsedMilliseconds);

    static string Speed(long bytes, Stopwatch clock)
        => (bytes * 8 / 1_000_000.0 / Math.Max(0.001, clock.Elapsed.TotalSeconds)).ToString("0.00", CultureInfo.InvariantCulture) + " Мбит/с";
}
