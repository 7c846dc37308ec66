using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using MiveNix.Core.Planner;
using MiveNix.Core.Platform;
using MiveNix.Core.Recon;
using MiveNix.Core.Subscription;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// «Не работает? Проверить»: проверки плана по очереди. Каждая сообщает, что началась и чем
/// кончилась; из них собираются факты, а заключение даёт DiagnosisRules.
/// </summary>
public static class DiagnosisEngine
{
    const int DirectMs = 6000;
    const int TunnelMs = 8000;
    const int PublicIpMs = 4000;
    const int EntryMs = 5000;
    const int SubscriptionMs = 15000;
    const string PublicIpUrl = "https://api.ipify.org?format=text";
    static readonly TimeSpan AiWindow = TimeSpan.FromMinutes(10);
    const string NotChecked = "не проверялось: VPN выключен";

    /// <summary>Строки проверки в том порядке, в каком они идут.</summary>
    public static IReadOnlyList<DiagnosisCheck> Plan { get; } =
    [
        new("direct", "Интернет без VPN"),
        new("subscription", "Подписка"),
        new("entries", "Входы"),
        new("tunnel", "Туннель"),
        new("exit", "Адрес в интернете"),
        new("foreign", "Другие VPN и обходчики"),
        new("ai", "Доступ к нейросетям"),
    ];

    public static async Task<Diagnosis> RunAsync(DiagnosisDeps deps, IProgress<DiagnosisCheck>? progress, CancellationToken ct)
    {
        var checks = Plan.ToList();
        var f = new DiagnosisFacts
        {
            VpnOn = deps.IsRunning,
            SensitiveAi = deps.Settings.SensitiveAi,
            XrayEngine = deps.EffectiveKind == CoreKind.Xray,
        };
        var entries = (deps.Settings.Profile?.Entries ?? [])
            .GroupBy(e => e.Tag).ToDictionary(g => g.Key, g => g.First());
        string Name(string tag) => entries.TryGetValue(tag, out var e) ? e.DisplayName : tag;

        void Set(string id, CheckState state, string detail)
        {
            var i = checks.FindIndex(c => c.Id == id);
            checks[i] = checks[i] with { State = state, Detail = detail };
            progress?.Report(checks[i]);
        }
        async Task Run(string id, Func<Task<(CheckState, string)>> check)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(checks.First(c => c.Id == id) with { State = CheckState.Running });
            var (state, detail) = await check().ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            Set(id, state, detail);
        }

        await Run("direct", async () =>
        {
            f.DirectMs = (await GetAsync(0, deps.ProbeUrl, DirectMs, ct).ConfigureAwait(false)).Ms;
            // Своей программе защита интернет оставляет, а остальным нет — пока VPN выключен.
            if (!deps.IsRunning && deps.GuardActive())
                return (CheckState.Warning, deps.GuardAdopted
                    ? "защита от утечек не пускает программы в интернет, пока VPN выключен"
                    : "защита от утечек осталась с прошлого запуска и не пускает программы в интернет");
            return f.DirectMs > 0 ? (CheckState.Ok, $"ответ за {f.DirectMs} мс") : (CheckState.Failed, "нет ответа");
        }).ConfigureAwait(false);

        await Run("subscription", async () =>
        {
            var fetchedAt = deps.Settings.FetchedAtEpochMillis;
            if (fetchedAt > 0)
                f.SubscriptionAgeHours = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - fetchedAt) / 3_600_000.0;
            if (deps.SubState == SubState.None || deps.SubUrl.Length == 0)
                return (CheckState.Warning, "подписка не добавлена");
            var error = await FetchAsync(deps.SubUrl, ct).ConfigureAwait(false);
            f.SubscriptionFetchFailed = error.Length > 0;
            if (error.Length > 0) return (CheckState.Failed, "сервер подписки не отдал её: " + error);
            return deps.SubState switch
            {
                SubState.Failed => (CheckState.Warning, "прошлое обновление не удалось, сейчас сервер отвечает"),
                SubState.Empty => (CheckState.Warning, "сервер отвечает, но входов в подписке нет"),
                _ => (CheckState.Ok, $"сервер отвечает, входов {entries.Count}"),
            };
        }).ConfigureAwait(false);

        if (!deps.IsRunning)
        {
            foreach (var id in new[] { "entries", "tunnel", "exit" }) Set(id, CheckState.Waiting, NotChecked);
        }
        else
        {
            var api = OpenApi(deps.DataDir);
            using var http = api?.Http;
            var delays = new Dictionary<string, int>();
            var current = "";
            await Run("entries", async () =>
            {
                f.EntriesTotal = entries.Count;
                JsonNode? group = null;
                try
                {
                    if (api is not null)
                    {
                        using var reply = await api.Value.Http.GetAsync("proxies/" + Uri.EscapeDataString(api.Value.Group), ct).ConfigureAwait(false);
                        group = JsonNode.Parse(await reply.Content.ReadAsStringAsync().ConfigureAwait(false));
                    }
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException && !ct.IsCancellationRequested)
                {
                }
                if (group?["all"] is null) return (CheckState.Failed, "ядро не отвечает");
                current = (string?)group?["now"] ?? "";
                var tags = (group?["all"]?.AsArray() ?? []).Select(t => (string)t!).ToList();
                var measured = await Task.WhenAll(tags.Select(t => DelayAsync(api.Value.Http, t, deps.ProbeUrl, ct))).ConfigureAwait(false);
                for (var i = 0; i < tags.Count; i++) delays[tags[i]] = measured[i];
                f.EntriesTotal = tags.Count;
                f.EntriesAlive = measured.Count(ms => ms > 0);
                f.CurrentEntry = Name(current);
                f.CurrentTransport = entries.TryGetValue(current, out var entry) ? EntryText.Describe(entry) : "";
                if (f.EntriesAlive == 0) return (CheckState.Failed, $"ни один из {f.EntriesTotal} не ответил");
                return (f.EntriesAlive < f.EntriesTotal ? CheckState.Warning : CheckState.Ok, $"отвечают {f.EntriesAlive} из {f.EntriesTotal}");
            }).ConfigureAwait(false);

            await Run("tunnel", async () =>
            {
                var ms = (await GetAsync(deps.Port, deps.ProbeUrl, TunnelMs, ct).ConfigureAwait(false)).Ms;
                f.TunnelOk = ms > 0;
                var via = f.CurrentEntry.Length > 0 ? $"через «{f.CurrentEntry}» " : "";
                if (f.TunnelOk) return (CheckState.Ok, $"{via}ответ за {ms} мс");
                // Вход не открыл интернет: переводим на самый быстрый из ответивших.
                var best = delays.Where(d => d.Value > 0 && d.Key != current).OrderBy(d => d.Value).Select(d => d.Key).FirstOrDefault();
                if (api is not null && best is not null && await SelectAsync(api.Value, best, ct).ConfigureAwait(false))
                {
                    f.SwitchedTo = f.CurrentEntry = Name(best);
                    f.CurrentTransport = entries.TryGetValue(best, out var entry) ? EntryText.Describe(entry) : "";
                    return (CheckState.Warning, $"{via}не открывается, перевёл на «{f.SwitchedTo}»");
                }
                return (CheckState.Failed, $"{via}не открывается");
            }).ConfigureAwait(false);

            await Run("exit", async () =>
            {
                var body = (await GetAsync(deps.Port, PublicIpUrl, PublicIpMs, ct).ConfigureAwait(false)).Body.Trim();
                f.ExitIp = IPAddress.TryParse(body, out _) ? body : "";
                return f.ExitIp.Length > 0 ? (CheckState.Ok, f.ExitIp) : (CheckState.Failed, "не узнать: нет ответа через туннель");
            }).ConfigureAwait(false);
        }

        await Run("foreign", async () =>
        {
            var found = await Task.Run(() => ForeignVpn.Scan(deps.CoreOwnerBefore, deps.Port), ct).ConfigureAwait(false);
            f.Foreign = found.Select(i => i.Name).ToList();
            return f.Foreign.Count > 0 ? (CheckState.Warning, string.Join(", ", f.Foreign)) : (CheckState.Ok, "не найдено");
        }).ConfigureAwait(false);

        if (!deps.IsRunning)
        {
            Set("ai", CheckState.Waiting, NotChecked);
        }
        else
        {
            await Run("ai", async () =>
            {
                var (breaks, through) = deps.AiTraffic?.RecentBreaks(AiWindow) ?? (0, "");
                // Один домен на сервис: открывается ли он через туннель сейчас.
                var services = AiTraffic.Domains.GroupBy(d => d.Service).Select(g => g.First()).ToList();
                var reached = await Task.WhenAll(services.Select(s => GetAsync(deps.Port, $"https://{s.Domain}/", TunnelMs, ct))).ConfigureAwait(false);
                var failed = services.Where((_, i) => reached[i].Ms == 0).Select(s => s.Service).ToList();
                f.AiBreaks = breaks + failed.Count;
                f.AiBreakEntry = through.Length > 0 ? Name(through) : failed.Count > 0 ? f.CurrentEntry : "";
                if (failed.Count > 0) return (CheckState.Failed, "не открываются: " + string.Join(", ", failed));
                return breaks > 0 ? (CheckState.Warning, $"открываются, но за 10 минут оборвались {breaks} раз") : (CheckState.Ok, "открываются");
            }).ConfigureAwait(false);
        }

        var (severity, headline, text, done, todo) = DiagnosisRules.Conclude(f);
        AppLog.I("diag", $"что сломалось: {severity} — {headline}");
        return new Diagnosis(severity, headline, text, done, todo, checks);
    }

    /// <summary>
    /// GET по адресу: напрямую мимо туннеля (proxyPort 0) или через локальный прокси ядра
    /// (CONNECT). Ms — время до ответа, 0 — ответа нет; любой ответ HTTP значит, что узел достижим.
    /// </summary>
    static async Task<(int Ms, string Body)> GetAsync(int proxyPort, string url, int timeout, CancellationToken ct)
    {
        var uri = new Uri(url);
        var watch = Stopwatch.StartNew();
        var socket = proxyPort > 0
            ? await ServerPing.DirectSocketAsync("127.0.0.1", proxyPort, timeout).ConfigureAwait(false)
            : await ServerPing.DirectSocketAsync(uri.Host, uri.Port, timeout).ConfigureAwait(false);
        if (socket is null) return (0, "");
        using (socket)
        using (ct.Register(socket.Dispose))
        {
            try
            {
                return await Task.Run(() =>
                {
                    socket.ReceiveTimeout = socket.SendTimeout = timeout;
                    Stream stream = new NetworkStream(socket, false);
                    if (proxyPort > 0)
                    {
                        Send(stream, $"CONNECT {uri.Host}:{uri.Port} HTTP/1.1\r\nHost: {uri.Host}:{uri.Port}\r\n\r\n");
                        if (Status(Head(stream)) != 200) return (0, "");
                    }
                    if (uri.Scheme == Uri.UriSchemeHttps) stream = DirectNet.Tls(socket, uri.Host, timeout);
                    Send(stream, $"GET {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Authority}\r\nConnection: close\r\n\r\n");
                    var reply = DirectNet.ReadAll(stream, 65536);
                    if (Status(reply) == 0) return (0, "");
                    return (Math.Max(1, (int)watch.ElapsedMilliseconds), Encoding.UTF8.GetString(DirectNet.HttpBody(reply)));
                }).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return (0, "");
            }
        }
    }

    static void Send(Stream stream, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    /// <summary>Заголовок ответа прокси до пустой строки, ни байта дальше.</summary>
    static byte[] Head(Stream stream)
    {
        var head = new List<byte>();
        while (head.Count < 8192 && !(head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r'))
        {
            var b = stream.ReadByte();
            if (b < 0) break;
            head.Add((byte)b);
        }
        return [.. head];
    }

    /// <summary>Код из строки статуса «HTTP/1.1 204 …», 0 — это не ответ HTTP.</summary>
    static int Status(byte[] reply)
    {
        var line = Encoding.ASCII.GetString(reply, 0, Math.Min(reply.Length, 32)).Split(' ');
        return line.Length > 1 && line[0].StartsWith("HTTP/", StringComparison.Ordinal) && int.TryParse(line[1], out var code) ? code : 0;
    }

    /// <summary>Скачивает подписку по её ссылке; пусто — отдал, иначе почему нет.</summary>
    static async Task<string> FetchAsync(string url, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(SubscriptionMs) };
        try
        {
            using var reply = await http.GetAsync(url, ct).ConfigureAwait(false);
            if (!reply.IsSuccessStatusCode) return $"ответ {(int)reply.StatusCode}";
            return (await reply.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim().Length > 0 ? "" : "пустой ответ";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return e is TaskCanceledException ? "нет ответа" : e.InnerException?.Message ?? e.Message;
        }
    }

    /// <summary>API управления работающего sing-box из его конфигурации в папке данных и его группа выбора входа.</summary>
    static (HttpClient Http, string Group)? OpenApi(string dataDir)
    {
        try
        {
            var config = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, SingBoxEngine.ConfigFile)));
            var clash = config?["experimental"]?["clash_api"];
            var group = (config?["outbounds"]?.AsArray() ?? []).FirstOrDefault(o => (string?)o?["type"] == "selector");
            if ((string?)clash?["external_controller"] is not { Length: > 0 } address || (string?)group?["tag"] is not { } tag) return null;
            var http = new HttpClient(new HttpClientHandler { UseProxy = false })
            {
                BaseAddress = new Uri($"http://{address}/"),
                Timeout = TimeSpan.FromMilliseconds(EntryMs + 3000),
            };
            if ((string?)clash["secret"] is { Length: > 0 } secret)
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
            return (http, tag);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Задержка входа, замеренная ядром настоящим соединением; 0 — не ответил.</summary>
    static async Task<int> DelayAsync(HttpClient api, string tag, string url, CancellationToken ct)
    {
        try
        {
            using var reply = await api.GetAsync(
                $"proxies/{Uri.EscapeDataString(tag)}/delay?url={Uri.EscapeDataString(url)}&timeout={EntryMs}", ct).ConfigureAwait(false);
            if (!reply.IsSuccessStatusCode) return 0;
            return (int?)JsonNode.Parse(await reply.Content.ReadAsStringAsync().ConfigureAwait(false))?["delay"] ?? 0;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return 0;
        }
    }

    static async Task<bool> SelectAsync((HttpClient Http, string Group) api, string tag, CancellationToken ct)
    {
        using var body = new StringContent(new JsonObject { ["name"] = tag }.ToJsonString(), Encoding.UTF8, "application/json");
        try
        {
            using var reply = await api.Http.PutAsync("proxies/" + Uri.EscapeDataString(api.Group), body, ct).ConfigureAwait(false);
            return reply.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return false;
        }
    }
}
