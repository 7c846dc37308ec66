/*
 * Builds the main window's shell and starts the app's services. Every page control is a readonly
 * field, created once with the form and reused when pages are shown. The constructor runs in a
 * fixed order. First it loads the settings store, logging, diagnostics, repository, supervisor,
 * update and auto-refresh services. Next it subscribes render callbacks, applies the theme, builds
 * the layout and tray menu, and then shows the first page. Only after that does it start the VPN,
 * the update loop and maintenance. The Title, Row and Wrap helpers build the small layout boxes
 * the page builders use.
 */
namespace MiveNix.Win7;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiveNix.Core;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Platform;
using MiveNix.Core.Storage;
using MiveNix.Core.Subscription;
using MiveNix.Core.Update;

public sealed partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Keyed by colour, so each distinct colour has at most one cached Icon entry.
    /// </summary>
    private readonly Dictionary<Color, Icon> _icons = new();

    /// <summary>
    /// Each about line is constructed with only its caption; no value is set here.
    /// </summary>
    private readonly AboutLine _aboutApp = new("Программа");
    private readonly AboutLine _aboutCore = new("Ядро");
    private readonly AboutLine _aboutWindows = new("Windows");
    private readonly AboutLine _aboutBits = new("Разрядность");
    private readonly AboutLine _aboutNet = new(".NET Framework");
    private readonly AboutLine _aboutAdmin = new("Права администратора");

    /// <summary>
    /// Header parts are assigned to the header and added as its children in BuildShell.
    /// </summary>
    private readonly HeaderBar _header = new();
    private readonly BrandHeader _brand = new();
    private readonly StatusPill _pill = new();
    /// <summary>
    /// Clicking this opens _themeMenu, whose three items BuildShell wires to SetTheme.
    /// </summary>
    private readonly RoundButton _themeButton = new(Glyph.Contrast) { AccessibleName = "Тема оформления" };
    private readonly ContextMenuStrip _themeMenu = new();
    private readonly ToolStripMenuItem _menuSystem = new("Как в системе");
    private readonly ToolStripMenuItem _menuLight = new("Светлая");
    private readonly ToolStripMenuItem _menuDark = new("Тёмная");
    private readonly ContextMenuStrip _trayMenu = new();
    private readonly NavPanel _nav = new();
    private readonly NavItem _navHome = new(Glyph.Home, "Главная");
    private readonly NavItem _navServers = new(Glyph.Server, "Серверы");
    private readonly NavItem _navSubs = new(Glyph.Key, "Подписки");
    private readonly NavItem _navSettings = new(Glyph.Gear, "Настройки");
    /// <summary>
    /// Starts with empty text; BuildShell puts it in the nav footer below the MadeBy control.
    /// </summary>
    private readonly TextLine _navVersion = new("", 8.25f, Tone.Muted, false, false) { Align = ContentAlignment.TopCenter, Anchor = AnchorStyles.None };
    /// <summary>
    /// Takes whatever client area the header and nav leave, because of the add order in BuildShell.
    /// </summary>
    private readonly ScrollHost _host = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The toast is a child of _host, so it lives inside the scrolling content area.
    /// </summary>
    private readonly Toast _toast = new();

    // Первый запуск
    private readonly ShieldView _setupShield = new(Ui.S(84f)) { Margin = new Padding(0, Ui.S(24f), 0, Ui.S(8f)) };
    private readonly Field _url = new("Ссылка подписки");

    // Главная
    private readonly Box _homeGrid = new() { Gap = Ui.S(14f) };
    private readonly PowerButton _big = new() { Anchor = AnchorStyles.None, AccessibleName = "Подключить" };
    private readonly TextLine _status = new("", 11f, Tone.Text, true, false) { Align = ContentAlignment.TopCenter };
    private readonly TextLine _statusHint = new("", 9f, Tone.Muted, false, false) { Align = ContentAlignment.TopCenter };
    private readonly TextLine _error = new("", 9f, Tone.Bad, false, false) { Align = ContentAlignment.TopCenter };
    /// <summary>
    /// Card with the bad-tone fill and edge, holding _deadText and the two dead-state buttons.
    /// </summary>
    private readonly Box _deadCard = Box.Card(Fill.BadSoft, Edge.Bad);
    private readonly TextLine _deadText = new("", 9.5f, Tone.Bad, false, false);
    private readonly PillButton _deadSwitch = new("", Glyph.Check, ButtonKind.Primary);
    private readonly PillButton _deadRefresh = new("Обновить подписку", Glyph.Refresh);
    private readonly Box _updateCard = Box.Card(Fill.AccentSoft, Edge.Accent);
    private readonly TextLine _updateText = new("", 9.5f, Tone.Text, false, false);
    private readonly PillButton _updateButton = new("Обновить", Glyph.Download, ButtonKind.Primary);
    /// <summary>
    /// Two-column grid for the download and upload tiles.
    /// </summary>
    private readonly Box _traffic = new() { Flow = Flow.Columns, Columns = 2, Gap = Ui.S(12f) };
    private readonly TrafficTile _down = new(Glyph.Down, "Загрузка");
    private readonly TrafficTile _up = new(Glyph.Up, "Отдача");
    private readonly InfoRow _serverRow = new(Glyph.Server, true) { Caption = "Сервер", Chevron = true, AccessibleName = "Сервер" };

    // Серверы
    private readonly Segmented _route = new(("Россия напрямую", Glyph.None), ("Всё через VPN", Glyph.None));
    private readonly TextLine _routeHint = new("", 9f, Tone.Muted, false, false);
    private readonly PillButton _check = new("Проверить", Glyph.Bolt);
    private readonly TextLine _checkResult = new("", 9.5f, Tone.Text, false, false);
    private readonly TextLine _serversSubtitle = new("", 9.5f, Tone.Muted, false, false);
    private readonly PillButton _measure = new("Замерить", Glyph.Speed);
    private readonly Box _entriesCard = Box.Card(Fill.Surface, Edge.Border);
    /// <summary>
    /// Kept as a list so entry rows can be reused or removed when entries are re-rendered.
    /// </summary>
    private readonly List<ChoiceRow> _entryRows = new();
    private readonly TextLine _entriesHint = new("", 9f, Tone.Muted, false, false);

    // Подписки
    private readonly TextLine _subsSubtitle = new("", 9.5f, Tone.Muted, false, false);
    private readonly Box _profiles = new() { Gap = Ui.S(12f) };
    /// <summary>
    /// Cards keyed by string; a key can map to only one card at a time.
    /// </summary>
    private readonly Dictionary<string, ProfileCard> _profileCards = new();
    /// <summary>
    /// Set semantics: adding a key that is already present has no effect.
    /// </summary>
    private readonly HashSet<string> _refreshing = new();
    private readonly TextLine _removeHint = new("Активную подписку можно удалить только при выключенном VPN. Переключение на другую подписку переподключает VPN.", 9f, Tone.Muted, false, false);
    private readonly Box _addSection = new() { Gap = Ui.S(8f) };
    private readonly Field _addUrl = new("Ссылка подписки");

    // Настройки
    private readonly Segmented _theme = new(("Как в системе", Glyph.Contrast), ("Светлая", Glyph.Sun), ("Тёмная", Glyph.Moon));
    private readonly ToggleRow _tun = new("Все программы через VPN (TUN)", "Нужны права администратора: программа перезапустится с запросом Windows");
    private readonly ToggleRow _guard = new("Защита от утечек", "Работает в режиме TUN: пока VPN включён, программы не выходят в интернет мимо туннеля, при обрыве и перезапуске они видят «нет интернета», а не свой настоящий адрес.");
    private readonly ToggleRow _guardLan = new("Пускать локальную сеть", "Принтеры, домашний роутер, игры по локальной сети. DNS мимо туннеля закрыт всегда.");
    private readonly ToggleRow _autoStart = new("Запускать вместе с Windows", "VPN поднимется сам, если был включён при выходе");
    private readonly ToggleRow _notify = new("Напоминать о конце подписки", "За три дня до окончания срока");
    private readonly ToggleRow _tester = new("Режим тестера", "Приложение само собирает замеры входов, сбои и аномалии и отправляет отчёты разработчику. Подписки, ключи и пароли в отчёты не попадают. Выключен: только журнал и отправка по кнопке.");
    private readonly ToggleRow _autoUpdate = new("Обновлять автоматически", "Раз в час проверяет новую версию и скачивает её в фоне. Ставится сама, когда окно скрыто и VPN выключен или компьютер не трогали 10 минут, иначе — по кнопке или при следующем запуске.");
    private readonly TextLine _updateStatus = new("", 9f, Tone.Muted, false, false);
    private readonly PillButton _checkUpdate = new("Проверить обновления", Glyph.Refresh);

    // Диагностика: карточка вердикта, состав карточки, действия, справочник работ
    private readonly VerdictCard _verdict = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly Box _checks = Box.Card(Fill.Surface, Edge.Border);
    private readonly Box _doneSection = new() { Gap = Ui.S(8f) };
    private readonly Box _doneCard = Box.Card(Fill.Surface, Edge.Border);
    private readonly Box _todoSection = new() { Gap = Ui.S(8f) };
    private readonly Box _todoCard = Box.Card(Fill.Surface, Edge.Border);
    private readonly PillButton _diagSend = new("Отправить разработчику", Glyph.Send, ButtonKind.Primary);
    private readonly PillButton _diagAgain = new("Проверить ещё раз", Glyph.Refresh);
    private readonly Box _diagButtons = new() { Flow = Flow.Wrap, Gap = Ui.S(8f) };
    private readonly TextLine _diagSendHint = new("В отчёт уйдут этот вывод и журнал работы. Ссылки подписки и ключи в него не попадают.", 9f, Tone.Muted, false, false);
    private readonly Dictionary<string, CheckRow> _checkRows = new();
    /// <summary>
    /// Holds a page name in the same string form ShowPage takes ("home", "servers", "subs",
    /// "settings", "setup").
    /// </summary>
    private string _diagReturn = "home";

    // Справка
    private readonly HashSet<string> _guideOpen = new() { "button" };
    /// <summary>
    /// Each guide section keeps its header and body together under one key.
    /// </summary>
    private readonly Dictionary<string, (GuideHeader Head, Box Body)> _guideParts = new();
    private readonly TextLine _guideTunState = new("", 9f, Tone.Accent, false, false);
    private readonly TextLine _guideLeakState = new("", 9f, Tone.Accent, false, false);
    private readonly TextLine _guideShareState = new("", 9f, Tone.Accent, false, false);
    /// <summary>
    /// Page name the guide returns to, in the same form as _diagReturn; starts at "settings".
    /// </summary>
    private string _guideReturn = "settings";

    // Разведка: карточка вердикта, проверки, строки ответов, история, заметка и запуск
    private readonly VerdictCard _reconVerdict = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly Box _reconChecks = Box.Card(Fill.Surface, Edge.Border);
    private readonly Box _reconLinesSection = new() { Gap = Ui.S(8f) };
    private readonly Box _reconLines = Box.Card(Fill.Surface, Edge.Border);
    private readonly Box _reconHistory = new() { Gap = Ui.S(2f) };
    private readonly Field _reconNote = new("Город и провайдер, например: Чебоксары, Ростелеком") { Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly PillButton _reconStart = new("Начать разведку", Glyph.Globe, ButtonKind.Primary);
    private readonly TextLine _reconHint = new("Занимает до 5 минут. VPN можно не выключать: проверка идёт мимо него. В отчёт уходят сеть, провайдер и что открылось, без ссылок подписки и ключей.", 9f, Tone.Muted, false, false);
    private readonly Dictionary<string, CheckRow> _reconRows = new();
    /// <summary>
    /// Return page for the recon screen; starts at "settings" like the guide.
    /// </summary>
    private string _reconReturn = "settings";

    // Сервисы
    private readonly InfoRow _servicesRow = new(Glyph.Apps, true) { Title = "Сервисы", Chevron = true, AccessibleName = "Сервисы", Text = "Сервисы" };
    private readonly TextLine _servicesSubtitle = new("", 9.5f, Tone.Muted, false, false);
    private readonly PillButton _servicesReset = new("Сбросить", Glyph.Refresh, ButtonKind.Ghost);
    private readonly Box _servicesAll = Box.Card(Fill.AccentSoft, Edge.Accent);
    private readonly Box _servicesList = new() { Gap = Ui.S(8f) };
    private readonly Field _servicesSearch = new("Найти сервис или игру");
    // Поиск ждёт паузы в вводе
    private readonly System.Windows.Forms.Timer _servicesSearchDelay = new() { Interval = 200 };
    private string _servicesQuery = "";
    private string _servicesSig = "";
    /// <summary>
    /// Only these two groups start collapsed; every other group starts expanded.
    /// </summary>
    private readonly HashSet<string> _servicesCollapsed = new() { "games", "platforms" };
    /// <summary>
    /// The constructor overwrites this through ShowPage with "home" or "setup".
    /// </summary>
    private string _page = "home";
    /// <summary>
    /// Shown only when non-empty, by the Shown handler after the window first appears.
    /// </summary>
    private string _pendingToast = "";
    /// <summary>
    /// MinValue is earlier than any real timestamp, so the first comparison against it always sees
    /// an old sample.
    /// </summary>
    private DateTime _lastSample = DateTime.MinValue;

    public MainForm(bool minimized, string? link, string[] args)
    {
        // Must come first: the later steps read _store.Current for TUN, theme, autostart and
        // subscription state.
        _store = new SettingsStore(Program.DataDir);
        // Registered before anything else so it fires once the window is first shown, not during
        // construction.
        Shown += async (_, _) =>
        {
            // Отложенное уведомление и замер серверов после показа окна
            if (_pendingToast.Length > 0) ShowToast(_pendingToast);
            try
            {
                // A failed server measurement is only logged, and the entry list and server card
                // are left as they were.
                await _supervisor.MeasureServersAsync();
                RenderEntries();
                RenderServerCard();
            }
            catch (Exception ex) { AppLog.W("ui", "замер до сервера: " + ex.Message); }
        };
        // Logs go to a "logs" folder under the data directory.
        AppLog.Init(Path.Combine(Program.DataDir, "logs"));
        StartupLog.Write("Windows 7", Program.Version, _store.Current, $"администратор {Program.IsAdministrator()}");
        // Режим TUN возможен только с правами администратора
        var tun = _store.Current.Win7Tun && Program.IsAdministrator();
        // For example, if Win7Tun is on but the process is not elevated, tun is false and a stored
        // TunMode of true is reset to false. The store is written only when the value differs.
        if (_store.Current.TunMode != tun) _store.Update(s => s.TunMode = tun);
        _sources = Sources.Load(Path.Combine(Program.BaseDir, "sources.json"));
        _repository = new SubscriptionRepository(_store, _sources, Program.Version,
            File.Exists(Path.Combine(Program.BaseDir, "allow-insecure.txt")));
        // The callback uses _supervisor?.Note because _supervisor is assigned on the next
        // statement, so a call made before then would otherwise dereference null.
        _diag = new DiagCenter(Program.DataDir, _store, "Windows 7", Program.Version, line => _supervisor?.Note(line));
        _supervisor = new Supervisor(_store, _repository, _sources,
            new SupervisorPaths(Program.CoreExe, "", Program.DataDir, Path.Combine(Program.BaseDir, "rulesets")), _diag);
        // Последний рубеж для окна: запись о падении на диск
        Application.ThreadException += (_, e) =>
        {
            // The crash record also carries the last 150 lines of the core log.
            _diag.WriteCrash(e.Exception, "поток окна", _supervisor.CoreLogTail(150));
            _supervisor.Note("необработанная ошибка в окне: " + e.Exception.Message);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Only payloads that are Exception objects are written; anything else thrown is
            // ignored here.
            if (e.ExceptionObject is Exception ex) _diag.WriteCrash(ex, "фоновый поток", _supervisor.CoreLogTail(150));
        };
        _diag.FlushSoon();
        _updates = new UpdateService("win7", Program.Version, Program.BaseDir, Program.DataDir, "MiveNix-Win7.exe", _store, null);
        // The update service can raise Changed off the UI thread, so rendering is routed through
        // SafeInvoke.
        _updates.Changed += () => SafeInvoke(RenderUpdate);
        _autoRefresh = new SubscriptionAutoRefresh(_store, _repository, _supervisor.Note);
        _autoRefresh.Start();
        // The status, notice and guard-state events all trigger a full Render; group changes only
        // redraw the entry list and server card.
        _supervisor.StatusChanged += _ => SafeInvoke(Render);
        _supervisor.NoticeChanged += _ => SafeInvoke(Render);
        _supervisor.Guard.StateChanged += _ => SafeInvoke(Render);
        // This runs after the guard StateChanged subscription, so any state change it raises goes
        // to Render.
        _supervisor.ReconcileGuard();
        _supervisor.GroupsChanged += _ => SafeInvoke(() => { RenderEntries(); RenderServerCard(); });
        _supervisor.TrafficChanged += t => SafeInvoke(() => RenderTraffic(t));

        Text = "MiveNix";
        Font = Ui.Font(9.5f);
        // Automatic scaling is off; every size is scaled explicitly through S, which calls Ui.S.
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterScreen;
        // A 940 by 660 logical size, scaled through S; the minimum is 380 by 520.
        ClientSize = new Size(S(940f), S(660f));
        MinimumSize = new Size(S(380f), S(520f));
        // Тема ставится до раскладки: шапка и кнопки сразу берут её цвета
        Theme.Set(_store.Current.Theme);
        BackColor = Theme.Current.Bg;
        // Window and tray icons both come from IconFor with the theme's shield colour.
        Icon = IconFor(Theme.Shield);

        // Built after Theme.Set so every control takes the current theme's colours when created.
        BuildShell();
        // Blending only repaints with the new background. Changed restyles the controls and both
        // menus and then renders again, all through SafeInvoke.
        Theme.Blending += () => { BackColor = Theme.Current.Bg; Theme.Paint(this); Invalidate(true); };
        Theme.Changed += () => SafeInvoke(() =>
        {
            BackColor = Theme.Current.Bg;
            Ui.ApplyTheme(this);
            Ui.StyleMenu(_themeMenu);
            Ui.StyleMenu(_trayMenu);
            Theme.Paint(this);
            Render();
        });

        var openItem = new ToolStripMenuItem("Открыть");
        openItem.Click += (_, _) => ShowFromTray();
        _trayToggle = new ToolStripMenuItem("Подключить");
        // The same item's caption is kept in _trayToggle so the menu can reflect the connection
        // state.
        _trayToggle.Click += (_, _) => Toggle();
        var exitItem = new ToolStripMenuItem("Выход");
        exitItem.Click += async (_, _) => await ExitAsync();
        // Both guard items start hidden and are only added to the menu here.
        _trayRelease = new ToolStripMenuItem("Выпустить интернет (защита от утечек)") { Visible = false };
        _trayRelease.Click += (_, _) => { AppLog.I("ui", "защита от утечек: выпустить интернет"); _supervisor.ReleaseGuardNow(); ShowToast("Интернет выпущен. Защита включится при следующем «Подключить»."); };
        _trayPause = new ToolStripMenuItem("Пустить на минуту (вход в Wi-Fi по порталу)") { Visible = false };
        // The pause length comes from LeakGuardController.PauseSeconds.
        _trayPause.Click += (_, _) => { AppLog.I("ui", "защита от утечек: пауза на минуту"); _supervisor.Guard.Pause(LeakGuardController.PauseSeconds); };
        _trayMenu.Items.AddRange(new ToolStripItem[] { openItem, _trayToggle, _trayRelease, _trayPause, new ToolStripSeparator(), exitItem });
        Ui.StyleMenu(_trayMenu);
        // The tray icon is visible from construction, even when the window starts minimized.
        _tray = new NotifyIcon { Text = "MiveNix", Icon = IconFor(Theme.Shield), Visible = true, ContextMenuStrip = _trayMenu };
        _tray.DoubleClick += (_, _) => ShowFromTray();

        // 30 × 60 × 1000 = 1,800,000 ms, so maintenance ticks every 30 minutes on the UI thread.
        _maintenance = new Timer { Interval = 30 * 60 * 1000 };
        _maintenance.Tick += async (_, _) => await MaintenanceAsync();
        _maintenance.Start();

        // Messages for the application pass through this form's PreFilterMessage before they are
        // dispatched.
        Application.AddMessageFilter(this);
        // The autostart registration is rewritten on every launch from the saved AutoStart and
        // Win7Tun flags.
        Program.SetAutoStart(_store.Current.AutoStart, _store.Current.Win7Tun);

        // WaitForImports runs on a pool thread so it does not block the constructor.
        System.Threading.ThreadPool.QueueUserWorkItem(_ => WaitForImports());

        // Without a subscription the first-run page is shown instead of home. The link import
        // comes after the first render so it can update the visible page. ShowPage posts the setup
        // animation with BeginInvoke, which needs the window's handle.
        CreateHandle();
        // Without a subscription, the setup page is the only first page.
        ShowPage(_store.Current.HasSubscription ? "home" : "setup");
        Render();
        if (link != null) ImportFromLink(link);

        // The VPN starts only when there is a subscription and it was intended to be on.
        if (_store.Current.HasSubscription && _store.Current.IntendedOn) _supervisor.Start();
        _supervisor.WarmUpDpi();

        if (minimized)
        {
            WindowState = FormWindowState.Minimized;
            // A minimized start also hides the taskbar button, leaving only the tray icon.
            ShowInTaskbar = false;
        }
        // Startup arguments are passed on to report the outcome of a previous update.
        ReportUpdateResult(args);
        // The first callback reads window state on the UI thread through Invoke. It allows
        // installing when the window is hidden or minimized and either the VPN is off or the user
        // has been idle for at least 10 minutes. Example: minimized, VPN on, idle 4 minutes gives
        // false; idle 12 minutes gives true. The second callback applies the update with a log
        // reason that matches which condition held.
        _updates.Start(
            () => (bool)Invoke(() => (!Visible || WindowState == FormWindowState.Minimized) && (!_supervisor.IsRunning || UserIdle.Minutes() >= 10)),
            version => SafeInvoke(() => ApplyUpdateAndExitAsync(version,
                "автообновление: окно скрыто, " + (_supervisor.IsRunning ? $"компьютер не трогали {UserIdle.Minutes()} мин" : "VPN выключен"))));
        // The task is discarded on purpose: this runs one maintenance pass now instead of waiting
        // 30 minutes for the first tick.
        _ = MaintenanceAsync();

        // Seeding runs last, so the store, repository and supervisor it uses already exist.
        SeedTestSubscription();
    }

    private static int S(float value) => Ui.S(value);

    /// <summary>
    /// Adds WS_EX_COMPOSITED to the window's creation parameters, so child controls are painted
    /// together.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= NativeMethods.WS_EX_COMPOSITED; // двойная буферизация всего окна: без мерцания
            return cp;
        }
    }

    /// <summary>
    /// Downloads the build's test subscription once. It is skipped when the URL is empty or the
    /// seeded flag is set. It is marked seeded without downloading when a profile with that URL
    /// already exists.
    /// </summary>
    private void SeedTestSubscription()
    {
        var url = BuildInfo.TestSubscription;
        var settings = _store.Current;
        if (url.Length == 0 || settings.TestSubscriptionSeeded) return;
        if (SubscriptionProfiles.ByUrl(settings, url) is not null)
        {
            _store.Update(s => s.TestSubscriptionSeeded = true);
            return;
        }
        // At the profile limit it returns without setting the flag, so the next launch tries
        // again.
        if (settings.Profiles.Count >= SubscriptionProfiles.Max) return;
        // The test profile is made active only when there are no profiles at all.
        var activate = settings.Profiles.Count == 0;
        // The download runs off the UI thread. The seeded flag is set only after a successful
        // refresh, so a failure is retried on the next launch.
        Task.Run(async () =>
        {
            try
            {
                var profile = await _repository.RefreshAsync(url, System.Threading.CancellationToken.None, activate);
                _store.Update(s => s.TestSubscriptionSeeded = true);
                _supervisor.Note($"тестовая подписка добавлена: входов {profile.Entries.Count}");
                // Render goes through SafeInvoke because this continuation is not on the UI
                // thread.
                SafeInvoke(Render);
            }
            catch (Exception ex)
            {
                _supervisor.Note("тестовая подписка не скачалась, попробуем при следующем запуске: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Builds the header, the theme menu, the nav and every page, then docks them into the form.
    /// </summary>
    private void BuildShell()
    {
        _header.Dock = DockStyle.Top;
        _header.Height = S(60f);
        _header.Brand = _brand;
        _header.Pill = _pill;
        _header.ThemeButton = _themeButton;
        _header.Controls.Add(_brand);
        _header.Controls.Add(_pill);
        _header.Controls.Add(_themeButton);

        // Each tuple pairs a menu item with its mode, so each item's click handler sets its own
        // mode.
        foreach (var (item, mode) in new[] { (_menuSystem, ThemeMode.System), (_menuLight, ThemeMode.Light), (_menuDark, ThemeMode.Dark) })
        {
            item.Click += (_, _) => SetTheme(mode);
            _themeMenu.Items.Add(item);
        }
        Ui.StyleMenu(_themeMenu);
        // Aligns the menu's right edge with the button's right edge, 6 units below it. Example:
        // button 40 wide, menu 150 wide gives x = -110.
        _themeButton.Click += (_, _) => _themeMenu.Show(_themeButton,
            new Point(_themeButton.Width - _themeMenu.GetPreferredSize(Size.Empty).Width, _themeButton.Height + S(6f)));

        _nav.Dock = DockStyle.Left;
        // Nav items map to the page names ShowPage accepts; clicking one calls ShowPage with that
        // name.
        foreach (var (item, page) in new[] { (_navHome, "home"), (_navServers, "servers"), (_navSubs, "subs"), (_navSettings, "settings") })
        {
            item.Click += (_, _) => ShowPage(page);
            _nav.Items.Add(item);
            _nav.Controls.Add(item);
        }
        var madeBy = new MadeBy();
        // Footer items go into both the Footer list and the Controls collection; the list alone
        // would not make them child controls.
        _nav.Footer.Add(madeBy);
        _nav.Footer.Add(_navVersion);
        _nav.Controls.Add(madeBy);
        _nav.Controls.Add(_navVersion);

        // Every page is built up front, once; BuildGuide keeps its parts in _guideParts instead of
        // returning a page.
        _setupPage = BuildSetup();
        _homePage = BuildHome();
        _serversPage = BuildServers();
        _subsPage = BuildSubs();
        _settingsPage = BuildSettings();
        _diagPage = BuildDiag();
        _reconPage = BuildRecon();
        _servicesPage = BuildServices();
        BuildGuide();

        _host.Controls.Add(_toast);
        // Windows Forms docks in reverse order of addition. The header, added last, takes the full
        // top strip. The nav takes the left under it, and the fill host gets the rest. Changing
        // this order changes the layout.
        Controls.Add(_host);
        Controls.Add(_nav);
        Controls.Add(_header);
        // Painted once after all controls are attached, so every child gets the current theme.
        Theme.Paint(this);
    }

    private static Box Page() => new() { Gap = Ui.S(12f) };

    /// <summary>
    /// Puts the title text and an optional subtitle in a stretching column, with the optional
    /// action to the right of it. A null subtitle or action is simply left out.
    /// </summary>
    private static Box Title(string title, Control? subtitle = null, Control? action = null)
    {
        var text = new Box { Gap = Ui.S(2f), Anchor = AnchorStyles.Left | AnchorStyles.Right };
        text.Controls.Add(new TextLine(title, 16.5f, Tone.Text, false, true));
        if (subtitle != null) text.Controls.Add(subtitle);
        var row = new Box { Flow = Flow.Row, Gap = Ui.S(12f), Margin = new Padding(0, 0, 0, Ui.S(4f)) };
        row.Controls.Add(text);
        if (action != null) row.Controls.Add(action);
        return row;
    }

    /// <summary>
    /// Wrap flows controls onto new lines; Row keeps them on one line. Both use an 8-unit gap.
    /// </summary>
    private static Box Wrap(params Control[] controls)
    {
        var box = new Box { Flow = Flow.Wrap, Gap = Ui.S(8f) };
        box.Controls.AddRange(controls);
        return box;
    }

    private static Box Row(params Control[] controls)
    {
        var box = new Box { Flow = Flow.Row, Gap = Ui.S(8f) };
        box.Controls.AddRange(controls);
        return box;
    }
}
