using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Dpi;
using MiveNix.Core.Model;
using MiveNix.Core.Planner;
using MiveNix.Core.Platform;
using MiveNix.Core.Storage;
using MiveNix.Core.Subscription;

namespace MiveNix.Core;

/// <summary>
/// Подключение и наблюдение: запуск ядра с собранной конфигурацией, проверка интернета через
/// туннель, смена входа, когда он перестал отвечать, остановка с возвратом прокси человека.
/// </summary>
public sealed partial class Supervisor
{
    long _nextHealthAt;
    // Сеть, для которой в последний раз подбирался обход DPI.
    string _dpiNetwork = "none";
    // До этого момента вход снова не меняется (LogSwitch).
    long _switchHoldUntil;
    int _apiPort;
    string _apiSecret = "";
    // DNS за туннелем для режима TUN: публичный, через группу входов (SingBoxConfig.Dns).
    readonly string _remoteDns = "1.1.1.1";
    string _dpiSignature = "";
    volatile bool _noNet;
    volatile bool _serverDown;
    IReadOnlyDictionary<string, int>? _serverPings = new Dictionary<string, int>();
    CoreConfig? _config;
    // Следующий запуск ядра — без маршрутов обхода DPI (InjectDpiKill).
    bool _dpiKill;
    // Перехват журнала ядра на время диагностики (SetDiagInterceptAsync).
    bool? _diagIntercept;
    readonly List<string> _diagLines = [];

    /// <summary>Локальный прокси работающего ядра, 0 — ядро не работает.</summary>
    int ProxyPort => _engine?.Process.IsRunning == true ? _mixedPort : 0;

    /// <summary>Хвост журнала программы — к отчётам тестера о найденной аномалии.</summary>
    IEnumerable<string> LogTail() => AppLog.Tail(80);

    /// <summary>Токен сеанса, пока VPN включён; без сеанса — не отменяемый.</summary>
    CancellationToken SessionToken() => _cts is { IsCancellationRequested: false } cts ? cts.Token : CancellationToken.None;

    /// <summary>Адрес раздачи по сети для журнала замера, null — не раздаётся.</summary>
    string? ShareProxyAddress() => LanShareAddress is { Length: > 0 } address ? address : null;

    /// <summary>Бережный замер (по одному входу), пока через ядро идёт рабочий сеанс.</summary>
    bool Pacify() => Status is ServiceStatus.Connected;

    static string YesNo(bool value) => value ? "да" : "нет";

    /// <summary>Память входов ведётся по сети: ключ — тот же, что у наблюдения за сетью.</summary>
    static string MemoryKey(AppSettings s) => NetworkNow();

    bool IsActiveItem(GroupItem item) => item.Tag == _currentEntry;

    /// <summary>Включает VPN (Start) и ждёт первого итога подключения.</summary>
    async Task StartAsync()
    {
        Start();
        // Ждём первого итога: работает, не вышло или остановлено; дольше полуминуты не ждём.
        var waited = Stopwatch.StartNew();
        while (IsRunning && Status is not (ServiceStatus.Connected or ServiceStatus.Failed) && waited.ElapsedMilliseconds < SwitchCooldownMs)
            await Task.Delay(100).ConfigureAwait(false);
    }

    /// <summary>
    /// Останавливает наблюдение и ядро и возвращает системный прокси человека.
    /// userIntent — человек сам выключил VPN: защита от утечек снимается. Иначе (выход,
    /// перезапуск, диагностика) она остаётся, пока VPN не поднимется снова.
    /// </summary>
    public async Task StopAsync(bool userIntent = true)
    {
        var cts = _cts;
        var runner = _runner;
        cts?.Cancel();
        if (runner is not null)
        {
            try { await runner.ConfigureAwait(false); }
            catch (Exception e) { AppLog.W("supervisor", "наблюдение завершилось с ошибкой: " + e.Message); }
        }
        await _sem.WaitAsync().ConfigureAwait(false);
        try
        {
            var wasOn = _engine?.Process.IsRunning == true;
            StopCore();
            GroupsChanged?.Invoke(Groups);
            TrafficChanged?.Invoke(Traffic);
            RestoreSystemProxy();
            _mixedPort = 0;
            _noNet = _serverDown = false;
            _dpiKill = false;
            if (userIntent)
            {
                GuardCancelReapply();
                if (_guard.State != GuardState.Off) _guard.Release();
            }
            if (wasOn) Note("остановлено. " + _testerWatch.SessionSummary().Trim());
            SetStatus(new ServiceStatus.Off());
        }
        finally
        {
            _sem.Release();
        }
        if (ReferenceEquals(_cts, cts)) _cts = null;
        cts?.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(userIntent: false).ConfigureAwait(false);
        GuardCancelReapply();
        _guard.Dispose();
        _coreLog?.Dispose();
    }

    async Task RunLoopAsync()
    {
        var ct = _cts!.Token;
        var attempt = 0;
        var reason = "";
        _backoffSec = 0;
        while (!ct.IsCancellationRequested)
        {
            SetStatus(attempt == 0 ? new ServiceStatus.Connecting() : new ServiceStatus.Reconnecting(attempt, reason));
            try
            {
                await _sem.WaitAsync(ct).ConfigureAwait(false);
                try { await LaunchAsync(ct).ConfigureAwait(false); }
                finally { _sem.Release(); }
                reason = await WatchAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                // Ядро не поднялось или входов нет: повторять нечего, пока человек не вмешается.
                AppLog.E("supervisor", "подключение не удалось", e);
                _testerWatch.OnCoreFailure(e.Message);
                StopCore();
                RestoreSystemProxy();
                _mixedPort = 0;
                SetStatus(new ServiceStatus.Failed(e.Message));
                return;
            }
            // Ядро остановилось само: поднимаем снова, с растущей паузой.
            attempt++;
            _testerWatch.OnReconnect(attempt, reason);
            _backoffSec = Math.Min(Math.Max(_backoffSec * 2, 1), 30);
            SetStatus(new ServiceStatus.Reconnecting(attempt, reason));
            try { await Task.Delay(_backoffSec * 1000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Собирает конфигурацию из входов и (пере)запускает с ней ядро; вызывается под _sem.</summary>
    async Task LaunchAsync(CancellationToken ct)
    {
        _engine = Engine(EffectiveKind);
        if (_mixedPort == 0)
        {
            _network = _dpiNetwork = NetworkNow();
            _mixedPort = FreePort();
            _apiPort = FreePort();
            _apiSecret = Guid.NewGuid().ToString("N");
            _sessionDownBytes = _sessionUpBytes = 0;
            _nextPublicIpCheckAt = 0;
        }
        var entries = await SubscriptionEntriesAsync(ct).ConfigureAwait(false);
        var config = _config = BuildConfig(entries, _currentEntry);
        _dpiKill = false;
        _lastRepositoryStamp = RepositoryStamp();
        if (GuardWanted) GuardEngage();
        await _engine.StartAsync(config, ct).ConfigureAwait(false);
        _failures = 0;
        _lastEntries = entries;
        ApplySystemProxy();
        if (GuardWanted) _ = Task.Run(_guard.TunnelUp);
        Note($"ядро {_engine.Name} запущено: прокси 127.0.0.1:{_mixedPort}, входов {_entries.Count}, вход {AppLog.Entry(_currentEntry)}");
        await RefreshGroupsAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Пересобирает конфигурацию (маршруты, сервисы, раздача) и перезапускает ядро, не прерывая наблюдение.</summary>
    async Task ReloadAsync()
    {
        if (!IsRunning) return;
        await _sem.WaitAsync().ConfigureAwait(false);
        try
        {
            Note("пересборка конфигурации ядра");
            await LaunchAsync(SessionToken()).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            AppLog.W("supervisor", "пересборка не удалась: " + e.Message);
            SetNotice("Не удалось применить изменения: " + e.Message);
        }
        finally
        {
            _sem.Release();
        }
    }

    /// <summary>
    /// Наблюдение за работающим ядром. Возвращает причину, когда ядро остановилось само;
    /// смену входа, пропажу сети и сбой за сервером разбирает на месте.
    /// </summary>
    async Task<string> WatchAsync(CancellationToken ct)
    {
        var engine = _engine!;
        var probeMs = ProbeEgressMs;
        var next = 0;
        var attempt = 0;
        var tick = NowUnix();
        while (true)
        {
            await Task.Delay(next, ct).ConfigureAwait(false);
            var now = NowUnix();
            // Пауза вышла намного дольше заданной — компьютер спал: проверяем всё заново.
            if (now - tick > next + 3L * WatchTickMs)
            {
                _sleepPauseMs = now - tick - next;
                Note($"пауза {_sleepPauseMs / 1000} с (сон компьютера): проверяем заново");
                _failures = 0;
                probeMs = ProbeEgressMs;
            }
            tick = now;
            var network = _network;
            CheckNetwork();
            if (network != _network)
            {
                // Новая сеть: даём ей устояться и проверяем заново.
                _failures = 0;
                probeMs = ProbeEgressMs;
                next = SettleMs;
                continue;
            }
            LogHealth();
            _testerWatch.OnMemory(TotalPrivateMemory());
            if (!engine.Process.IsRunning)
                return "ядро остановилось: " + (engine.Process.RecentLogs().LastOrDefault() ?? "без сообщения");
            if (_lastRepositoryStamp != RepositoryStamp())
            {
                _lastRepositoryStamp = RepositoryStamp();
                if (!(_store.Current.Profile?.Entries ?? []).Select(e => e.Tag).SequenceEqual(_lastEntries.Select(e => e.Tag)))
                {
                    Note("в подписке другие входы — пересобираем конфигурацию");
                    await ReloadAsync().ConfigureAwait(false);
                }
            }

            if ((await GetAsync(ProbeUrl, _mixedPort, probeMs, ct).ConfigureAwait(false)).Ok)
            {
                attempt = 0;
                probeMs = ProbeMs;
                next = WatchTickMs;
                OnAlive();
                if (NowUnix() >= _nextPublicIpCheckAt) await CheckPublicIpAsync(ct).ConfigureAwait(false);
                continue;
            }
            if (++_failures < FailuresToSwitch)
            {
                next = ProbeMissMs;
                continue;
            }
            next = WatchTickMs;
            probeMs = ProbeMs;

            // Вход не отвечает несколько раз подряд. Сначала — есть ли интернет у самой сети.
            using (var direct = await ServerPing.DirectSocketAsync(new Uri(ProbeUrl).Host, 443, ProbeDirectMs).ConfigureAwait(false))
            {
                if (direct is null)
                {
                    if (!_noNet) _testerWatch.OnOffline(_network);
                    _noNet = true;
                    SetStatus(new ServiceStatus.Reconnecting(Math.Max(attempt, 1), NoNet));
                    continue;
                }
            }
            if (_noNet)
            {
                _noNet = false;
                _testerWatch.OnOnline();
            }

            // Сервер сам сообщает, что путь за входом упал: другие входы того же сервера не помогут.
            var upstream = await ServerStatus.CheckAsync(_entries.Select(e => e.Server), ct: ct).ConfigureAwait(false);
            if (upstream == UpstreamState.Down && ++_pathFailStreak >= PathFailStreakMax)
            {
                if (!_serverDown) _testerWatch.OnServerDown();
                _serverDown = true;
                SetStatus(new ServiceStatus.Reconnecting(Math.Max(attempt, 1), ServerDownReason));
                next = PathRecoverMs;
                continue;
            }
            if (upstream != UpstreamState.Down) _pathFailStreak = 0;

            attempt++;
            if (NowUnix() < _switchHoldUntil || (_allBad && NowUnix() < _nextRetestAt))
            {
                SetStatus(new ServiceStatus.Reconnecting(attempt, _allBad ? AllServersBad : "вход не отвечает"));
                continue;
            }
            SetStatus(new ServiceStatus.Reconnecting(attempt, "вход не отвечает, ищем другой"));
            if (await SwitchAsync("вход не отвечает", ct).ConfigureAwait(false))
            {
                // Новый вход проверяем сразу, с запасом на установку соединения.
                probeMs = SwitchProbeMs;
                next = 0;
                continue;
            }
            _nextRetestAt = NowUnix() + RetestMs;
            SetStatus(new ServiceStatus.Reconnecting(attempt, _allBad ? AllServersBad : "не удалось переключить вход"));
        }
    }

    /// <summary>Туннель снова открывает интернет.</summary>
    void OnAlive()
    {
        _failures = 0;
        _pathFailStreak = 0;
        _allBad = false;
        if (_noNet)
        {
            _noNet = false;
            _testerWatch.OnOnline();
        }
        if (_serverDown)
        {
            _serverDown = false;
            _testerWatch.OnServerUp();
        }
        var tag = _currentEntry ?? "";
        if (Status is ServiceStatus.Connected connected && connected.EntryTag == tag) return;
        _store.Update(s => MemoryFor(s).RecordSuccess(tag, NowUnix()));
        _store.Update(s => s.EditHealth(s.ActiveProfileId, h => h.FailedRounds = 0));
        SetStatus(new ServiceStatus.Connected(tag));
        Note(SessionSummary());
    }

    /// <summary>
    /// Меняет вход в группе работающего ядра на первый живой по замеру. Закреплённый вход,
    /// который перестал отвечать, открепляется. false — живого нет или ядро не переключило.
    /// </summary>
    async Task<bool> SwitchAsync(string reason, CancellationToken ct)
    {
        var engine = _engine!;
        var from = _currentEntry;
        var started = Stopwatch.StartNew();
        var pings = await engine.MeasureAsync(ShareProxyAddress(), _store.Current.TesterMode, false, userRequested: false).ConfigureAwait(false);
        LogProbe(pings, engine, started, "смена входа");
        RememberMeasurement(pings);
        if (from is not null)
        {
            // Замер мог застать сервер входа живым, но интернет через него не открывается.
            _store.Update(s => MemoryFor(s).RecordFailure(from, NowUnix()));
            if (from == PinnedEntryTag)
            {
                _store.Update(s => s.PinnedEntryTag = "");
                SetNotice("Закреплённый вход перестал отвечать — закрепление снято, программа выбирает живой.");
            }
        }
        var memory = _store.Current.Memory.GetValueOrDefault(_network);
        foreach (var e in _entries)
            e.AvoidFirst = memory?.IsRecentlyDead(e.Tag, NowUnix(), BadServerWindowMs) ?? false;
        var next = EntryPlanner.Next(ByMemory(_entries), from ?? "", pings);
        if (next is null || pings.GetValueOrDefault(next.Tag) <= 0)
        {
            _allBad = true;
            _store.Update(s => s.EditHealth(s.ActiveProfileId, h => h.FailedRounds++));
            Note(AllServersBad + ": " + reason);
            StartSubscriptionPass(AllServersBad);
            return false;
        }
        if (!await engine.SelectAsync(_config!.GroupTag, next.Tag, ct).ConfigureAwait(false))
        {
            Note("вход не переключился: " + engine.LastSelectInfo);
            return false;
        }
        _allBad = false;
        _currentEntry = next.Tag;
        _failures = 0;
        LogSwitch(from, next.Tag, reason, engine, started);
        _testerWatch.OnSwitch(from, next.Tag, reason);
        await RefreshGroupsAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Закрепляет вход (null — снова автоматически). При работающем VPN вход применяется сразу,
    /// без перезапуска ядра; без VPN — при следующем подключении.
    /// </summary>
    public async Task SelectEntryAsync(string? tag, CancellationToken ct = default)
    {
        _store.Update(s => s.PinnedEntryTag = tag ?? "");
        Note(tag is null ? "вход: автоматически" : "вход закреплён: " + AppLog.Entry(tag));
        if (tag is null || tag == _currentEntry || !IsRunning || _engine is not { } engine || _config is not { } config
            || !config.EntryTags.Contains(tag))
            return;
        await _sem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var from = _currentEntry;
            var started = Stopwatch.StartNew();
            if (!await engine.SelectAsync(config.GroupTag, tag, ct).ConfigureAwait(false))
            {
                SetNotice("Вход не применился: " + engine.LastSelectInfo);
                return;
            }
            _currentEntry = tag;
            _failures = 0;
            LogSwitch(from, tag, "закреплён вручную", engine, started);
            _testerWatch.OnSwitch(from, tag, "закреплён вручную");
            if (Status is ServiceStatus.Connected) SetStatus(new ServiceStatus.Connected(tag));
            await RefreshGroupsAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _sem.Release();
        }
    }

    /// <summary>
    /// Проверка «что сломалось» сама переводит группу ядра с входа, который не открывает интернет,
    /// на живой: наблюдение берёт выбранный ядром вход себе, закрепление другого входа снимается.
    /// Статус и память сети обновит следующая удачная проверка туннеля.
    /// </summary>
    async Task FollowCoreSelectionAsync(CancellationToken ct)
    {
        if (!IsRunning) return;
        await RefreshGroupsAsync(ct).ConfigureAwait(false);
        if (Groups.FirstOrDefault(g => g.IsPrimary)?.SelectedTag is not { Length: > 0 } tag || tag == _currentEntry) return;
        _currentEntry = tag;
        if (PinnedEntryTag is not null && PinnedEntryTag != tag) _store.Update(s => s.PinnedEntryTag = "");
    }

    /// <summary>Группы ядра с выбранным входом и задержками; основная — та, через которую идёт трафик.</summary>
    async Task RefreshGroupsAsync(CancellationToken ct)
    {
        if (_engine is not { } engine || _config is not { } config) return;
        var groups = new List<GroupStatus>();
        try
        {
            foreach (var tag in new[] { config.GroupTag, config.AutoGroupTag })
                if (await engine.GroupAsync(tag, ct).ConfigureAwait(false) is { } group)
                    groups.Add(new GroupStatus(tag, group.Selected, tag == config.GroupTag, group.Items));
        }
        catch (HttpRequestException e)
        {
            AppLog.W("supervisor", "группы ядра не прочитались: " + e.Message);
            return;
        }
        Groups = groups;
        GroupsChanged?.Invoke(groups);
    }

    /// <summary>
    /// Итог замера: задержки в группы (для списка входов), память сети (не ответившие — в конец
    /// очереди на 10 минут) и тестеру.
    /// </summary>
    void RememberMeasurement(IReadOnlyDictionary<string, int> latest)
    {
        var now = NowUnix();
        _store.Update(s =>
        {
            var memory = MemoryFor(s);
            foreach (var (tag, ms) in latest)
            {
                if (ms > 0) memory.Failures.Remove(tag);
                else memory.RecordFailure(tag, now);
            }
        });
        IReadOnlyList<GroupItem> Merge(IEnumerable<GroupItem> items)
            => [.. items.Select(i => latest.TryGetValue(i.Tag, out var ms) ? i with { DelayMs = ms } : i)];
        Groups = Groups.Count > 0
            ? [.. Groups.Select(g => g with { Items = Merge(g.Items) })]
            : [new GroupStatus(_config?.GroupTag ?? "", _currentEntry ?? "", true, Merge(latest.Select(p => new GroupItem(p.Key, 0))))];
        GroupsChanged?.Invoke(Groups);
        if (_engine is { } engine)
            _testerWatch.OnMeasured(_entries, latest, engine.ProbeErrors, _currentEntry, "замер");
    }

    /// <summary>
    /// Входы работающего ядра; без него — входы подписки, по которым собирается конфигурация для
    /// замера на отдельно запущенном ядре.
    /// </summary>
    async Task<IReadOnlyList<Entry>> FetchEntriesAsync(CancellationToken ct)
    {
        var entries = await SubscriptionEntriesAsync(ct).ConfigureAwait(false);
        var engine = _engine ??= Engine(EffectiveKind);
        if (engine.Process.IsRunning && _entries.Count > 0) return _entries;
        if (_mixedPort == 0)
        {
            _apiPort = FreePort();
            _apiSecret = Guid.NewGuid().ToString("N");
        }
        _config = BuildConfig(entries, _currentEntry);
        return _entries;
    }

    /// <summary>Входы из сохранённой подписки, а когда её нет — скачанные заново. Входов нет совсем — исключение.</summary>
    async Task<IReadOnlyList<Entry>> SubscriptionEntriesAsync(CancellationToken ct)
    {
        var settings = _store.Current;
        var entries = settings.Profile?.Entries ?? [];
        if (entries.Count == 0 && settings.HasSubscription)
        {
            try
            {
                entries = (await _repository.RefreshAsync(settings.SubscriptionUrl, ct, false).ConfigureAwait(false)).Entries;
            }
            catch (Exception e) when (e is SubscriptionFetchException or ArgumentException or InvalidOperationException)
            {
                Note("подписка не скачалась: " + e.Message);
            }
        }
        if (entries.Count == 0) throw new InvalidOperationException(NoServersAtAll);
        return entries;
    }

    /// <summary>Скачивает рабочую подписку заново; новые входы подхватит наблюдение.</summary>
    async Task RefreshSubscriptionAsync(string reason)
    {
        var url = _store.Current.SubscriptionUrl;
        if (url.Length == 0) return;
        try
        {
            var profile = await _repository.RefreshAsync(url, SessionToken(), false).ConfigureAwait(false);
            Note($"подписка обновлена ({reason}): входов {profile.Entries.Count}");
        }
        catch (Exception e) when (e is SubscriptionFetchException or ArgumentException or InvalidOperationException or OperationCanceledException)
        {
            Note($"подписка не обновилась ({reason}): {e.Message}");
        }
    }

    /// <summary>Когда и откуда последний раз взята рабочая подписка: сменилось — пора пересобрать.</summary>
    string RepositoryStamp() => _store.Current.SubscriptionUrl + "|" + _store.Current.FetchedAtEpochMillis;

    /// <summary>После смены сети подбирает обход DPI заново и пересобирает ядро, если маршруты изменились.</summary>
    async Task ReprobeDpiAsync(CoreKind kind)
    {
        var network = _dpiNetwork;
        try
        {
            await _dpi.EnsureAsync(kind).ConfigureAwait(false);
            if (IsRunning && network == _dpiNetwork
                && DpiBypass.Signature(_dpi.Routes(_store.Current, kind, network)) != _dpiSignature)
                await ReloadAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            AppLog.W("dpi", "подбор после смены сети: " + e.Message);
        }
    }

    /// <summary>
    /// Адрес выхода через туннель: два запроса подряд, для тестера (адрес прыгает или сменился без
    /// смены входа). Следующая проверка — через минуту.
    /// </summary>
    async Task CheckPublicIpAsync(CancellationToken ct)
    {
        _nextPublicIpCheckAt = NowUnix() + PublicIpEveryMs;
        var first = await GetAsync(PublicIpUrl, _mixedPort, PublicIpTimeoutMs, ct).ConfigureAwait(false);
        if (!first.Ok)
        {
            AppLog.W("supervisor", "адрес выхода не определился: " + first.Body);
            return;
        }
        await Task.Delay(PublicIpStepMs, ct).ConfigureAwait(false);
        var second = await GetAsync(PublicIpUrl, _mixedPort, PublicIpTimeoutMs, ct).ConfigureAwait(false);
        _testerWatch.OnExitIp(first.Body.Trim(), second.Ok ? second.Body.Trim() : "", _currentEntry ?? "");
    }

    /// <summary>GET через локальный прокси ядра; Ok — ответ 2xx за timeoutMs, Body — текст ответа или ошибки.</summary>
    static async Task<(bool Ok, string Body)> GetAsync(string url, int proxyPort, int timeoutMs, CancellationToken ct)
    {
        using var handler = new HttpClientHandler { Proxy = new WebProxy("127.0.0.1", proxyPort), UseProxy = true };
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeoutMs);
        try
        {
            using var reply = await http.GetAsync(url, limit.Token).ConfigureAwait(false);
            return (reply.IsSuccessStatusCode, await reply.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (Exception e) when (e is HttpRequestException or WebException or IOException
                                  || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return (false, e is OperationCanceledException ? $"нет ответа за {timeoutMs} мс" : e.GetBaseException().Message);
        }
    }

    /// <summary>Скорость трафика работающего ядра; за сеанс копится и итог.</summary>
    void OnTraffic(ICoreEngine from, long down, long up)
    {
        if (!ReferenceEquals(from, _engine)) return;
        _sessionDownBytes += down;
        _sessionUpBytes += up;
        Traffic = new TrafficSample(down, up);
        TrafficChanged?.Invoke(Traffic);
    }

    /// <summary>Ставит защиту от утечек; не встала — пробует снова каждые 10 секунд, пока VPN включён.</summary>
    void GuardEngage()
    {
        if (_guard.Engage())
        {
            GuardCancelReapply();
            return;
        }
        _guardTimer ??= new Timer(_ =>
        {
            if (!IsRunning || !GuardWanted) { GuardCancelReapply(); return; }
            if (_guard.State == GuardState.Off && _guard.Engage())
            {
                GuardCancelReapply();
                _guard.TunnelUp();
            }
        }, null, GuardReapplyMs, GuardReapplyMs);
    }

    /// <summary>
    /// Раздача по сети: есть ли адрес в локальной сети и свободен ли порт; брандмауэр Windows
    /// открывает порт для частных сетей. Report — адрес для устройств или почему нельзя, Port — null, если нельзя.
    /// </summary>
    async Task<(string? Report, int? Port)> LanReady()
    {
        var port = _store.Current.LanSharePort;
        var host = LanShare.LocalAddress();
        if (host is null) return ("Раздача не включена: адрес компьютера в локальной сети не найден.", null);
        try
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
        }
        catch (SocketException)
        {
            return ($"Раздача не включена: порт {port} занят другой программой.", null);
        }
        await Task.Run(() =>
        {
            Netsh("advfirewall firewall delete rule name=\"MiveNix LAN\"");
            Netsh($"advfirewall firewall add rule name=\"MiveNix LAN\" dir=in action=allow protocol=TCP localport={port} profile=private");
        }).ConfigureAwait(false);
        return ($"{host}:{port}", port);
    }

    static void Netsh(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true })!;
            process.WaitForExit(10000);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.W("lan", "брандмауэр: " + e.Message);
        }
    }

    /// <summary>Прямой YouTube (обход DPI) — как он стоит в настройках.</summary>
    bool YouTubeDirect => _store.Current.DpiDirect;

    /// <summary>Соединения к нейросетям, пойманные из журнала ядра.</summary>
    AiTraffic CapturedLinks => _aiTraffic;

    /// <summary>
    /// Перехват журнала ядра на время диагностики: строки ядра копятся и по снятию (null) уходят в
    /// журнал программы рядом с итогом проверки. Повторный вызов после перезапуска ядра перехват продолжает.
    /// </summary>
    Task SetDiagInterceptAsync(bool? youTubeDirect)
    {
        List<string> caught;
        lock (_diagLines)
        {
            if (youTubeDirect is { } direct)
            {
                if (_diagIntercept is null)
                {
                    _diagLines.Clear();
                    AppLog.I("diag", "перехват журнала ядра на время диагностики, прямой YouTube " + YesNo(direct));
                }
                _diagIntercept = direct;
                return Task.CompletedTask;
            }
            if (_diagIntercept is null) return Task.CompletedTask;
            _diagIntercept = null;
            caught = [.. _diagLines];
            _diagLines.Clear();
        }
        AppLog.I("diag", $"ядро за время диагностики: строк {caught.Count}");
        foreach (var line in caught.Skip(Math.Max(0, caught.Count - 100)))
            AppLog.I("diag", "ядро: " + line);
        return Task.CompletedTask;
    }

    void CaptureDiag(string line)
    {
        lock (_diagLines)
            if (_diagIntercept is not null && _diagLines.Count < 1000) _diagLines.Add(line);
    }

    /// <summary>Процессы ядер программы сейчас: Xray и sing-box; 0 — не запущено.</summary>
    Task<(int Xray, int Core)> ClientOwners(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        int Pid(CoreKind kind) => _engines.TryGetValue(kind, out var e) ? e.Process.Pid ?? 0 : 0;
        return Task.FromResult((Pid(CoreKind.Xray), Pid(CoreKind.SingBox)));
    }

    /// <summary>
    /// Следующий запуск ядра — на входе tag (последний живой в этой сети, если есть) и без маршрутов
    /// обхода DPI: диагностика проверяет чистый туннель. Действует один раз.
    /// </summary>
    void InjectDpiKill(string? tag)
    {
        _dpiKill = true;
        if (tag is { Length: > 0 }) _currentEntry = tag;
    }
}
