using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Platform;
using MiveNix.Core.Recon;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;

namespace MiveNix.Core.Dpi;

/// <summary>
/// Обход DPI-блокировок (решение 0.15.0).
/// На сервере лежит подписанный модуль с приёмами, на клиенте — подбор приёма и
/// маршруты в ядро: сервисы, для которых приём нашёлся, идут напрямую с дроблением,
/// остальные — через VPN. В режиме «Всё через VPN» обход не действует.
/// Подбор приёма идёт на машине пользователя: модуль не может знать, что
/// блокируется именно там, где он, — один сервис одному провайдеру проезжает
/// без дробления, другому только дроблёнными TLS-записями.
/// </summary>
public sealed class DpiBypass
{
    /// <summary>Адрес модуля. Ключ подписи — тот же, что у обновлений: модуль обхода лежит рядом с ними.</summary>
    public const string Url = "https://modules.example/dl/dpi.json";

    public const string ModuleFileName = "dpi-module.json";
    public const string VerdictsFileName = "dpi-verdicts.json";

    /// <summary>Точка устарела: провайдер сменил уловку, и приём надо подбирать заново.</summary>
    public const long VerdictTtlMillis = 12L * 3600 * 1000;

    /// <summary>Раз в шесть часов: пользователь может не перезапускать ни приложение, ни ядро.</summary>
    public const long PeriodicRefreshMillis = 6L * 3600 * 1000;

    /// <summary>
    /// 10 × 60 × 1000 = 600 000 ms between non-forced downloads.
    /// </summary>
    public const long RefreshGapMillis = 10L * 60 * 1000;

    /// <summary>
    /// The cap applies to the total stored verdicts, not to each network separately.
    /// </summary>
    private const int MaxVerdicts = 24;
    private readonly string _dataDir;
    private readonly Func<DpiCheck, DpiFragment, double, int, DpiCheckResult>? _runner;
    private readonly object _gate = new();
    private readonly string _publicKey;
    private DpiVerdictFile _verdictFile;
    /// <summary>
    /// This holds the last parsed text and its module, possibly null, and is read and written only
    /// under _gate.
    /// </summary>
    private (string text, DpiModule module) _parsed;
    private long _lastRefresh;
    private string _announcedVersion = "";
    /// <summary>Идущий подбор: повторный запрос получает его, а не запускает второй.</summary>
    private Task<DpiVerdict?>? _checking;

    /// <summary>Модуль или подбор изменились — окно пересобирает ядро тем же rebuild-путём, что и панель. Аргументов нет.</summary>
    public event Action? Changed;

    /// <summary>
    /// Set only while DetectInternal probes. Status and DeveloperText read it to show a running
    /// selection.
    /// </summary>
    public bool Checking { get; private set; }

    /// <summary>Этап подбора — во вкладку «Отчёт». Вызывается потоком подбора: обработчик обязан сам вернуться в поток интерфейса.</summary>
    public Action<string>? Progress { get; set; }

    /// <summary>
    /// publicKey is the key used by DpiModule.Parse to verify the module's signature. The runner
    /// parameter lets the network probe be replaced.
    /// </summary>
    public DpiBypass(string dataDir, Func<DpiCheck, DpiFragment, double, int, DpiCheckResult>? runner = null,
        string publicKey = "BHlrx24bboeG9LmKdjhKclumknsMRQdn2TMeuVwkgJjj752UmIKjO31REMNMFER09aZp2Mdob/NQx4ckfmds/Ss=")
    {
        _dataDir = dataDir;
        _runner = runner;
        _publicKey = publicKey;
        _verdictFile = LoadVerdicts();
    }

    private string ModulePath => Path.Combine(_dataDir, ModuleFileName);
    private string VerdictsPath => Path.Combine(_dataDir, VerdictsFileName);

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Сохранённый модуль: офлайн и после сбоя интернета работаем по нему. Разбирается один раз на файл.</summary>
    public DpiModule? Module()
    {
        try
        {
            if (!File.Exists(ModulePath)) return null;
            var text = File.ReadAllText(ModulePath);
            lock (_gate)
                if (_parsed.text == text) return _parsed.module;
            DpiModule? module;
            try { module = DpiModule.Parse(text, _publicKey); }
            catch (Exception ex)
            {
                AppLog.W("dpi", $"сохранённый модуль DPI не читается: {ex.Message}");
                module = null;
            }
            // A null module is cached too, so a saved file that fails to parse is not re-verified
            // on every status call until its text changes.
            lock (_gate) _parsed = (text, module); // сохранённый, но битый файл не разбираем на каждый статус
            return module;
        }
        catch { return null; }
    }

    /// <summary>
    /// Скачать модуль, если пора, если принудительно или если свой недоступен.
    /// Ошибка подписи, разбора или сети не трогает сохранённый модуль: обход остаётся на прежних приёмах.
    /// </summary>
    public bool Refresh(bool force = false, int timeoutMillis = 8000)
    {
        var now = Now();
        // The stamp is taken before the download, so a failed or timed-out attempt also waits the
        // full 10 minutes. Only force skips the wait. Interlocked keeps the 64-bit read and write
        // whole when refreshes run on several threads.
        if (!force && now - Interlocked.Read(ref _lastRefresh) < RefreshGapMillis) return false;
        Interlocked.Exchange(ref _lastRefresh, now);
        var before = Module()?.Version ?? "";
        try
        {
            // The system proxy is bypassed, so the module is fetched over the direct connection.
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromMilliseconds(timeoutMillis) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MiveNix-Windows");
            using var response = http.GetAsync(Url).GetAwaiter().GetResult();
            // Ошибочный ответ не трогает сохранённый модуль: работаем по нему, а без него обход выключен.
            if (!response.IsSuccessStatusCode)
            {
                AppLog.I("dpi", $"модуль DPI на сервере не найден: ответ {(int)response.StatusCode}{(before.Length > 0 ? $", работаем по сохранённому {before}" : ", обход выключен")}");
                return false;
            }
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Parsing checks the signature before anything is written. A rejected module throws
            // here and never replaces the saved one.
            var module = DpiModule.Parse(text, _publicKey); // битый файл до записи превратился бы в исключение сюда же
            Directory.CreateDirectory(_dataDir);
            // An identical file is not rewritten, so repeated refreshes of the same version do not
            // touch the disk.
            if ((File.Exists(ModulePath) ? File.ReadAllText(ModulePath) : "") != text)
            {
                // The module is written to a temporary file first and then moved over. A crash
                // mid-write leaves the old module in place instead of a half-written one that
                // would fail its signature.
                var tmp = ModulePath + ".tmp";
                File.WriteAllText(tmp, text);
                if (File.Exists(ModulePath)) File.Replace(tmp, ModulePath, null);
                else File.Move(tmp, ModulePath);
            }
            var changed = module.Version != before;
            // The module is announced once per instance even when the version has not changed, so
            // the first refresh after start always logs what is loaded.
            if (changed || _announcedVersion != module.Version)
            {
                _announcedVersion = module.Version;
                AppLog.I("dpi", $"модуль DPI загружен: версия {module.Version}{(before.Length > 0 && changed ? $" (была {before})" : "")}, выпущен {module.Issued}, стратегии [{string.Join(", ", module.Strategies.Select(s => $"{s.Id} «{s.Label}»"))}], сервисы [{string.Join(", ", module.Services.Select(c => c.Id))}]");
            }
            // Changed fires only on a real version change. A redownloaded identical module does
            // not trigger a core rebuild.
            if (changed) Changed?.Invoke();
            return changed;
        }
        catch (CryptographicException ex)
        {
            AppLog.W("dpi", $"модуль DPI с сервера отброшен: {ex.Message}");
        }
        catch (InvalidDataException ex)
        {
            AppLog.W("dpi", $"модуль DPI с сервера отброшен: {ex.Message}");
        }
        catch (Exception ex)
        {
            AppLog.D("dpi", $"модуль DPI не скачался: {ex.GetType().Name}: {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// This runs the blocking download on the thread pool, so UI callers do not wait on the
    /// network.
    /// </summary>
    public Task<bool> RefreshAsync(bool force = false) => Task.Run(() => Refresh(force));

    // --- итоги подбора. Переживают рестарт приложения и смену ядра. ---

    private static string Key(string network, CoreKind kind) => network + "|" + kind;

    /// <summary>Годный итог для этой сети и ядра — только если модуль тот же, итог свежий и смотрит не в будущее.</summary>
    public DpiVerdict? Verdict(string network, CoreKind kind, DpiModule? module = null)
    {
        module ??= Module();
        if (module == null) return null;
        lock (_gate)
        {
            // Entries are keyed "network|kind", so each network keeps a separate result for each
            // core.
            if (!_verdictFile.Verdicts.TryGetValue(Key(network, kind), out var verdict)) return null;
            // A verdict made by another module version is void, because its strategy ids may no
            // longer exist.
            if (verdict.Module != module.Version) return null;
            // With a 12-hour TTL, a verdict stamped at 1 000 000 ms is valid up to, but not
            // including, 43 201 000 ms.
            if (Now() - verdict.CheckedAt >= VerdictTtlMillis) return null;
            // A stamp more than a minute ahead of the clock is rejected. Without this check, a
            // clock moved back would keep an old verdict alive past its TTL.
            if (verdict.CheckedAt > Now() + 60_000) return null;
            return verdict;
        }
    }

    /// <summary>Последний итог независимо от возраста и модуля — для панели. Перепроверку делает <see cref="Verdict"/>.</summary>
    public DpiVerdict? LastVerdict(string network, CoreKind kind)
    {
        lock (_gate) return _verdictFile.Verdicts.TryGetValue(Key(network, kind), out var verdict) ? verdict : null;
    }

    /// <summary>Запустить подбор, если пора: свежий итог есть, идёт подбор, модуля нет — ничего не делает.</summary>
    public Task<DpiVerdict?> EnsureAsync(CoreKind kind, bool force = false)
    {
        lock (_gate)
        {
            // Concurrent callers share the running task. Only one selection probes the network at
            // a time.
            if (_checking != null && !_checking.IsCompleted) return _checking;
            // A completed task is replaced, so its old result is never returned to a new caller.
            return _checking = Task.Run(() => DetectInternal(kind, force));
        }
    }

    private DpiVerdict? DetectInternal(CoreKind kind, bool force)
    {
        var module = Module();
        // With no module on disk, the download skips the 10-minute throttle.
        if (module == null) { Refresh(true); module = Module(); } // модуля нет — загрузить принудительно
        if (module == null)
        {
            AppLog.I("dpi", "модуля DPI нет ни на сервере, ни в кэше: обход выключен");
            return null;
        }
        string network;
        try { network = NetworkKeys.Current(); }
        catch { network = "none"; }
        if (!force)
        {
            // When not forced, a fresh verdict is returned without probing. This check comes
            // before the "none" test, so a verdict cached under "none" could still be returned.
            var verdict = Verdict(network, kind, module);
            if (verdict != null) return verdict;
        }
        if (network == "none")
        {
            AppLog.I("dpi", "подбор DPI отложен: нет сети");
            return null;
        }
        Checking = true;
        Changed?.Invoke(); // панель показывает «проверяю…»
        try
        {
            // Without an injected runner, the real checker uses the direct, non-tunnel interface.
            var runner = _runner ?? new DpiChecker(DirectNet.Find(true)).Run;
            var verdict = Select(module, kind, network, runner);
            lock (_gate)
            {
                _verdictFile.Verdicts[Key(network, kind)] = verdict;
                // Only the 24 newest verdicts are kept across all network and core pairs, counted
                // by CheckedAt. The one just added is the newest, so it always survives.
                foreach (var old in _verdictFile.Verdicts.OrderByDescending(c => c.Value.CheckedAt).Skip(MaxVerdicts).Select(c => c.Key).ToList())
                    _verdictFile.Verdicts.Remove(old);
                // Saving happens under the lock, so the file always matches the in-memory
                // dictionary.
                SaveVerdicts();
            }
            return verdict;
        }
        catch (Exception ex)
        {
            AppLog.E("dpi", "подбор DPI сорвался", ex);
            return null;
        }
        finally
        {
            // Checking is cleared and Changed fired even on failure. Otherwise the panel would
            // stay on "проверяю…".
            Checking = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Подбор приёма для каждого сервиса: от самого плавного к грубому. Первый рабочий
    /// приём побеждает, включая «бесплатный»: сначала без дробления, потом уловки
    /// от лёгкой к тяжёлой (порядок — в модуле).
    /// </summary>
    public DpiVerdict Select(DpiModule module, CoreKind kind, string network, Func<DpiCheck, DpiFragment, double, int, DpiCheckResult> runner)
    {
        var clock = Stopwatch.StartNew();
        var verdict = new DpiVerdict { Module = module.Version, Network = network, Engine = kind.ToString(), CheckedAt = Now() };
        Step($"подбор DPI: модуль {module.Version}, ядро {kind}, сеть {network}");
        // Только приёмы, которые это ядро умеет применить.
        var strategies = module.Strategies.Where(s => s.Technique(kind) != DpiTechnique.None).ToList();
        foreach (var service in module.Services)
        {
            var serviceVerdict = new DpiServiceVerdict { Id = service.Id };
            verdict.Services.Add(serviceVerdict);
            if (strategies.Count == 0)
            {
                serviceVerdict.Detail = $"в модуле нет стратегии для ядра {kind}";
                Step($"итог {service.Id}: через VPN — {serviceVerdict.Detail}");
                continue;
            }
            // QUIC checks are run only for services that prefer QUIC. TCP strategies are always
            // tested with TCP checks alone.
            var checks = service.Checks.Where(c => !c.IsQuic).ToList();
            var quicChecks = service.Checks.Where(c => c.IsQuic).ToList();
            // Сервис, что предпочитает QUIC, сначала пробуем напрямую по UDP 443; если
            // прошло — TCP проверяем с дроблением, а без рабочего приёма TCP идёт без дробления.
            if (service.PreferQuic && quicChecks.Count > 0)
            {
                var (quic, quicDetail) = RunChecks(service, quicChecks, "прямой QUIC", DpiFragment.None, runner, clock);
                if (quic)
                {
                    serviceVerdict.Quic = true;
                    DpiStrategy? accepted = null;
                    foreach (var strategy in strategies)
                    {
                        // With no TCP checks, no strategy is tried, and a QUIC-direct service gets
                        // TCP without fragmentation.
                        if (checks.Count == 0) break;
                        if (RunChecks(service, checks, $"TCP {strategy.Id} «{strategy.Label}»", DpiFragment.Of(strategy, kind), runner, clock).passed)
                        {
                            accepted = strategy;
                            break;
                        }
                    }
                    if (accepted != null)
                    {
                        serviceVerdict.Strategy = accepted.Id;
                        serviceVerdict.Label = accepted.Label;
                        serviceVerdict.Detail = $"напрямую по QUIC; TCP с дроблением «{accepted.Label}»";
                    }
                    else serviceVerdict.Detail = "напрямую по QUIC; TCP без дробления";
                    Step($"итог {service.Id}: {serviceVerdict.Detail}");
                    continue;
                }
                Step($"{service.Id}: прямой QUIC не прошёл ({quicDetail}) — пробуем дробление TCP");
            }
            if (checks.Count == 0)
            {
                serviceVerdict.Detail = "нет проверок TCP";
                Step($"итог {service.Id}: через VPN — {serviceVerdict.Detail}");
                continue;
            }
            var (noFragment, noFragmentDetail) = RunChecks(service, checks, "без дробления", DpiFragment.None, runner, clock);
            DpiStrategy? winner = null;
            string detail = "";
            if (noFragment)
            {
                // If TCP passes without fragmentation, the lightest record-splitting strategy is
                // still recorded, falling back to the first one. A route without a strategy would
                // be dropped for non-QUIC services.
                winner = strategies.FirstOrDefault(s => s.Technique(kind) == DpiTechnique.Record) ?? strategies[0];
                serviceVerdict.Plain = true;
            }
            else
            {
                foreach (var strategy in strategies)
                {
                    var (passed, whyNot) = RunChecks(service, checks, $"{strategy.Id} «{strategy.Label}»", DpiFragment.Of(strategy, kind), runner, clock);
                    // Only the last failing strategy's reason survives. It becomes the service's
                    // detail when nothing passes.
                    detail = whyNot;
                    if (passed) { winner = strategy; break; }
                }
            }
            if (winner != null)
            {
                serviceVerdict.Strategy = winner.Id;
                serviceVerdict.Label = winner.Label;
                serviceVerdict.Detail = noFragment ? "проходит и без дробления" : "прошла проверку";
                Step($"итог {service.Id}: напрямую по TCP, приём {winner.Id} «{winner.Label}»{(noFragment ? " (без дробления тоже проходит)" : "")}");
            }
            else
            {
                serviceVerdict.Detail = detail;
                Step($"итог {service.Id}: через VPN, обход не прошёл ({detail})");
            }
        }
        verdict.Millis = clock.ElapsedMilliseconds;
        Step($"подбор DPI занял {verdict.Millis} мс");
        return verdict;
    }

    /// <summary>
    /// Приём проходит, только если прошли все проверки сервиса. Каждая проверка —
    /// не дольше 6 с, весь подбор укладывается в 25 с: исчерпанный бюджет считается провалом.
    /// </summary>
    private (bool passed, string detail) RunChecks(DpiService service, IReadOnlyList<DpiCheck> checks, string label, DpiFragment fragment, Func<DpiCheck, DpiFragment, double, int, DpiCheckResult> runner, Stopwatch clock)
    {
        foreach (var check in checks)
        {
            var target = check.IsQuic ? $"{check.Host} (UDP 443)" : check.Host + check.Path;
            // The whole selection shares one 25-second budget. At 22 000 ms elapsed, the budget is
            // 3 000, so the next check gets 3 000 ms instead of 6 000.
            var budget = 25_000 - (int)clock.ElapsedMilliseconds;
            // Under 500 ms left counts as a failure rather than a check that could only time out.
            // Services later in the module order are the first to be cut.
            if (budget < 500)
            {
                Step($"{service.Id} · {label} · {target}: не проверено, бюджет подбора 25 с исчерпан");
                return (false, "бюджет подбора исчерпан");
            }
            // The first failed check ends the strategy. Later checks are not run.
            var result = runner(check, fragment, service.MinMbps, Math.Min(6000, budget));
            Step($"{service.Id} · {label} · {target}: {(result.Ok ? "прошла" : "не прошла")}, {result.Ms} мс, {result.Bytes} байт" + (result.Detail.Length > 0 ? ", " + result.Detail : ""));
            if (!result.Ok)
                return (false, $"{check.Host}: {result.Detail}");
        }
        return (true, "");
    }

    private void Step(string line)
    {
        AppLog.I("dpi", line);
        // Progress handlers run on the selection thread. Their exceptions are swallowed so the UI
        // cannot abort selection.
        try { Progress?.Invoke(line); }
        catch { /* отчёт не должен ронять подбор */ }
    }

    /// <summary>
    /// Маршруты обхода для ядра. <paramref name="settings"/> — снимок ДАННОГО ядра с
    /// его же выбором сервисов: один файл настроек держит две панели, и читать
    /// «выборочность» и выбор с другого ядра значит выбирать чужой профиль (0.17.0).
    /// </summary>
    public IReadOnlyList<DpiRoute> Routes(AppSettings settings, CoreKind kind, string network)
    {
        // Either switch being off yields no routes, whatever verdict is stored.
        if (!settings.DpiDirect || settings.RoutingMode == RoutingMode.TunnelAll) return Array.Empty<DpiRoute>();
        var module = Module();
        var verdict = Verdict(network, kind, module);
        if (module == null || verdict == null) return Array.Empty<DpiRoute>();
        var routes = new List<DpiRoute>();
        foreach (var serviceVerdict in verdict.Services)
        {
            // A service is routed directly only if its verdict says so. Other services stay in the
            // tunnel.
            if (!serviceVerdict.Direct) continue;
            // Any explicit user choice, direct or VPN, takes the service out of bypass routing.
            if (ServiceCatalog.Chosen(serviceVerdict.Id, settings.ServiceChoices) != ServiceRoute.FollowGame) continue;
            var service = module.Service(serviceVerdict.Id);
            // A service or strategy missing from the current module is skipped rather than routed
            // with stale data.
            if (service == null) continue;
            var strategy = serviceVerdict.Strategy != null ? module.Strategy(serviceVerdict.Strategy)?.For(kind) : null;
            // A TCP-only verdict without a strategy usable by this core gets no direct route.
            if (!serviceVerdict.Quic && strategy == null) continue;
            // Each route gets its own clone of the strategy node, so changes made by the core
            // builder do not alter the cached module. Xray takes it as a profile, sing-box as
            // overrides.
            var profile = kind == CoreKind.Xray && strategy != null ? (JsonObject)strategy.DeepClone() : null;
            var overrides = kind == CoreKind.SingBox && strategy != null ? (JsonObject)strategy.DeepClone() : null;
            // QUIC по проверке доходит — QUIC не блокируется, и блокировка QUIC его
            // уронила бы. TCP-запись дробится по приёму сервиса (пустой — 0.36.0).
            routes.Add(new DpiRoute(service.Id, serviceVerdict.Strategy ?? "", service.Domains, !serviceVerdict.Quic && service.BlockQuic, profile, overrides, serviceVerdict.Quic));
        }
        return routes;
    }

    /// <summary>Отпечаток маршрута: по нему решается, нужно ли перезапускать ядро. Сюрпризов нет — только сервисы и способы дробления, что уже идут в ядро.</summary>
    public static string Signature(IEnumerable<DpiRoute> routes)
        // Пустой приём — не «нет профиля», а дерево без дробления: маршруты различал
        // бы только факт профиля, и ядро не перезапускалось бы при переходе на
        // «прямой и так доходит» и обратно (0.36.0).
        => string.Join(";", routes.Select(r => r.QuicDirect
            ? $"{r.Service}=quic{(r.Strategy.Length > 0 ? $"+{r.Strategy}" : "")}"
            : $"{r.Service}={r.Strategy}{(r.BlockQuic ? "+block" : "")}"));

    // --- статус для карточки сервиса и отчёт ---

    public DpiServiceStatus Status(string serviceId, AppSettings settings, CoreKind kind, string network)
    {
        var module = Module();
        // The order is a precedence: module, switch, routing mode, user choice, running selection,
        // then verdict. The first match decides.
        if (module?.Service(serviceId) == null) return new DpiServiceStatus(DpiPhase.NoModule, "модуль обхода ещё не загружен — через VPN");
        if (!settings.DpiDirect) return new DpiServiceStatus(DpiPhase.Off, "выключено — через VPN");
        if (settings.RoutingMode == RoutingMode.TunnelAll) return new DpiServiceStatus(DpiPhase.TunnelAll, "включено «Всё через VPN» — обход не действует");
        var chosen = ServiceCatalog.Chosen(serviceId, settings.ServiceChoices);
        if (chosen != ServiceRoute.FollowGame) return new DpiServiceStatus(DpiPhase.UserChoice, $"в списке ниже выбрано «{(chosen == ServiceRoute.Direct ? "напрямую" : "через VPN")}» — этот выбор сильнее");
        if (Checking) return new DpiServiceStatus(DpiPhase.Checking, "проверяю…");
        // Status reads the validated verdict, so an expired verdict shows as unchecked.
        var verdict = Verdict(network, kind, module)?.Services.FirstOrDefault(c => c.Id == serviceId);
        if (verdict == null) return new DpiServiceStatus(DpiPhase.Unchecked, "ещё не проверено в этой сети — пока через VPN");
        if (verdict.Quic) return new DpiServiceStatus(DpiPhase.Direct, verdict.Strategy != null ? $"напрямую по QUIC; TCP: {verdict.Label}" : "напрямую по QUIC; TCP без дробления");
        if (verdict.Strategy == null) return new DpiServiceStatus(DpiPhase.Vpn, "через VPN: обход не прошёл в этой сети");
        return new DpiServiceStatus(DpiPhase.Direct, $"напрямую, приём: {verdict.Label}");
    }

    public string ReportLine(AppSettings settings, CoreKind kind, string network)
    {
        var module = Module();
        if (module == null) return "обход DPI: модуля нет";
        // The report uses the last verdict regardless of age, and names its module when it differs
        // from the current one.
        var verdict = LastVerdict(network, kind);
        var result = verdict == null
            ? "в этой сети не проверялся"
            : string.Join(", ", verdict.Services.Select(c => c.Id + " → " + Describe(c))) + $", проверено {Age(verdict.CheckedAt)} назад" + (verdict.Module != module.Version ? $" модулем {verdict.Module}" : "");
        // The route signature is the same string used to decide core restarts, so the report shows
        // exactly what the core was given.
        var routes = Signature(Routes(settings, kind, network));
        return $"обход DPI: модуль {module.Version}, переключатель {(settings.DpiDirect ? "вкл" : "выкл")}, итог: {result}; маршрут: {(routes.Length > 0 ? routes : "нет")}";
    }

    public string DeveloperText(AppSettings settings, CoreKind kind, string network)
    {
        var lines = new List<string>();
        var module = Module();
        lines.Add(module == null ? "Модуль: нет (не скачан, обход выключен)" : $"Модуль: {module.Version}, выпущен {module.Issued}; стратегии: {string.Join(", ", module.Strategies.Select(s => s.Label))}");
        lines.Add($"Сеть: {network}, ядро {kind}");
        if (Checking) lines.Add("Подбор идёт…");
        var verdict = LastVerdict(network, kind);
        if (verdict == null) lines.Add("Подбор в этой сети ещё не проводился");
        else
        {
            // "(устарел)" marks a verdict from another module version, which Routes ignores.
            lines.Add($"Последний подбор: {Age(verdict.CheckedAt)} назад, {verdict.Millis} мс, модуль {verdict.Module}" + (module != null && verdict.Module != module.Version ? " (устарел)" : ""));
            foreach (var service in verdict.Services)
                lines.Add(service.Quic
                    ? $"  {service.Id}: напрямую по QUIC" + (service.Strategy != null ? $", TCP с дроблением «{service.Label}»" : ", TCP без дробления")
                    : service.Strategy != null ? $"  {service.Id}: напрямую по TCP, приём «{service.Label}»" + (service.Plain ? ", без дробления тоже проходит" : "") : $"  {service.Id}: через VPN — {service.Detail}");
        }
        var routes = Routes(settings, kind, network);
        lines.Add("Маршрут в ядре: " + (routes.Count > 0 ? Signature(routes) : "нет"));
        return string.Join(Environment.NewLine, lines);
    }

    private static string Describe(DpiServiceVerdict c) => c.Quic
        ? "напрямую по QUIC" + (c.Strategy != null ? $", TCP {c.Strategy}" : ", TCP без дробления")
        : c.Strategy == null ? "через VPN" : "напрямую, " + c.Strategy + (c.Plain ? " (и без дробления)" : "");

    private static string Age(long stamp)
    {
        // A stamp in the future clamps to 0. 135 minutes prints as "2 ч 15 мин".
        var minutes = Math.Max(0L, (Now() - stamp) / 60_000);
        return minutes >= 60 ? $"{minutes / 60} ч {minutes % 60} мин" : $"{minutes} мин";
    }

    private DpiVerdictFile LoadVerdicts()
    {
        try
        {
            // JSON "null" deserializes to null and is replaced by an empty file.
            if (File.Exists(VerdictsPath))
                return JsonSerializer.Deserialize<DpiVerdictFile>(File.ReadAllText(VerdictsPath)) ?? new DpiVerdictFile();
        }
        catch { /* повреждённый файл итогов: начинается свежий подбор, обхода не ломает */ }
        return new DpiVerdictFile();
    }

    private void SaveVerdicts()
    {
        try
        {
            Directory.CreateDirectory(_dataDir);
            // The temporary file keeps a partly written verdict file from replacing a good one.
            var tmp = VerdictsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_verdictFile, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            if (File.Exists(VerdictsPath)) File.Replace(tmp, VerdictsPath, null);
            else File.Move(tmp, VerdictsPath);
        }
        catch (Exception ex)
        {
            AppLog.W("dpi", $"итог подбора не сохранён: {ex.Message}");
        }
    }
}
