/*
 * Partial-class helpers for the supervisor that measure entries, build the core configuration,
 * keep and restore the system proxy, watch for network changes and write status, health and
 * session lines to the log. Measurements refresh the entry list, ask the current engine for delays
 * and log them through LogProbe. BuildConfig orders entries with the per-network memory and picks
 * the active one. It also writes back _entries, _currentEntry and _dpiSignature, which later
 * summaries and health lines read. Timers and deadlines use NowUnix milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Dpi;
using MiveNix.Core.Model;
using MiveNix.Core.Planner;
using MiveNix.Core.Platform;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;

namespace MiveNix.Core;

/// <summary>
/// Жизненный цикл всего приложения: подтянуть список, достроить конфиг,
/// запустить ядро, измерить входы, выбрать миром лучший, держать,
/// отслеживать смену сети.
/// </summary>
public sealed partial class Supervisor : IAsyncDisposable
{
    /// <summary>Задержки замеренных входов.</summary>
    public IReadOnlyDictionary<string, int>? ServerPings
    {
        get => _serverPings;
        private set => _serverPings = value;
    }

    /// <summary>
    /// Refreshes entries with the session token, then measures with tester mode off. It stores the
    /// raw delays in ServerPings and returns them. Unlike MeasureAsync, it does not call
    /// RememberMeasurement. _engine must already be set.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> MeasureServersAsync()
    {
        _entries = await FetchEntriesAsync(SessionToken());
        var started = Stopwatch.StartNew();
        var pings = await _engine!.MeasureAsync(
            shareProxy: ShareProxyAddress(), testerMode: false, pacify: Pacify(), userRequested: true);
        LogProbe(pings, _engine, started, "замер");
        return ServerPings = pings;
    }

    /// <summary>
    /// A delay above zero prints as milliseconds; zero or less prints as no response, plus the
    /// engine's probe error when one is non-empty. For example, {a:120, b:0} with error "timeout"
    /// for b gives "a = 120 мс; b = нет ответа (timeout)".
    /// </summary>
    static void LogProbe(IReadOnlyDictionary<string, int> pings, ICoreEngine core, Stopwatch started, string trigger)
    {
        var errors = core.ProbeErrors;
        var text = string.Join("; ", pings.Select(
            p => $"{AppLog.Entry(p.Key)} = {(p.Value > 0 ? p.Value + " мс" : "нет ответа" + (errors.TryGetValue(p.Key, out var e) && e.Length > 0 ? $" ({e})" : ""))}"));
        AppLog.I("measure", $"замер ({trigger}) за {started.ElapsedMilliseconds} мс: {text}");
    }

    /// <summary>
    /// Same flow as MeasureServersAsync, but it honours the stored tester mode and records the
    /// result. It returns the rebuilt Groups rather than the raw delays, and puts trigger into the
    /// log line.
    /// </summary>
    public async Task<IReadOnlyList<GroupStatus>> MeasureAsync(
        CancellationToken ct, string trigger = "по запросу")
    {
        _entries = await FetchEntriesAsync(ct);
        var started = Stopwatch.StartNew();
        var latest = await _engine!.MeasureAsync(
            ShareProxyAddress(), _store.Current.TesterMode, Pacify(), userRequested: true);
        RememberMeasurement(latest);
        LogProbe(latest, _engine, started, trigger);
        return Groups;
    }

    bool Sensitive => _store.Current.SensitiveAi;

    public string? PinnedEntryTag
    {
        get
        {
            var tag = _store.Current.PinnedEntryTag;
            // An empty stored tag is reported as no pin.
            return string.IsNullOrEmpty(tag) ? null : tag;
        }
    }

    /// <summary>
    /// Get-or-create: the first lookup for a network key adds a fresh NetworkMemory to the passed
    /// settings, so the caller's settings object is changed.
    /// </summary>
    static NetworkMemory MemoryFor(AppSettings s)
    {
        if (!s.Memory.TryGetValue(MemoryKey(s), out var memory))
            s.Memory[MemoryKey(s)] = memory = new();
        return memory;
    }


    CoreConfig BuildConfig(IReadOnlyList<Entry> entries, string? preferred)
    {
        var memory = _store.Current.Memory.GetValueOrDefault(_network);
        // ordered must not be empty, because ordered[0] is the last fallback when neither the pin
        // nor preferred is among the entries.
        var ordered = EntryPlanner.Order(entries, memory, NowUnix());
        var settings = _store.Current;
        var pinned = !string.IsNullOrEmpty(settings.PinnedEntryTag) &&
                     ordered.Any(e => e.Tag == settings.PinnedEntryTag)
            ? settings.PinnedEntryTag
            : null;
        // Закрепление побеждает «последний живой»: иначе первый же необученный
        // проход вернул бы трафик на нем.
        var chosen = pinned
                     ?? (preferred is not null && ordered.Any(e => e.Tag == preferred)
                         ? preferred
                         : ordered[0].Tag);
        // TunnelAll takes the user's direct and proxy lists unchanged; other modes merge in the
        // selected service choices.
        var (direct, proxy) =
            settings.RoutingMode == RoutingMode.TunnelAll
                ? (settings.CustomDirect, settings.CustomProxy)
                : ServiceCatalog.Apply(settings.CustomDirect, settings.CustomProxy, settings.ServiceChoices);
        var (tcpRoutes, udpRoutes, matched) = ServiceCatalog.ProcessRoutes(settings.ServiceChoices);
        // With the DPI kill switch set, no bypass routes are passed to the engine.
        var dpi = _dpiKill ? [] : Dpi.Routes(settings, _engine!.Kind, _network);
        var engineSettings = new EngineSettings(
            settings.RoutingMode, settings.TunMode, _mixedPort, _apiPort,
            _apiSecret, _paths.DataDir, _paths.RuleSetDir,
            [..ordered.Select(e => e.Tag)], chosen,
            settings.TesterMode ? "info" : "warn",
            direct, proxy, _remoteDns, settings.LanShare ? settings.LanSharePort : 0,
            tcpRoutes, udpRoutes, matched, dpi);
        // When several entries share a short description, the label maps to the first one's tag.
        AppLog.EntryLabels = entries
            .GroupBy(e => e.ShortDescription())
            .ToDictionary(g => g.Key, g => g.First().Tag);
        var config = _engine.Build(entries, engineSettings);
        var signature = DpiBypass.Signature(dpi);
        // Logs when the route set changed or is non-empty, so an unchanged empty set is not
        // repeated.
        if (signature != _dpiSignature || dpi.Count > 0)
        {
            AppLog.I("dpi", dpi.Count == 0
                ? "маршрут обхода DPI: нет, всё по обычным правилам"
                : "маршрут обхода DPI: " + string.Join("; ", dpi.Select(d => d.ToString()))
                  + $", ядро {_engine.Kind}");
        }
        _dpiSignature = signature;
        // The engine may drop entries it cannot use; only accepted ones are kept, still in planner
        // order.
        _entries = [..ordered.Where(e => config.EntryTags.Contains(e.Tag))];
        // If the chosen tag was dropped, the first accepted tag becomes current.
        _currentEntry = config.EntryTags.Contains(chosen) ? chosen : config.EntryTags[0];
        return config;
    }

    string SessionSummary()
    {
        var settings = _store.Current;
        var pings = CurrentPings();
        // Delay comes from the primary group; 0 means unmeasured and is left out of the text.
        var delay = _currentEntry is not null && pings.TryGetValue(_currentEntry, out var ms) ? ms : 0;
        var coreInfo = "";
        // Core details are best effort; any failure while reading the process leaves them empty.
        try
        {
            var core = _engine;
            if (core is not null && core.Process.IsRunning)
            {
                using var process = Process.GetProcessById(core.Process.Pid.GetValueOrDefault());
                coreInfo = $", ядро {core.Name} процесс {process.Id}, память ядра {process.WorkingSet64 / 1048576} МБ";
            }
        }
        catch
        {
        }
        return $"сеанс: режим {settings.RoutingMode}, TUN {YesNo(settings.TunMode)}, вход {AppLog.Entry(_currentEntry)}{(delay > 0 ? $", задержка {delay} мс" : "")}, "
               + "закреплён " + YesNo(!string.IsNullOrEmpty(settings.PinnedEntryTag))
               + ", чувствительные нейросети " + YesNo(Sensitive)
               + ", раздача по сети " + YesNo(settings.LanShare) + ", "
               + $"трафик ↓{_sessionDownBytes / 1024} КБ ↑{_sessionUpBytes / 1024} КБ{coreInfo}{(_noNet ? ", у сети нет интернета" : "")}{(_serverDown ? ", сервер сообщил о сбое пути за входом" : "")}";
    }

    /// <summary>
    /// Allows one refresh task at a time; a call made while one is still running is dropped, not
    /// queued, and its reason is lost. The task is not awaited.
    /// </summary>
    void StartSubscriptionPass(string reason)
    {
        var running = _subscriptionRefresh;
        if (running is not null && !running.IsCompleted)
            return;
        _subscriptionRefresh = Task.Run(() => RefreshSubscriptionAsync(reason));
    }

    IReadOnlyDictionary<string, int> CurrentPings()
    {
        // Prefers the primary group, else the first; with no groups the result is an empty map.
        var group = Groups.FirstOrDefault(g => g.IsPrimary) ?? Groups.FirstOrDefault();
        return group?.Items.ToDictionary(i => i.Tag, i => i.DelayMs) ?? new Dictionary<string, int>();
    }

    /// <summary>
    /// App and core private memory in bytes; each part is read separately, and a part that fails or
    /// has no core pid adds 0.
    /// </summary>
    long TotalPrivateMemory()
    {
        long total = 0;
        try
        {
            using var self = Process.GetCurrentProcess();
            total += self.PrivateMemorySize64;
        }
        catch
        {
        }
        try
        {
            var pid = (_engine?.Process.Pid).GetValueOrDefault();
            if (pid > 0)
            {
                using var core = Process.GetProcessById(pid);
                total += core.PrivateMemorySize64;
            }
        }
        catch
        {
        }
        return total;
    }

    /// <summary>
    /// Stable partition: entries without AvoidFirst come first, and the index keeps input order in
    /// each half. [A(avoid), B, C(avoid), D] becomes [B, D, A, C].
    /// </summary>
    static List<Entry> ByMemory(IEnumerable<Entry> servers)
    {
        return [.. servers
            .Select((p, i) => (p, i))
            .OrderBy(t => t.p.AvoidFirst ? 1 : 0)
            .ThenBy(t => t.i)
            .Select(t => t.p)];
    }

    void LogSwitch(string? from, string to, string reason, ICoreEngine engine, Stopwatch started)
    {
        // Starts the switch cooldown: it lasts until now plus SwitchCooldownMs.
        _switchHoldUntil = NowUnix() + SwitchCooldownMs;
        Note($"переключение: {AppLog.Entry(from)} → {AppLog.Entry(to)}; причина: {reason}; путь: {(engine.LastSelectInfo.Length > 0 ? engine.LastSelectInfo : "—")}; всего {started.ElapsedMilliseconds} мс");
    }

    void CheckNetwork()
    {
        string key;
        try
        {
            // If the key cannot be read, the check is skipped and the known network stays.
            key = NetworkKeys.Current();
        }
        catch
        {
            return;
        }
        if (key == _network)
            return;
        Note("сеть сменилась: " + _network + " → " + key);
        // Called before _network is overwritten so the watcher gets both the old and the new key.
        _testerWatch.OnNetworkChanged(_network, key);
        _network = key;
        _dpiNetwork = key;
        if (_store.Current.DpiDirect && _engine is { } core)
        {
            var kind = core.Kind;
            // Reprobes DPI in the background for the engine kind captured now, not for whatever
            // engine is current when the task runs.
            Task.Run(() => ReprobeDpiAsync(kind));
        }
    }

    static int ThreadCount()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            return self.Threads.Count;
        }
        catch
        {
            return 0;
        }
    }

    void LogHealth()
    {
        // Throttled to one line per 300000 ms (five minutes). The next deadline is set before any
        // data is gathered, so a failing read does not cause a retry.
        if (NowUnix() < _nextHealthAt)
            return;
        _nextHealthAt = NowUnix() + 300000;
        // Picks the first item, across all groups, that IsActiveItem accepts; with no current
        // entry there is no item and the delay shows as unmeasured.
        var item = _currentEntry is not null
            ? Groups.SelectMany(g => g.Items).FirstOrDefault(IsActiveItem)
            : null;
        var delay = item?.DelayMs ?? 0;
        long appMb = 0;
        long coreMb = 0;
        try
        {
            using var self = Process.GetCurrentProcess();
            appMb = self.PrivateMemorySize64 / 1048576;
        }
        catch
        {
        }
        try
        {
            var pid = (_engine?.Process.Pid).GetValueOrDefault();
            if (pid > 0)
            {
                using var core = Process.GetProcessById(pid);
                coreMb = core.PrivateMemorySize64 / 1048576;
            }
        }
        catch
        {
        }
        var state = $"состояние: вход {AppLog.Entry(_currentEntry)}, задержка {(delay > 0 ? delay + " мс" : "нет замера")}, за сеанс ↓{_sessionDownBytes / 1024} КБ ↑{_sessionUpBytes / 1024} КБ, ";
        // The start count is summed over every engine in _engines, not just the current one.
        Note(state + $"память приложения {appMb} МБ (куча .NET {GC.GetTotalMemory(false) / 1048576} МБ, потоков {ThreadCount()}), ядра {coreMb} МБ, процесс ядра {(_engine?.Process.Pid).GetValueOrDefault()}, запусков ядра {_engines.Values.Sum(c => c.StartCount)}");
    }

    void ApplySystemProxy()
    {
        // Nothing is changed in TUN mode or when the app is told not to manage the system proxy.
        if (_store.Current.TunMode || !_store.Current.ManageSystemProxy)
            return;
        // Snapshot the user's proxy only once; a second apply while already set would capture our
        // own loopback address and lose the user's real setting.
        _proxySnapshot ??= SystemProxy.Read();
        SystemProxy.Set("127.0.0.1", _mixedPort);
    }

    void RestoreSystemProxy()
    {
        // The snapshot is cleared before use, so a second restore does nothing.
        var saved = _proxySnapshot;
        _proxySnapshot = null;
        if (saved is null)
            return;
        // Clear rather than restore when the saved setting already pointed at our own loopback
        // port: that snapshot was taken while this app's proxy was still set, so restoring it
        // would leave the system pointing at a dead local port. Another local proxy is restored.
        if (saved.Enabled && saved.Server == $"127.0.0.1:{_mixedPort}" && SystemProxy.PointsTo(_mixedPort))
        {
            SystemProxy.Clear();
            return;
        }
        SystemProxy.Restore(saved);
    }

    void StopCore()
    {
        _engine?.Stop();
        // Empty groups and zero traffic replace the values from the stopped core.
        Groups = [];
        Traffic = new TrafficSample(0, 0);
    }

    void SetStatus(ServiceStatus status)
    {
        // Logs only on change, but StatusChanged is raised on every call, even for the same
        // status.
        if (!Equals(Status, status))
            AppLog.I("status", Describe(status));
        Status = status;
        StatusChanged?.Invoke(status);
    }

    static string Describe(ServiceStatus status) => status switch
    {
        ServiceStatus.Off => "выключено",
        ServiceStatus.Connecting => "подключаемся",
        ServiceStatus.Connected connected => "работает, вход " + AppLog.Entry(connected.EntryTag),
        ServiceStatus.Reconnecting reconnecting => $"переподключение, попытка {reconnecting.Attempt}: {reconnecting.Reason}",
        ServiceStatus.Failed failed => "не удалось подключиться: " + failed.Message,
        _ => status.ToString(),
    };

    void SetNotice(string notice)
    {
        LastNotice = notice;
        // An empty notice clears LastNotice and raises the event without writing to the log.
        if (notice.Length > 0)
            Note(notice);
        NoticeChanged?.Invoke(notice);
    }

    static int FreePort()
    {
        // Port 0 makes the OS choose a free loopback port. After Stop nothing holds it, so it is
        // only known to be free at the time of the check.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Milliseconds since the Unix epoch (UTC); _switchHoldUntil and _nextHealthAt are in these
    /// units.
    /// </summary>
    static long NowUnix() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
