/*
 * Supervisor is the one facade the interface uses. It holds the settings store, the subscription
 * repository and the paths, creates core engines on first use, and exposes commands that save a
 * setting and then reload the engine if it is running. Start marks the connection as intended,
 * makes a new cancellation source and runs RunLoopAsync on the thread pool. IsRunning reflects
 * whether that task has finished. Engine log lines go to AI traffic detection, the CoreLog event
 * and diagnostics capture. Leak guard decisions combine the stored settings with a manual-off flag
 * that only Start clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Dpi;
using MiveNix.Core.Model;
using MiveNix.Core.Platform;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;
using MiveNix.Core.Subscription;

namespace MiveNix.Core;

/// <summary>
/// Провода: подписка → движок → маршрутизация → системный прокси →
/// наблюдение со сменой входа.
/// Единственная точка, которую видит интерфейс: он подписывается на
/// события и вызывает команды, логики VPN не трогая.
/// </summary>
public sealed partial class Supervisor : IAsyncDisposable
{
    /// <summary>
    /// Timeouts and intervals, in milliseconds where the name ends in Ms, for connectivity probes,
    /// entry switching and periodic rechecks. FailuresToSwitch and PathFailStreakMax are counts,
    /// not durations.
    /// </summary>
    const string ProbeUrl = "https://www.gstatic.com/generate_204";
    const int ProbeDirectMs = 6000;
    const int ProbeMs = 2000;
    const int ProbeEgressMs = 8000;
    const int ProbeMissMs = 1000;
    const int FailuresToSwitch = 3;
    const int SettleMs = 6000;
    const int SwitchProbeMs = 8000;
    const long SwitchCooldownMs = 30000;
    const int WatchTickMs = 10000;
    const int RetestMs = 60000;
    /// <summary>
    /// Status texts shown to the user. ServerDownReason is public so code outside the class can
    /// compare against it.
    /// </summary>
    const string AllServersBad = "ни один вход не отвечает";
    const string NoServersAtAll = "Нет ни одного входа";
    const string NoNet = "нет интернета в сети, ждём";
    public const string ServerDownReason = "сервер временно недоступен, ждём";
    const int PathRecoverMs = 10000;
    const long BadServerWindowMs = 300000;
    const string PublicIpUrl = "https://api.ipify.org?format=text";
    const int PublicIpEveryMs = 60000;
    const int PublicIpTimeoutMs = 4000;
    const int PublicIpStepMs = 100;
    readonly SettingsStore _store;
    readonly SubscriptionRepository _repository;
    readonly Sources _sources;
    readonly SupervisorPaths _paths;
    [SuppressMessage("Reliability", "CA2213")] readonly RotatingLog? _coreLog;
    /// <summary>
    /// The initial and maximum count are both 1, so at most one holder passes at a time and it
    /// works as an async mutex.
    /// </summary>
    readonly SemaphoreSlim _sem = new(1, 1);
    /// <summary>
    /// Each engine is cached per kind by Engine(), so its log and traffic handlers are attached
    /// only once.
    /// </summary>
    readonly Dictionary<CoreKind, ICoreEngine> _engines = [];
    ICoreEngine? _engine;
    CancellationTokenSource? _cts;
    Task? _runner;
    IReadOnlyList<Entry> _entries = [];
    string? _currentEntry;
    /// <summary>
    /// Holds a network key. "none" is the same value NetworkNow returns when the lookup throws.
    /// </summary>
    string _network = "none";
    Task? _subscriptionRefresh;
    long _nextPublicIpCheckAt;
    long _nextRetestAt;
    readonly TesterWatch _testerWatch;
    long _sessionDownBytes;
    long _sessionUpBytes;
    bool _allBad;
    int _mixedPort;
    int _backoffSec;
    string _lastRepositoryStamp = "";
    int _failures;
    SystemProxy.Snapshot? _proxySnapshot;
    IReadOnlyList<Entry> _lastEntries = [];
    long _sleepPauseMs;
    readonly DpiBypass _dpi;
    readonly LeakGuardController _guard;

    const int GuardReapplyMs = 10_000;
    [SuppressMessage("Reliability", "CA2213")] Timer? _guardTimer;

    // пользователь вручную отпустил защиту от утечек — до следующего запуска
    // она сама не взводится.
    volatile bool _guardManualOff;

    /// <summary>
    /// Lines that AiTraffic flags as warnings go to AppLog.W and all others to AppLog.I, both under
    /// the tag "ai". Engine() feeds it every core log line.
    /// </summary>
    readonly AiTraffic _aiTraffic = new((line, warn) =>
    {
        if (warn) AppLog.W("ai", line);
        else AppLog.I("ai", line);
    }, null);

    int _pathFailStreak;
    const int PathFailStreakMax = 2;

    public Supervisor(SettingsStore store, SubscriptionRepository repository, Sources sources, SupervisorPaths paths, DiagCenter? diag = null)
    {
        _store = store;
        _repository = repository;
        _sources = sources;
        _paths = paths;
        Diag = diag;
        // The core log rotates at 10 * 1024 * 1024 = 10,485,760 bytes and keeps 5 files. If
        // creation throws, _coreLog stays null: CoreLogFiles then returns empty and CoreLogTail
        // falls back to the engine's in-memory recent logs.
        try { _coreLog = new RotatingLog(Path.Combine(paths.DataDir, "logs"), "core", 10 * 1024 * 1024, 5); }
        catch { _coreLog = null; }
        AppLog.Init(Path.Combine(paths.DataDir, "logs"));
        // The lambda asks diag for its secrets on every call, so AppLog always sees the current
        // ones rather than a copy taken at construction.
        if (diag != null) AppLog.Secrets = () => diag.SecretsNow();
        // The start count is summed across all cached engines each time the delegate runs, so
        // engines created later are included.
        _testerWatch = new(diag, Note, LogTail, () => _engines.Values.Sum(e => e.StartCount), null);
        _guard = new LeakGuardController(GuardApps, () => _store.Current.LeakGuardAllowLan, m => AppLog.I("guard", m), null);
        _dpi = new DpiBypass(paths.DataDir, null, "DPI_KEY_PLACEHOLDER");
        if (diag != null) diag.Dpi = DpiDeveloperText;
    }

    public DpiBypass Dpi => _dpi;

    static string NetworkNow()
    {
        try { return NetworkKeys.Current(); }
        catch { return "none"; }
    }

    public void WarmUpDpi()
    {
        // The refresh runs on the thread pool and is not awaited, so the caller returns at once.
        _ = Task.Run(() => _dpi.RefreshAsync());
    }

    public DpiServiceStatus DpiStatus(string serviceId = "youtube") =>
        _dpi.Status(serviceId, _store.Current, EffectiveKind, NetworkNow());

    public string DpiDeveloperText() => _dpi.DeveloperText(_store.Current, EffectiveKind, NetworkNow());

    public async Task SetDpiDirectAsync(bool on)
    {
        _store.Update(m => m.DpiDirect = on);
        try
        {
            // The DPI data is refreshed after saving the flag. A reload happens only when the
            // running engine is sing-box; otherwise only the stored setting changes.
            await Task.Run(() => _dpi.RefreshAsync()).ConfigureAwait(false);
            if (IsRunning && EffectiveKind == CoreKind.SingBox)
                await ReloadAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Both the reload error and any logging error are swallowed, so this command never
            // throws to its caller.
            try { AppLog.W("dpi", "SetDpiDirectAsync reload: " + ex.Message); } catch { }
        }
    }

    public LeakGuardController Guard => _guard;

    IReadOnlyList<string> GuardApps()
    {
        // The candidates are the xray and sing-box executables plus this process's own executable.
        // The File.Exists filter drops any that are missing, and a failing MainModule lookup just
        // leaves the process's own path out.
        var list = new List<string> { _paths.XrayExe, _paths.SingBoxExe };
        try
        {
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            if (self.MainModule?.FileName is { Length: > 0 } me) list.Add(me);
        }
        catch { }
        return [.. list.Where(File.Exists)];
    }

    /// <summary>
    /// All four conditions must hold. Setting the manual-off flag alone disables the guard until
    /// Start clears it again.
    /// </summary>
    public bool GuardWanted =>
        _store.Current.LeakGuard && _store.Current.TunMode && !_guardManualOff && LeakGuardController.Available;

    void GuardCancelReapply()
    {
        _guardTimer?.Dispose();
        _guardTimer = null;
    }

    /// <summary>Снимает защиту от утечек по просьбе пользователя; сама она
    /// больше не взводится до следующего запуска.</summary>
    public void ReleaseGuardNow()
    {
        _guardManualOff = true;
        GuardCancelReapply();
        Guard.Release();
    }

    public void ReconcileGuard()
    {
        // This only acts when the guard is already active in the system. It adopts the guard if
        // the user intends to be connected, has a subscription and GuardWanted holds, and
        // otherwise releases it. For example, with IntendedOn false an active guard is released.
        if (!Guard.IsActiveInSystem()) return;
        if (_store.Current.IntendedOn && _store.Current.HasSubscription && GuardWanted) Guard.Adopt();
        else Guard.Release();
    }

    public async Task SetGuardEnabledAsync(bool on)
    {
        _store.Update(m => m.LeakGuard = on);
    }

    public async Task DisconnectAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _store.Update(m => m.IntendedOn = false);
    }

    public DiagCenter? Diag { get; }

    public ICoreEngine Engine(CoreKind kind)
    {
        if (_engines.TryGetValue(kind, out var e)) return e;
        // Every kind other than Xray gets a sing-box engine.
        if (kind == CoreKind.Xray) e = new MiveNix.Core.Xray.XrayEngine(_paths.XrayExe, _paths.DataDir, _coreLog);
        else e = new SingBoxEngine(_paths.SingBoxExe, _paths.DataDir, _coreLog);
        e.Process.LogLine += line => _aiTraffic.Feed(line);
        e.Process.LogLine += line => { CoreLog?.Invoke(line); CaptureDiag(line); };
        e.TrafficChanged += (down, up) => OnTraffic(e, down, up);
        _engines[kind] = e;
        return e;
    }

    public CoreKind EffectiveKind
    {
        get
        {
            var k = _store.Current.Engine;
            // An Xray choice falls back to sing-box when the xray executable is missing or
            // XrayFallback is set. Any other stored kind is returned unchanged.
            if (k == CoreKind.Xray && (!File.Exists(_paths.XrayExe) || XrayFallback))
                return CoreKind.SingBox;
            return k;
        }
    }

    public bool XrayFallback { get; private set; }

    public ICoreEngine? CurrentEngine => _engine;

    public IReadOnlyList<string> CoreLogFiles() => _coreLog?.Files() ?? [];
    public IReadOnlyList<string> CoreLogTail(int lines) => _coreLog?.Tail(lines) ?? RecentCoreLogs();
    public void Note(string line) => AppLog.I("supervisor", line);

    public IReadOnlyList<ForeignItem> ScanForeign()
    {
        // The owner pid is 0 when no engine has been selected.
        var owner = _engine?.Process.Pid ?? 0;
        return ForeignVpn.Scan(owner, _mixedPort);
    }

    public ServiceStatus Status { get; private set; } = new ServiceStatus.Off();

    public IReadOnlyList<GroupStatus> Groups { get; private set; } = [];

    public TrafficSample Traffic { get; private set; } = new(0, 0);

    public string? CurrentEntryTag => _currentEntry;

    public int MixedPort => _mixedPort;

    /// <summary>
    /// The result is false when no runner has ever been started, and true only while the runner
    /// task exists and has not completed.
    /// </summary>
    public bool IsRunning => _runner is { IsCompleted: false };

    public string LastNotice { get; private set; } = "";

    public event Action<ServiceStatus>? StatusChanged;
    public event Action<string>? NoticeChanged;
    public event Action<IReadOnlyList<GroupStatus>>? GroupsChanged;
    public event Action<TrafficSample>? TrafficChanged;
    public event Action<string>? CoreLog;

    public IReadOnlyList<string> RecentCoreLogs() => _engine?.Process.RecentLogs() ?? [];

    public async Task SetServiceChoiceAsync(string id, ServiceRoute route)
    {
        // Default и FollowGame снимают выбор: ключа нет — сервис идёт как по умолчанию.
        _store.Update(m =>
        {
            // Vpn and Direct are stored under the service id as their enum names. Every other
            // route deletes the key.
            if (route is ServiceRoute.Vpn or ServiceRoute.Direct) m.ServiceChoices[id] = route.ToString();
            else m.ServiceChoices.Remove(id);
        });
        if (IsRunning) await ReloadAsync().ConfigureAwait(false);
    }

    public async Task<string> SetLanShareAsync(bool on)
    {
        string result = "";
        _store.Update(m => m.LanShare = on);
        // LAN readiness is checked only when turning sharing on while running. If no port comes
        // back, the setting is reverted and the report becomes the notice. When turning off or not
        // running, the result stays "".
        if (on && IsRunning)
        {
            var lan = await LanReady().ConfigureAwait(false);
            result = lan.Report ?? "ИНТЕРФЕЙС СЕТИ ВКЛЮЧЕН";
            if (lan.Port == null)
            {
                _store.Update(m => m.LanShare = false);
                LastNotice = lan.Report ?? LastNotice;
            }
        }
        // The reload runs whenever the supervisor is running, including after the revert above.
        if (IsRunning) await ReloadAsync().ConfigureAwait(false);
        return result;
    }

    /// <summary>Адрес для LAN-клиентов: <c>IP:порт</c>, пустая строка,
    /// когда раздача выключена или адреса нет.</summary>
    public string LanShareAddress
    {
        get
        {
            if (!_store.Current.LanShare) return "";
            var host = LanShare.LocalAddress();
            if (host is not { Length: > 0 }) return "";
            return $"{host}:{_store.Current.LanSharePort}";
        }
    }

    public Task DisableForeignAsync()
        => Task.Run(() => ForeignVpnKiller.KillAll());

    public static IReadOnlyList<DiagnosisCheck> DiagnosisPlan => DiagnosisEngine.Plan;

    public async Task<Diagnosis> DiagnoseAsync(IProgress<DiagnosisCheck>? progress, CancellationToken ct)
    {
        // The running state is captured before diagnosis so RestoreRunning can stop the engine and
        // then start it again only if it was running beforehand.
        var wasRunning = IsRunning;
        var restore = Task.CompletedTask;
        await SetDiagInterceptAsync(YouTubeDirect).ConfigureAwait(false);
        Diagnosis d;
        try
        {
            var (xrayOwnerBefore, coreOwnerBefore) = await ClientOwners(ct);
            // The probe always targets sing-box (EffectiveKind is fixed and ProbeSingBoxOnly is
            // set), whatever engine the user chose.
            d = await DiagnosisEngine.RunAsync(new DiagnosisDeps
            {
                DataDir = _paths.DataDir,
                Port = ProxyPort,
                IsRunning = IsRunning,
                GuardActive = Guard.IsActiveInSystem,
                GuardAdopted = GuardWanted,
                AiTraffic = CapturedLinks,
                Settings = _store.Current,
                EffectiveKind = CoreKind.SingBox,
                ProbeSingBoxOnly = true,
                SubState = SubState.Token(_repository.Current),
                SubUrl = _repository.Current.SubUrl,
                XrayOwnerBefore = xrayOwnerBefore,
                CoreOwnerBefore = coreOwnerBefore,
                LaunchOwner = async () =>
                {
                    await _dpi.RefreshAsync().ConfigureAwait(false);
                    // The preferred entry tag remembered for the current network, or null if none,
                    // goes to InjectDpiKill before the engine starts.
                    InjectDpiKill(_store.Current.Memory.GetValueOrDefault(_network)?.PreferredTag);
                    await StartAsync().ConfigureAwait(false);
                    // After starting, the intercept is applied again, and the owner from
                    // ClientOwners is handed back to the diagnosis engine.
                    await SetDiagInterceptAsync(YouTubeDirect).ConfigureAwait(false);
                    var (_, owner) = await ClientOwners(ct).ConfigureAwait(false);
                    return owner;
                },
                RestoreRunning = () =>
                {
                    // Awaited before the intercept is cleared, so a late restart cannot turn it on again.
                    restore = Task.Run(async () =>
                    {
                        try
                        {
                            await StopAsync(userIntent: false).ConfigureAwait(false);
                            if (!wasRunning) return;
                            await StartAsync().ConfigureAwait(false);
                            await SetDiagInterceptAsync(YouTubeDirect).ConfigureAwait(false);
                        }
                        catch { /* best-effort: never disturb the user's session */ }
                    });
                },
            }, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            // If RestoreRunning was never called, restore is still the completed task and this
            // await returns at once.
            await restore.ConfigureAwait(false);
            await SetDiagInterceptAsync(null).ConfigureAwait(false);
        }
        // This runs only after the intercept is cleared, and only when the diagnosis finished
        // without throwing.
        await FollowCoreSelectionAsync(ct).ConfigureAwait(false);
        return d;
    }

    public void Start()
    {
        // A second call while the runner is alive does nothing.
        if (IsRunning) return;
        AppLog.I("supervisor", "наблюдение запущено");
        GuardCancelReapply();
        // Start is the only place that clears the manual guard release, so any pending reapply
        // timer is dropped before the flag resets.
        _guardManualOff = false;
        SetNotice("");
        _cts = new CancellationTokenSource();
        // IntendedOn is saved before the loop starts, so the stored state already says connected
        // once the loop is running.
        _store.Update(m => m.IntendedOn = true);
        _runner = Task.Run(RunLoopAsync);
    }
}
