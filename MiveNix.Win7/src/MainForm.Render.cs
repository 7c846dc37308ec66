/*
 * Refreshes the main window from the settings store and the supervisor's status, and handles the
 * user actions that change them. Render reads both sources, sets the big button, pill, status
 * lines, tray and settings controls, then calls the section renderers: RenderEntries,
 * RenderServerCard, RenderUpdate and others. Actions such as toggling the connection, switching
 * TUN, picking or measuring entries, importing a subscription or updating change the store or
 * supervisor, then redraw through Render or the narrower RenderEntries and RenderServerCard.
 * `_loading` stays true while Render assigns control values, so handlers that check it ignore
 * those programmatic changes. Traffic samples go to RenderTraffic, which adds up per-session
 * totals that Render zeroes whenever the status is not Connected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Win32;
using MiveNix.Core;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Model;
using MiveNix.Core.Platform;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;
using MiveNix.Core.Subscription;
using MiveNix.Core.Update;

namespace MiveNix.Win7;

public sealed partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Reads `_store.Current` and `_supervisor.Status` once at the start, so every section below
    /// works from the same snapshot even if the supervisor changes state meanwhile.
    /// </summary>
    private void Render()
    {
        // Set first and cleared only on the last line. SetTun and the entry-row click handler
        // return early while it is true, so the checkbox and selection assignments below do not
        // write settings or restart the service.
        _loading = true;
        var settings = _store.Current;
        var status = _supervisor.Status;
        bool hasSubscription = settings.HasSubscription;

        // Without a subscription the setup page is forced. Once a subscription exists, only the
        // setup page is left for home, and any other open page stays as it is.
        if (!hasSubscription && _page != "setup")
            ShowPage("setup");
        if (hasSubscription && _page == "setup")
            ShowPage("home");
        // UpdateLayoutMode runs only when the nav's state disagrees with hasSubscription, not on
        // every render.
        if (Ui.IsShown(_nav) != hasSubscription)
        {
            Ui.SetShown(_nav, hasSubscription);
            UpdateLayoutMode();
        }

        var t = Theme.Current;
        var isRunning = status is not ServiceStatus.Off;
        // Connected and Failed take the good and bad palettes; Off, Connecting and Reconnecting
        // all share the accent colours.
        var (tint, fill) = status switch
        {
            ServiceStatus.Connected => (t.Good, t.GoodFill),
            ServiceStatus.Failed => (t.Bad, t.BadFill),
            _ => (t.Accent, t.AccentFill),
        };
        _big.Text = isRunning ? "Отключить" : "Подключить";
        _big.AccessibleName = _big.Text;
        // A reconnect whose reason starts with "нет интернета" (compared case-insensitively) shows
        // the waiting orb instead of the reconnecting one.
        _big.Apply(status switch
        {
            ServiceStatus.Connecting => OrbState.Connecting,
            ServiceStatus.Reconnecting r => r.Reason.StartsWith("нет интернета", StringComparison.OrdinalIgnoreCase)
                ? OrbState.Waiting : OrbState.Reconnecting,
            ServiceStatus.Connected => OrbState.Connected,
            ServiceStatus.Failed => OrbState.Failed,
            _ => OrbState.Off,
        }, tint, fill);

        // The pill turns muted grey when Off; otherwise it uses the same tint as the orb.
        _pill.Color = status is ServiceStatus.Off ? t.Muted : tint;
        _pill.Text = status switch
        {
            ServiceStatus.Connected => "Защищено",
            ServiceStatus.Connecting => "Подключаемся",
            ServiceStatus.Reconnecting => "Восстанавливаем",
            ServiceStatus.Failed => "Ошибка",
            _ => "Не защищено",
        };
        Ui.SetShown(_pill, hasSubscription);
        _header.PerformLayout();

        _status.Swap(status switch
        {
            ServiceStatus.Off => "Нажмите, чтобы подключиться",
            ServiceStatus.Connecting => "Подключаемся…",
            ServiceStatus.Connected => "Работает",
            ServiceStatus.Reconnecting r => $"Соединение потеряно, попытка {r.Attempt}: {r.Reason}",
            ServiceStatus.Failed f => "Не удалось подключиться: " + f.Message,
            _ => status.ToString(),
        });
        // Failed is coloured bad and Off muted; every other status uses normal text colour. Off
        // also gets the smaller regular font instead of semibold.
        _status.Tone = status is ServiceStatus.Failed ? Tone.Bad
            : status is ServiceStatus.Off ? Tone.Muted : Tone.Text;
        _status.TextFont = status is ServiceStatus.Off ? Ui.Font(10.5f) : Ui.Semibold(11f);

        // Баннер про защиту показывается только пока VPN НЕ работает: это строка про то, что
        // произойдёт при попытке выйти в сеть.
        var notice = _supervisor.LastNotice;
        var guard = _supervisor.Guard.State;
        // The guard counts as "up" only when it is armed and the tunnel is not connected. Only
        // then do the tray items to release or pause it appear.
        var guardUp = guard is GuardState.Armed && status is not ServiceStatus.Connected;
        _trayRelease.Visible = guardUp;
        _trayPause.Visible = guardUp;
        // Priority order: the paused-guard message, then the armed-guard message, then the
        // reconnect hint, and otherwise the supervisor's last notice. If that notice is empty, the
        // banner is hidden below.
        _statusHint.Swap(
            guard is GuardState.Paused
                ? "Защита от утечек снята на минуту: можно войти в сеть по порталу. Потом вернётся сама."
                : guardUp ? "Защита от утечек: пока VPN не восстановится, программы не видят "
                    + "интернета и не выходят с настоящим адресом. Если интернет нужен срочно, "
                    + "значок у часов → «Выпустить интернет»."
                : status is ServiceStatus.Reconnecting
                ? "Браузер не выйдет в сеть мимо туннеля, пока VPN не восстановится. "
                    + "Нажмите «Отключить», чтобы вернуть обычный интернет."
                : notice);
        // Баннеры о защите выезжают с анимацией: защита появляется и снимается на глазах.
        ShowRevealed(_statusHint, _statusHint.Text.Length > 0);

        // A stored error is shown only while the status is Off or Failed, so it disappears as soon
        // as a new connection attempt begins.
        var lastError = settings.LastError.Length > 0
            && status is ServiceStatus.Off or ServiceStatus.Failed
            ? settings.LastError : "";
        _error.Text = lastError;
        ShowRevealed(_error, lastError.Length > 0);
        ShowRevealed(_traffic, status is ServiceStatus.Connected);
        // Any status other than Connected zeroes the session totals and clears `_lastSample`. The
        // next connection then counts from zero, and RenderTraffic does not integrate across the
        // disconnected gap.
        if (status is not ServiceStatus.Connected)
        {
            _sessionDown = _sessionUp = 0;
            _lastSample = default;
            _down.Set("0 Б/с", "за сеанс 0 Б");
            _up.Set("0 Б/с", "за сеанс 0 Б");
        }

        _tray.Icon = IconFor(status switch
        {
            ServiceStatus.Connected => Theme.TrayGood,
            ServiceStatus.Connecting or ServiceStatus.Reconnecting => Theme.TrayWarn,
            ServiceStatus.Failed => Theme.TrayBad,
            _ => Theme.Shield,
        });
        // The tray tooltip and menu item treat Connecting, Reconnecting and Failed as running,
        // like the big button.
        _tray.Text = "MiveNix: " + (isRunning ? "работает" : "выключено");
        _trayToggle.Text = isRunning ? "Отключить" : "Подключить";

        RenderProfiles(settings, isRunning);
        Ui.SetShown(_removeHint, isRunning);
        // The measure button stays off while a measurement is still running.
        _measure.Enabled = !_measuring;

        RenderEntries();
        RenderServerCard();

        // Segment 1 means tunnel-all; every other routing mode selects segment 0. The hint below
        // distinguishes only RuDirectRest from everything else.
        _route.Selected = settings.RoutingMode == RoutingMode.TunnelAll ? 1 : 0;
        _routeHint.Text = settings.RoutingMode == RoutingMode.RuDirectRest
            ? "Госуслуги, банки и российские сайты работают напрямую, остальное идёт через туннель."
            : "Весь трафик идёт через туннель, включая российские сайты.";
        RenderServices();

        // Selector order is system 0, light 1, dark 2. The menu checks and the header glyph mirror
        // the same setting, and any unlisted value falls back to the system choice.
        _theme.Selected = settings.Theme switch
        {
            ThemeMode.Light => 1, ThemeMode.Dark => 2, _ => 0,
        };
        _menuSystem.Checked = settings.Theme == ThemeMode.System;
        _menuLight.Checked = settings.Theme == ThemeMode.Light;
        _menuDark.Checked = settings.Theme == ThemeMode.Dark;
        _themeButton.Glyph = settings.Theme switch
        {
            ThemeMode.Light => Glyph.Sun,
            ThemeMode.Dark => Glyph.Moon,
            _ => Glyph.Contrast,
        };
        _themeButton.Invalidate();
        _autoStart.Checked = settings.AutoStart;
        _tun.Checked = settings.Win7Tun;
        _guard.Checked = settings.LeakGuard;
        _guardLan.Checked = settings.LeakGuardAllowLan;
        _notify.Checked = settings.NotifyExpiry;
        _tester.Checked = settings.TesterMode;
        _autoUpdate.Checked = settings.AutoUpdate;

        RenderDead(settings);
        RenderUpdate();
        RenderAbout();
        // The guide is rebuilt only while it is the current page.
        if (_page == "guide")
            RenderGuide();
        _navVersion.Text = "MiveNix " + Program.Version;
        _loading = false;
    }

    /// <summary>
    /// Adds reported rates into session byte totals. Elapsed time between samples is capped at 5
    /// seconds: a sample arriving 12 s after the previous one at 1000 B/s adds 5000 bytes, not
    /// 12000. The first sample after a reset only records its time, and samples are ignored unless
    /// Connected.
    /// </summary>
    private void RenderTraffic(TrafficSample t)
    {
        if (_supervisor.Status is not ServiceStatus.Connected)
            return;
        var now = DateTime.UtcNow;
        if (_lastSample != default)
        {
            var dt = Math.Min(5, (now - _lastSample).TotalSeconds);
            _sessionDown += t.DownBps * dt;
            _sessionUp += t.UpBps * dt;
        }
        _lastSample = now;
        _down.Set(Bytes(t.DownBps) + "/с", "за сеанс " + Bytes((long)_sessionDown));
        _up.Set(Bytes(t.UpBps) + "/с", "за сеанс " + Bytes((long)_sessionUp));
    }

    /// <summary>
    /// Removes whatever Placeholder.Replace matches from the display name. If nothing is left, the
    /// untouched name is returned, so a row never gets an empty title.
    /// </summary>
    private static string EntryName(Entry e)
    {
        var plain = Placeholder.Replace(e.DisplayName, "").Trim();
        return plain.Length > 0 ? plain : e.DisplayName;
    }

    /// <summary>
    /// Builds a label from the protocol's name in upper case, then transport and security joined by
    /// "+", with empty parts dropped. Only Vless and Trojan entries carry a transport. Reality
    /// takes precedence over plain TLS, and TLS whose ALPN list contains "h3" is labelled QUIC. For
    /// example WebSocket with TLS gives "&lt;PROTOCOL&gt; · WS+TLS"; with neither transport nor TLS
    /// only the protocol name is returned.
    /// </summary>
    private static string Describe(Entry e)
    {
        var protocol = e.Protocol.ToString().ToUpperInvariant();
        var parts = new List<string>();
        var transport = e is Entry.Vless v ? v.Transport
            : e is Entry.Trojan tr ? tr.Transport : null;
        parts.Add(transport switch
        {
            Transport.WebSocket => "WS",
            Transport.Grpc => "gRPC",
            Transport.HttpUpgrade => "HTTPUpgrade",
            Transport.XHttp => "XHTTP",
            _ => "",
        });
        parts.Add(e.Tls is { Reality: not null } ? "Reality"
            : e.Tls is not null ? e.Tls.Alpn.Contains("h3") ? "QUIC" : "TLS" : "");
        var details = string.Join("+", parts.Where(x => x.Length > 0));
        return details.Length > 0 ? protocol + " · " + details : protocol;
    }

    /// <summary>
    /// Thresholds: 600 ms or more is bad, 250–599 ms is a warning, and anything lower is good. For
    /// example, 300 ms gives the warning colour.
    /// </summary>
    private static Color DelayColor(int ms) => ms >= 600 ? Theme.Current.Bad
        : ms >= 250 ? Theme.Current.Warn : Theme.Current.Good;

    /// <summary>
    /// Delays come from the group tagged "auto", or the first group if none has that tag. With no
    /// groups at all the result is an empty map, so lookups simply miss.
    /// </summary>
    private Dictionary<string, int> Delays()
    {
        var group = _supervisor.Groups.FirstOrDefault(g => g.GroupTag == "auto")
            ?? _supervisor.Groups.FirstOrDefault();
        return group?.Items.ToDictionary(i => i.Tag, i => i.DelayMs) ?? [];
    }

    /// Карточка на главной: какой вход сейчас выбран, с числом задержки.
    private void RenderServerCard()
    {
        var entries = _store.Current.Profile?.Entries ?? [];
        var pinned = _supervisor.PinnedEntryTag;
        // A pinned tag that no longer exists in the subscription is treated as not pinned.
        if (pinned is not null && entries.All(e => e.Tag != pinned))
            pinned = null;
        var running = _supervisor.Status is not ServiceStatus.Off;
        // While running, the entry actually in use wins; when off, the pinned one is shown. With
        // neither, the card reads "automatic" and shows the entry count.
        var tag = (running ? _supervisor.CurrentEntryTag : null) ?? pinned;
        var current = entries.FirstOrDefault(e => e.Tag == tag);
        _serverRow.Refresh(
            current is null ? "Автоматически" : EntryName(current),
            current is null ? $"Входов в подписке: {entries.Count} · выбор по задержке"
            : pinned is not null ? "Закреплён вручную · " + Describe(current)
            : "Выбран автоматически · " + Describe(current));
        // The delay chip appears only when Connected and a positive delay is known; a missing or
        // zero delay leaves it blank.
        var delay = current is not null
            && Delays().TryGetValue(current.Tag, out var d) ? d : 0;
        var shown = _supervisor.Status is ServiceStatus.Connected && delay > 0;
        _serverRow.ChipText = shown ? $"{delay} мс" : "";
        _serverRow.ChipColor = shown ? DelayColor(delay) : default;
        _serverRow.Invalidate();
    }

    /// <summary>
    /// Row 0 is always the automatic choice, and rows 1..N follow the subscription entries in
    /// order, so entries.Count + 1 rows are needed. Rows left over from a longer earlier list are
    /// hidden, not removed.
    /// </summary>
    private void RenderEntries()
    {
        var entries = _store.Current.Profile?.Entries ?? [];
        var delays = Delays();
        var running = _supervisor.Status is not ServiceStatus.Off;
        var current = running ? _supervisor.CurrentEntryTag : null;
        var pinned = _supervisor.PinnedEntryTag;
        if (pinned is not null && entries.All(e => e.Tag != pinned))
            pinned = null; // сирота: из подписки этот вход уже исчез

        // Ряды переиспользуются: пересоздание во время анимации рвёт выделение и её саму.
        var palette = Theme.Current;
        while (_entryRows.Count < entries.Count + 1)
        {
            var row = new ChoiceRow();
            // Attached once per created row, and it reads the row's Value only at click time, so a
            // reused row selects whatever entry it currently shows. An empty Value means automatic
            // and is passed to the supervisor as null.
            row.Click += async (sender, _) =>
            {
                if (_loading || sender is not ChoiceRow chosen || chosen.Value is not string tag)
                    return;
                // Selection is updated locally before the await so the click shows at once. The
                // Render afterwards reconciles it with the supervisor's actual state.
                foreach (var other in _entryRows)
                    other.Selected = ReferenceEquals(other, chosen);
                // Тот же путь и без VPN, и с ним: вход применится при следующем подключении,
                // а при работающем VPN — сразу, без обрыва.
                AppLog.I("ui", "выбрать вход " + (tag.Length > 0 ? AppLog.Entry(tag) : "автоматически"));
                await _supervisor.SelectEntryAsync(tag.Length == 0 ? null : tag);
                Render();
            };
            _entryRows.Add(row);
            _entriesCard.Controls.Add(row);
        }
        for (var i = 0; i < _entryRows.Count; i++)
            Ui.SetShown(_entryRows[i], i <= entries.Count);

        var auto = _entryRows[0];
        auto.Value = "";
        auto.Title = "Автоматически";
        // With nothing pinned and an entry in use, the subtitle names that entry, or its raw tag
        // if the subscription no longer lists it.
        auto.Subtitle = pinned is null && current is not null
            ? "Сейчас: " + (entries.FirstOrDefault(e => e.Tag == current) is { } ce
                ? EntryName(ce) : current)
            : "Лучший вход по задержке и памяти сети; при обрыве переключение само";
        auto.Extra = "";
        auto.Selected = pinned is null;
        auto.Badge = "рекомендуется";
        auto.BadgeColor = palette.Good;
        auto.ChipText = "";
        auto.Invalidate();

        // Задержка до сервера, замеренная напрямую, лежит в Supervisor и переживает переподключения.
        var pings = _supervisor.ServerPings;
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            var row = _entryRows[i + 1];
            // A missing delay leaves ms at 0. While running that shows "—" in the muted colour.
            delays.TryGetValue(e.Tag, out var ms);
            row.Value = e.Tag;
            row.Title = EntryName(e);
            row.Subtitle = Describe(e);
            // A server ping of -1 marks UDP entries that cannot be measured, and a positive value
            // is milliseconds. Zero or other negatives mean no reply, and entries never pinged get
            // no extra line.
            row.Extra = pings.TryGetValue(e.Tag, out var serverPing)
                ? serverPing == -1 ? "UDP, не меряется"
                : serverPing > 0 ? $"до сервера {serverPing} мс" : "сервер не отвечает" : "";
            row.Selected = pinned == e.Tag;
            // "сейчас" marks the entry in use. It is independent of the pinned selection, so an
            // automatic pick can be badged without being selected.
            row.Badge = e.Tag == current ? "сейчас" : "";
            row.BadgeColor = palette.Accent;
            row.ChipText = running ? (ms > 0 ? $"{ms} мс" : "—") : "";
            row.ChipColor = ms > 0 ? DelayColor(ms) : palette.Muted;
            row.Invalidate();
        }
        _entriesCard.PerformLayout();
        _serversSubtitle.Text = $"Входов в подписке: {entries.Count}";
        _entriesHint.Text = _supervisor.Status is ServiceStatus.Connected
            ? "Цветное число — путь через туннель до сети и обратно, строка под именем — "
            + "подключение к серверу входа напрямую. Выбранный вход применяется сразу, даже "
            + "при работающем VPN."
            : "Без VPN видно время подключения к серверу каждого входа; задержка через туннель — "
            + "при включённом VPN. Выбранный вход применяется сразу, даже при работающем VPN.";
    }

    /// <summary>
    /// Starts the direct server measurement without awaiting it, runs the tunnel measurement only
    /// when Connected so both overlap, then awaits the server task. Failures are only logged. The
    /// finally block re-enables the button, and the redraw after it runs whatever the outcome.
    /// </summary>
    private async Task MeasureAsync()
    {
        AppLog.I("ui", "замерить входы");
        _measuring = true;
        _measure.Enabled = false;
        try
        {
            var servers = _supervisor.MeasureServersAsync();
            if (_supervisor.Status is ServiceStatus.Connected)
                await _supervisor.MeasureAsync(CancellationToken.None, "по запросу");
            await servers;
        }
        catch (Exception e)
        {
            AppLog.W("ui", "замер: " + e.Message);
        }
        finally
        {
            _measuring = false;
            _measure.Enabled = true;
        }
        RenderEntries();
        RenderServerCard();
    }

    /// <summary>
    /// When Off, it checks that the core executable exists and asks ConfirmForeignAsync before
    /// starting. TUN mode, engine and proxy flags are written to the store before Start, so the
    /// supervisor starts with them. Disconnecting is not awaited here.
    /// </summary>
    private async void Toggle()
    {
        AppLog.I("ui", _supervisor.Status is ServiceStatus.Off ? "подключить" : "отключить");
        if (_supervisor.Status is ServiceStatus.Off)
        {
            if (!File.Exists(Program.CoreExe))
            {
                TorvotraDialog.Show(this, "Не найдено ядро: " + Program.CoreExe, "MiveNix",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!await ConfirmForeignAsync())
                return;
            _store.Update(s =>
            {
                // TUN is used only when the setting is on and the process is elevated; a non-admin
                // start simply runs without it.
                s.TunMode = s.Win7Tun && Program.IsAdministrator();
                s.Engine = CoreKind.SingBox;
                // A file named no-system-proxy.txt in the program's base directory turns off
                // system proxy management.
                s.ManageSystemProxy =
                    !File.Exists(Path.Combine(Program.BaseDir, "no-system-proxy.txt"));
            });
            _supervisor.Start();
        }
        else
        {
            _ = _supervisor.DisconnectAsync();
        }
    }

    /// <summary>
    /// Turning TUN on without admin rights stops a running service and tries to relaunch elevated,
    /// passing "--minimized" if it was running, then exits on success. If the relaunch fails, it
    /// reverts the setting and checkbox, restarts a previously running service and shows a toast.
    /// </summary>
    private async void SetTun(bool on)
    {
        if (_loading) return;
        AppLog.I("ui", $"режим TUN: {on}");
        _store.Update(s => s.Win7Tun = on);
        if (on && !Program.IsAdministrator())
        {
            var running = _supervisor.Status is not ServiceStatus.Off;
            if (running)
                await _supervisor.StopAsync(userIntent: false);
            if (Program.RelaunchElevated([running ? "--minimized" : ""]))
            {
                _supervisor.Note("режим TUN: перезапуск с правами администратора");
                await ExitAsync();
                return;
            }
            _store.Update(s => s.Win7Tun = false);
            // `_loading` is raised around the uncheck so this same handler returns immediately
            // when the checkbox change fires it again.
            _loading = true;
            _tun.Checked = false;
            _loading = false;
            ShowToast("Без прав администратора режим TUN не включить");
            if (running)
                _supervisor.Start();
            return;
        }
        // The autostart registration is rewritten with the new TUN flag. A running service is
        // restarted so TunMode takes effect, which again requires admin rights.
        Program.SetAutoStart(_store.Current.AutoStart, on);
        if (_supervisor.Status is not ServiceStatus.Off)
        {
            await _supervisor.StopAsync(userIntent: true);
            _store.Update(s => s.TunMode = on && Program.IsAdministrator());
            _supervisor.Start();
        }
    }

    /// <summary>
    /// A link in the app's own scheme carries the subscription address in its "url" query
    /// parameter. If that parameter is absent or the link is not a valid absolute URI, the link
    /// itself is imported.
    /// </summary>
    private void ImportFromLink(string link)
    {
        var url = link;
        if (link.StartsWith("mivenix://", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(link, UriKind.Absolute, out var uri))
            url = HttpUtility.ParseQueryString(uri.Query)["url"] ?? link;
        _ = ImportAsync(url);
    }

    private async Task ImportAsync(string url, bool activate = true)
    {
        AppLog.I("ui", "добавить подписку");
        // _busy prevents concurrent imports, from before the confirmation is asked; it is reset in
        // finally even when the import fails.
        if (_busy)
            return;
        _busy = true;
        // Confirmation is asked only for the first subscription. Declining must clear `_busy` here
        // because the try/finally has not started yet.
        if (!_store.Current.HasSubscription && !await ConfirmForeignAsync())
        {
            _busy = false;
            return;
        }
        try
        {
            // Captured before the refresh so the service is restarted only if the refresh actually
            // changed the active profile while running.
            var before = _store.Current.ActiveProfileId;
            var wasOn = _supervisor.Status is not ServiceStatus.Off;
            var profile = await _repository.RefreshAsync(url, CancellationToken.None, activate);
            ShowToast($"Подписка сохранена, входов: {profile.Entries.Count}");
            _url.Text = "";
            // При включённом VPN новая подписка встаёт активной — прокси должен начать работать.
            if (wasOn && _store.Current.ActiveProfileId != before)
            {
                await _supervisor.StopAsync(userIntent: true);
                _supervisor.Start();
            }
        }
        catch (Exception e)
        {
            // Any failure is shown as a warning dialog. The finally block still clears `_busy` and
            // redraws.
            TorvotraDialog.Show(this, e.Message, "MiveNix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _busy = false;
            Render();
        }
    }

    private void RenderUpdate()
    {
        var snapshot = _updates.State;
        var release = snapshot.Available;
        // Priority: checking, download progress, downloaded, available, error, last check time,
        // and otherwise the installed version. For example, Progress 0.456 shows "Скачивание 46
        // %".
        _updateStatus.Text = snapshot.Checking ? "Проверяю…"
            : snapshot.Progress is double p ? $"Скачивание {p * 100:0} %"
            : release != null && snapshot.Ready ? $"Версия {release.Version} скачана"
            : release != null ? $"Доступна версия {release.Version}"
            : snapshot.Error.Length > 0 ? snapshot.Error
            : snapshot.CheckedAt is { } checkedAt ? $"Стоит последняя {Program.Version}, проверено {checkedAt:HH:mm}"
            : "Установлена " + Program.Version;
        // Checking and downloading both disable the check button, so a new check cannot start
        // while either is in progress.
        _checkUpdate.Enabled = !snapshot.Checking && snapshot.Progress is null;
        ShowRevealed(_updateCard, release is not null);
        if (release is null)
            return;
        // Release notes longer than 400 characters are cut to 400 plus an ellipsis.
        var notes = release.Notes.Length > 400 ? release.Notes[..400] + "…" : release.Notes;
        // The error is appended only when no download is in progress, so a stale error does not
        // sit beside live progress.
        _updateText.Text = $"Версия {release.Version}."
            + (notes.Length > 0 ? "\n" + notes : "")
            + (snapshot.Error.Length > 0 && snapshot.Progress is null ? "\n" + snapshot.Error : "")
            + "\nНа время установки VPN отключится на несколько секунд и включится сам.";
        // Проценты на кнопке перематываются плавно, пока идёт скачивание.
        if (snapshot.Progress is double progress)
            CountProgress(progress);
        else
        {
            // Resetting to 0 makes the next download's counter animate up from zero.
            _progressShown = 0;
            _updateButton.Text = snapshot.Ready ? "Перезапустить и обновить" : "Обновить";
        }
        _updateButton.Enabled = snapshot.Progress is null;
    }

    /// <summary>
    /// Animates the button from the last shown fraction to the new one. The previous timer is
    /// stopped and disposed first, so only one animation writes the text. Because `_progressShown`
    /// keeps the interpolated value, an interrupted run continues from where it visibly stopped:
    /// going from 0.2 toward 0.5, an interruption at t = 0.5 leaves 0.35 as the next start.
    /// </summary>
    private void CountProgress(double to)
    {
        var from = _progressShown;
        _progressTimer?.Stop();
        _progressTimer?.Dispose();
        _progressTimer = Motion.Run(Motion.Large, t =>
        {
            _progressShown = from + (to - from) * t;
            _updateButton.Text = $"Скачивание {_progressShown * 100:0} %";
        }, () => _progressTimer = null, 40);
    }

    /// <summary>
    /// Motion.Reveal plays only when the control was hidden before and is shown now. Repeated
    /// renders of a visible control do not replay it, and hiding has no animation.
    /// </summary>
    private static void ShowRevealed(Control control, bool shown)
    {
        var was = Ui.IsShown(control);
        Ui.SetShown(control, shown);
        if (shown && !was)
            Motion.Reveal(control);
    }

    /// <summary>
    /// Downloads first unless the update is already ready, running the download through Task.Run; a
    /// false result stops here. Only then does it apply the update and exit.
    /// </summary>
    private async Task UpdateNowAsync()
    {
        var release = _updates.State.Available;
        if (release is null)
            return;
        AppLog.I("ui", "обновить до " + release.Version);
        if (!_updates.State.Ready && !await Task.Run(() => _updates.DownloadAsync(release)))
            return;
        await ApplyUpdateAndExitAsync(release.Version, "по кнопке");
    }
}
