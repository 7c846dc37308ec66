using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Model;
using MiveNix.Core.SingBox;

namespace MiveNix.Core;

/// <summary>
/// Ядро sing-box: конфигурация из входов (SingBoxConfig), процесс с ней и управление им через
/// его Clash API — выбор входа в группе, задержки входов, скорость трафика.
/// </summary>
public sealed class SingBoxEngine : ICoreEngine
{
    /// <summary>Файл конфигурации рабочего ядра в папке данных.</summary>
    public const string ConfigFile = "sing-box.json";
    /// <summary>Конфигурация ядра, поднятого только для замера.</summary>
    public const string MeasureFile = "sing-box-measure.json";
    const int StartWaitMs = 10000;

    readonly string _dataDir;
    CoreConfig? _config;
    CoreConfig? _running;
    HttpClient? _api;
    CancellationTokenSource? _traffic;
    IReadOnlyDictionary<string, string> _probeErrors = new Dictionary<string, string>();
    // Запуск ядра и замер не идут вместе: замер без сеанса поднимает своё ядро, и каждый
    // остановил бы процесс другого.
    readonly SemaphoreSlim _runLock = new(1, 1);

    public SingBoxEngine(string exe, string dataDir, RotatingLog? coreLog)
    {
        _dataDir = dataDir;
        Process = new CoreProcess(exe, coreLog);
    }

    public CoreKind Kind => CoreKind.SingBox;
    public string Name => "sing-box";
    public CoreProcess Process { get; }
    public string LastSelectInfo { get; private set; } = "";
    public int StartCount { get; private set; }
    public IReadOnlyDictionary<string, string> ProbeErrors => _probeErrors;
    public event Action<long, long>? TrafficChanged;

    public CoreConfig Build(IReadOnlyList<Entry> entries, EngineSettings settings)
        => _config = SingBoxConfig.Build(entries, settings);

    public async Task StartAsync(CoreConfig config, CancellationToken ct)
    {
        await _runLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _running = config;
            await RunAsync(ConfigFile, JsonNode.Parse(config.Text)!.AsObject(), ct).ConfigureAwait(false);
        }
        finally
        {
            _runLock.Release();
        }
        var traffic = _traffic = new CancellationTokenSource();
        _ = Task.Run(() => ReadTrafficAsync(traffic.Token));
    }

    /// <summary>Пишет конфигурацию в папку данных, запускает ядро и ждёт ответа его API.</summary>
    async Task RunAsync(string file, JsonObject config, CancellationToken ct)
    {
        Stop();
        Directory.CreateDirectory(_dataDir);
        var path = Path.Combine(_dataDir, file);
        File.WriteAllText(path, config.ToJsonString());
        var clash = config["experimental"]?["clash_api"];
        var api = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            BaseAddress = new Uri($"http://{(string?)clash?["external_controller"]}/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
        if ((string?)clash?["secret"] is { Length: > 0 } secret)
            api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        _api = api;
        Process.Start($"run -c \"{path}\" -D \"{_dataDir}\" --disable-color", _dataDir);
        StartCount++;
        var waited = Stopwatch.StartNew();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (!Process.IsRunning) break;
            try
            {
                using var probe = new CancellationTokenSource(1000);
                using var reply = await api.GetAsync("version", probe.Token).ConfigureAwait(false);
                if (reply.IsSuccessStatusCode) return;
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
            {
                // API ещё не слушает.
            }
            if (waited.ElapsedMilliseconds > StartWaitMs) break;
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
        await Task.Delay(200).ConfigureAwait(false);
        var last = Process.RecentLogs().LastOrDefault() ?? "нет строк журнала";
        Stop();
        throw new InvalidOperationException("ядро sing-box не запустилось: " + last);
    }

    public async Task<bool> SelectAsync(string groupTag, string entryTag, CancellationToken ct)
    {
        var api = _api;
        if (api is null || !Process.IsRunning)
        {
            LastSelectInfo = "ядро не запущено";
            return false;
        }
        var started = Stopwatch.StartNew();
        try
        {
            using var body = new StringContent(new JsonObject { ["name"] = entryTag }.ToJsonString(), Encoding.UTF8, "application/json");
            using var reply = await api.PutAsync("proxies/" + Uri.EscapeDataString(groupTag), body, ct).ConfigureAwait(false);
            if (reply.IsSuccessStatusCode)
            {
                LastSelectInfo = $"Clash API: {groupTag} → {entryTag} за {started.ElapsedMilliseconds} мс";
                return true;
            }
            LastSelectInfo = $"Clash API: {groupTag} → {entryTag} отклонено ({(int)reply.StatusCode} {await Message(reply).ConfigureAwait(false)})";
        }
        catch (HttpRequestException e)
        {
            LastSelectInfo = "Clash API недоступен: " + e.Message;
        }
        return false;
    }

    public async Task<(string Selected, IReadOnlyList<GroupItem> Items)?> GroupAsync(string groupTag, CancellationToken ct)
    {
        var api = _api;
        if (api is null || !Process.IsRunning) return null;
        using var reply = await api.GetAsync("proxies", ct).ConfigureAwait(false);
        var proxies = JsonNode.Parse(await reply.Content.ReadAsStringAsync().ConfigureAwait(false))?["proxies"];
        if (proxies?[groupTag] is not { } group) return null;
        var items = (group["all"]?.AsArray() ?? new JsonArray())
            .Select(m => (string)m!)
            .Select(tag => new GroupItem(tag, (int?)proxies[tag]?["history"]?.AsArray().LastOrDefault()?["delay"] ?? 0))
            .ToList();
        return ((string?)group["now"] ?? "", items);
    }

    public async Task<IReadOnlyDictionary<string, int>> MeasureAsync(string? shareProxy, bool testerMode, bool pacify, bool userRequested)
    {
        await _runLock.WaitAsync().ConfigureAwait(false);
        // Работающее ядро меряет свои входы; без него — входы последней собранной конфигурации.
        var own = !Process.IsRunning;
        try
        {
            var config = (own ? null : _running) ?? _config ?? throw new InvalidOperationException("конфигурация ядра ещё не собрана");
            if (own)
            {
                // Замер без сеанса: то же ядро с теми же выходами, но без входящих — ни порта, ни TUN.
                var measure = JsonNode.Parse(config.Text)!.AsObject();
                measure["inbounds"] = new JsonArray();
                measure.Remove("dns");
                await RunAsync(MeasureFile, measure, CancellationToken.None).ConfigureAwait(false);
            }
            // По запросу человека ждём дольше, чем при фоновой проверке.
            var timeout = userRequested ? 5000 : 2000;
            if (testerMode)
                Process.Line($"замер {config.EntryTags.Count} входов: {(own ? "отдельное ядро" : "рабочее ядро")}, прокси {shareProxy ?? "не раздаётся"}, по одному: {(pacify ? "да" : "нет")}");
            var delays = new ConcurrentDictionary<string, int>();
            var errors = new ConcurrentDictionary<string, string>();
            async Task One(string tag)
            {
                var (ms, error) = await DelayAsync(tag, timeout).ConfigureAwait(false);
                delays[tag] = ms;
                if (error is not null) errors[tag] = error;
                if (testerMode) Process.Line($"замер {tag}: {(ms > 0 ? ms + " мс" : error)}");
            }
            // Бережный замер идёт по одному входу, чтобы не забивать канал рабочего сеанса.
            if (pacify)
                foreach (var tag in config.EntryTags) await One(tag).ConfigureAwait(false);
            else
                await Task.WhenAll(config.EntryTags.Select(One)).ConfigureAwait(false);
            _probeErrors = new Dictionary<string, string>(errors);
            return config.EntryTags.ToDictionary(t => t, t => delays[t]);
        }
        finally
        {
            if (own) Stop();
            _runLock.Release();
        }
    }

    /// <summary>Задержка выхода по Clash API (ядро меряет настоящим соединением через него) или причина, почему нет.</summary>
    async Task<(int Ms, string? Error)> DelayAsync(string tag, int timeout)
    {
        var api = _api;
        if (api is null) return (0, "ядро не запущено");
        try
        {
            using var limit = new CancellationTokenSource(timeout + 3000);
            using var reply = await api.GetAsync(
                $"proxies/{Uri.EscapeDataString(tag)}/delay?url={Uri.EscapeDataString(SingBoxConfig.TestUrl)}&timeout={timeout}",
                limit.Token).ConfigureAwait(false);
            if (reply.IsSuccessStatusCode)
            {
                var ms = (int?)JsonNode.Parse(await reply.Content.ReadAsStringAsync().ConfigureAwait(false))?["delay"] ?? 0;
                return ms > 0 ? (ms, null) : (0, "нет задержки в ответе");
            }
            return (0, reply.StatusCode == HttpStatusCode.GatewayTimeout
                ? $"нет ответа за {timeout} мс"
                : await Message(reply).ConfigureAwait(false));
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return (0, "API ядра не ответил: " + e.Message);
        }
    }

    static async Task<string> Message(HttpResponseMessage reply)
    {
        var text = await reply.Content.ReadAsStringAsync().ConfigureAwait(false);
        try
        {
            return (string?)JsonNode.Parse(text)?["message"] ?? text;
        }
        catch (System.Text.Json.JsonException)
        {
            return text;
        }
    }

    /// <summary>Поток /traffic: строка {"up","down"} в секунду, пока ядро работает.</summary>
    async Task ReadTrafficAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && Process.IsRunning && _api is { } api)
        {
            try
            {
                using var reply = await api.GetAsync("traffic", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                using var reader = new StreamReader(await reply.Content.ReadAsStreamAsync().ConfigureAwait(false));
                using var _ = ct.Register(reader.Dispose);
                while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    if (JsonNode.Parse(line) is not { } sample) continue;
                    TrafficChanged?.Invoke((long?)sample["down"] ?? 0, (long?)sample["up"] ?? 0);
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
            catch (Exception)
            {
                return;
            }
        }
    }

    public void Stop()
    {
        _traffic?.Cancel();
        _traffic = null;
        Process.Stop();
        _api?.Dispose();
        _api = null;
    }
}
