/*
 * Handles the window's update, subscription-profile, routing, connection-check and diagnostics
 * actions. Handlers read settings from _store.Current and change them through _store.Update. When
 * the connection is on, they restart it by awaiting _supervisor.StopAsync and then calling
 * _supervisor.Start, so that new settings take effect. Panels are then redrawn through Render. The
 * _refreshing set stops the same profile from being refreshed twice at once, and _busy blocks
 * overlapping profile switches. Diagnostics build one redacted text report, which goes into a
 * bundle archive and, for the collect action, onto the clipboard.
 */
namespace MiveNix.Win7;
// Окно: берёт состояние из Supervisor и рисует, нажатия дёргают Supervisor.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiveNix.Core;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Platform;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;
using MiveNix.Core.Subscription;
using MiveNix.Core.Update;

public sealed partial class MainForm : Form, IMessageFilter
{
    private async Task CheckUpdateAsync()
    {
        AppLog.I("ui", "проверить обновления");

        // The check runs on a pool thread so the window stays responsive, and a null result means
        // no release was offered. With AutoUpdate set, the download starts and its task is
        // discarded, so this method does not wait for it.
        Release? release = await Task.Run(() => _updates.CheckAsync("по кнопке", CancellationToken.None));

        // Автообновление: скачать тихо.
        if (release is not null && _store.Current.AutoUpdate)
        {
            _ = Task.Run(() => _updates.DownloadAsync(release, CancellationToken.None));
        }
    }

    // Переустановка при обновлении из панели: установщик встречает
    // работающее приложение, поэтому приложение выходит само.
    private async Task ApplyUpdateAndExitAsync(string version, string? reason)
    {
        // The new instance is asked to start minimized unless the window is visible and not
        // minimized. A hidden or minimized app therefore stays out of sight after reinstalling.
        string arg = Visible && WindowState != FormWindowState.Minimized ? "" : "--minimized";
        // When Apply returns false, the app keeps running and the guard flag is left unchanged.
        if (!_updates.Apply(version, arg, reason)) return;

        _keepGuardOnExit = true;    // защиту снимает новый экземпляр
        await ExitAsync();
    }

    // Итог переустановки приходит в аргументах запуска.
    private void ReportUpdateResult(string[] args)
    {
        // Flags are matched as whole array elements anywhere in the argument list.
        if (Array.IndexOf(args, "--updated") >= 0)
        {
            AppLog.I("update", "приложение обновлено до " + Program.Version);
            ShowToast("Обновлено до версии " + Program.Version);
        }

        int failed = Array.IndexOf(args, "--update-failed");
        if (failed >= 0)
        {
            // The reason is taken from the element right after the flag. For args
            // {"--update-failed", "x"}, failed is 0 and args[1] is used. A flag in last place with
            // nothing after it falls back to the fixed text.
            string reason = failed + 1 < args.Length ? args[failed + 1] : "причина не передана";

            AppLog.W("update", "обновление не встало, работает прежняя версия: " + reason);
            ShowToast("Обновление не встало, работает прежняя версия. Подробности в журнале.");
        }
    }

    /// <summary>
    /// The card is shown only when an active profile exists and the settings report it as dead;
    /// otherwise the card is hidden and nothing else is touched. The switch button appears only
    /// when SwitchSuggestion names a profile, and its Tag carries that profile's Id, or null when
    /// there is none.
    /// </summary>
    private void RenderDead(AppSettings s)
    {
        SubscriptionProfileRecord? active = SubscriptionProfiles.Active(s);

        if (active is null || !s.IsDead(active))
        {
            Ui.SetShown(_deadCard, false);
            return;
        }

        SubscriptionProfileRecord? other = s.SwitchSuggestion;
        Ui.SetShown(_deadCard, true);

        _deadText.Text = other is not null
            ? "Подписка «" + active.DisplayName + "» не отвечает: ни один вход не работает. Перейти на «" + other.DisplayName + "»?"
            : "Подписка «" + active.DisplayName + "» не отвечает: ни один вход не работает. Обновите её или добавьте другую.";

        Ui.SetShown(_deadSwitch, other is not null);
        _deadSwitch.Text = other is not null ? "Перейти на «" + other.DisplayName + "»" : "";
        _deadSwitch.Tag = other?.Id;

        // While the active profile is in _refreshing, the refresh button is disabled and
        // relabelled, so a second refresh of the same subscription cannot be started here.
        _deadRefresh.Enabled = !_refreshing.Contains(active.Id);
        _deadRefresh.Text = _refreshing.Contains(active.Id) ? "Обновляется…" : "Обновить подписку";
    }

    // Обновление одной подписки.
    private async Task RefreshProfileAsync(string id)
    {
        AppLog.I("ui", "обновить подписку «" + (_store.Current.Profiles.FirstOrDefault(p => p.Id == id)?.DisplayName ?? id) + "»");

        SubscriptionProfileRecord? record = _store.Current.Profiles.FirstOrDefault(p => p.Id == id);
        // _refreshing.Add returns false when the id is already present, so a refresh already in
        // flight makes this call return. An id that is no longer among the profiles also returns
        // early.
        if (record is null || !_refreshing.Add(id)) return;

        // Rendering before the fetch lets the cards and the dead panel show the refreshing state.
        Render();

        try
        {
            // The stored Url is fetched on a pool thread. Any failure becomes a toast carrying the
            // profile name instead of propagating out of the handler.
            Profile profile = await Task.Run(() => _repository.RefreshAsync(record.Url, CancellationToken.None, false));
            ShowToast("Подписка обновлена, входов: " + profile.Entries.Count);
        }
        catch (Exception e)
        {
            ShowToast("«" + record.DisplayName + "»: " + e.Message);
        }
        finally
        {
            // Removing the id in finally means it leaves _refreshing even when the fetch throws;
            // otherwise the profile could never be refreshed again.
            _refreshing.Remove(id);
            Render();
        }
    }

    /// <summary>
    /// Keeps one ProfileCard per stored profile, keyed by Id in _profileCards. Existing cards are
    /// reused, so each card's events are wired only once, and every card is redrawn with current
    /// values. now is read once, so all cards compare expiry against the same moment.
    /// </summary>
    private void RenderProfiles(AppSettings s, bool isOn)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        List<string> ids = s.Profiles.Select(r => r.Id).ToList();

        // Лишние карточки убираем, новые заводим, ставим в порядок записей.
        foreach (string id in _profileCards.Keys.Except(ids).ToList())
        {
            // The keys were copied with ToList above, because removing entries from a Dictionary
            // while enumerating its live key collection would throw.
            _profiles.Controls.Remove(_profileCards[id]);
            _profileCards[id].Dispose();
            _profileCards.Remove(id);
        }

        for (int i = 0; i < s.Profiles.Count; i++)
        {
            SubscriptionProfileRecord r = s.Profiles[i];

            if (!_profileCards.TryGetValue(r.Id, out ProfileCard? card))
            {
                card = new ProfileCard(r.Id);
                card.Activate += id => _ = SwitchProfileAsync(id);
                card.Refresh += id => _ = RefreshProfileAsync(id);
                card.Qr += ShowQr;
                card.Remove += id => _ = RemoveProfileAsync(id);
                _profileCards[r.Id] = card;
                _profiles.Controls.Add(card);
            }

            // SetChildIndex puts each card at its record's position, so the panel follows the
            // order of s.Profiles even after reordering or after a new card was appended at the
            // end.
            _profiles.Controls.SetChildIndex(card, i);

            // Parse may yield null. Then login, entry count and info all fall back, and the card
            // says the panel reported no term or remaining traffic.
            Profile? p = r.Parse();
            SubscriptionInfo? info = p?.Info;

            // expired needs an expiry that has passed. quota needs a limited plan with a positive
            // total, which also keeps the division below away from a zero divisor.
            bool expired = info is { HasExpiry: true } && info.IsExpired(now);
            bool quota = info is { IsUnlimited: false, TotalBytes: > 0 };
            // The remaining share, clamped to 0..1; for example 3 GB left of 10 GB gives 0.3. A
            // value of -1 is passed when there is no quota.
            double remaining = quota
                ? Math.Max(0d, Math.Min(1d, (double)info!.RemainingBytes / info.TotalBytes))
                : 0d;

            bool selected = r.Id == s.ActiveProfileId;
            SubscriptionHealth health = s.HealthOf(r.Id);

            // The dead line stays empty unless IsDead is true, and then uses the last health error
            // or a generic text. The flag after it is false only for the selected card while isOn
            // is true. The last flag shows whether this profile is being refreshed.
            card.Update(
                r.DisplayName,
                (p?.Login is { Length: > 0 } login ? "Логин: " + login + " · " : "")
                    + "Входов: " + (p?.Entries.Count ?? 0) + " · обновлено " + DateTimeText(r.FetchedAtEpochMillis),
                info is null
                    ? "Панель не сообщила срок и остаток"
                    : !info.HasExpiry
                        ? "Без ограничения по сроку"
                        : expired
                            ? "Истекла " + Date(info.ExpireEpochSeconds)
                            : "Действует до " + Date(info.ExpireEpochSeconds) + " · осталось дней: " + info.DaysLeft(now),
                expired,
                info is null ? "" : info.IsUnlimited ? "Трафик без ограничений" : "Трафик: осталось " + Bytes(info.RemainingBytes) + " из " + Bytes(info.TotalBytes),
                quota ? remaining : -1,
                selected,
                s.IsDead(r) ? "Не отвечает: " + (health.LastError.Length > 0 ? health.LastError : "ни один вход не ответил") : "",
                !(selected && isOn),
                _refreshing.Contains(r.Id));
        }

        // The add section hides once the stored count reaches SubscriptionProfiles.Max.
        Ui.SetShown(_addSection, s.Profiles.Count < SubscriptionProfiles.Max);
        _subsSubtitle.Text = "Сохранено " + s.Profiles.Count + " из " + SubscriptionProfiles.Max;
    }

    private void ShowQr(string id)
    {
        SubscriptionProfileRecord? record = _store.Current.Profiles.FirstOrDefault(p => p.Id == id);
        if (record is null) return;

        AppLog.I("ui", "показать QR подписки «" + record.DisplayName + "»");

        // Errors from building or showing the QR dialog are logged with the exception type and
        // shown as a toast instead of escaping the card's event.
        try
        {
            using var dialog = new QrForm(record.DisplayName, record.Url);
            dialog.ShowDialog(this);
        }
        catch (Exception e)
        {
            AppLog.W("ui", "QR подписки не показался: " + e.GetType().Name + ": " + e.Message);
            ShowToast("Не удалось показать QR-код: " + e.Message);
        }
    }

    // Другая подписка становится рабочей, и включённое соединение
    // перезапускается уже на ней.
    private async Task SwitchProfileAsync(string id)
    {
        AppLog.I("ui", "сделать активной подписку «" + (_store.Current.Profiles.FirstOrDefault(p => p.Id == id)?.DisplayName ?? id) + "»");

        // The call is ignored while another switch is running or when the chosen profile is
        // already active.
        if (_busy || id == _store.Current.ActiveProfileId) return;

        _busy = true;
        try
        {
            // The on/off state is captured first, so the connection is restarted only if it was
            // running. The stop is awaited before Activate changes the store.
            bool wasOn = _supervisor.Status is not ServiceStatus.Off;
            if (wasOn) await _supervisor.StopAsync(true);

            _store.Update(s => SubscriptionProfiles.Activate(s, id));
            _supervisor.Note("переключение на подписку " + id);

            if (wasOn) _supervisor.Start();
        }
        finally
        {
            // finally clears _busy and redraws even if stopping or activation throws.
            _busy = false;
            Render();
        }
    }

    private async Task RemoveProfileAsync(string id)
    {
        AppLog.I("ui", "удалить подписку «" + (_store.Current.Profiles.FirstOrDefault(p => p.Id == id)?.DisplayName ?? id) + "»");

        SubscriptionProfileRecord? record = _store.Current.Profiles.FirstOrDefault(p => p.Id == id);
        if (record is null) return;

        // Any answer other than Yes cancels the removal.
        if (TorvotraDialog.Show(this, "Удалить подписку «" + record.DisplayName + "»?",
                "MiveNix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // Активную сначала гасим, чтобы драйвер не остался без профиля в работе.
        if (id == _store.Current.ActiveProfileId && _supervisor.Status is not ServiceStatus.Off)
        {
            await _supervisor.StopAsync(true);
        }

        _store.Update(s => SubscriptionProfiles.Remove(s, id));
        _checkResult.Text = "";
        Ui.SetShown(_checkResult, false);
        Render();
    }

    private async void RoutingChanged()
    {
        if (_loading) return;

        // Selected index 1 maps to TunnelAll, and any other index maps to RuDirectRest.
        RoutingMode mode = _route.Selected == 1 ? RoutingMode.TunnelAll : RoutingMode.RuDirectRest;
        AppLog.I("ui", "маршрутизация: " + (mode == RoutingMode.TunnelAll ? "всё через VPN" : "Россия напрямую"));
        // When the mode is unchanged, the method returns before touching the store, so reselecting
        // the same option does not restart the connection.
        if (_store.Current.RoutingMode == mode) return;

        _store.Update(s => s.RoutingMode = mode);
        Render();

        // When the service is off, the new mode is only saved; otherwise the connection is
        // restarted on it.
        if (_supervisor.Status is ServiceStatus.Off) return;

        await _supervisor.StopAsync(userIntent: true);
        _supervisor.Start();
    }

    private async Task CheckAsync()
    {
        AppLog.I("ui", "проверить соединение");
        _check.Enabled = false;
        _checkResult.Text = "Проверяю…";
        Ui.SetShown(_checkResult, true);
        try
        {
            // Probes go through the local mixed port only in the Connected state. In any other
            // state port is null and requests go direct.
            int? port = _supervisor.Status is ServiceStatus.Connected ? _supervisor.MixedPort : null;

            // The two probes run one after the other. Probe returns text instead of throwing, so
            // the result line is filled either way.
            string abroad = await Probe("https://api.ipify.org?format=text", port, readBody: true);
            string home = await Probe("https://ya.ru/", port, readBody: false);

            _checkResult.Text = "Заграница: " + abroad + "\nРоссия (ya.ru): " + home;
        }
        finally
        {
            // The button is re-enabled in finally even if something throws.
            _check.Enabled = true;
        }
    }

    private static async Task<string> Probe(string url, int? proxyPort, bool readBody)
    {
        try
        {
            using HttpClientHandler handler = new()
            {
                UseProxy = proxyPort.HasValue,
                Proxy = proxyPort.HasValue
                    ? new System.Net.WebProxy("http://127.0.0.1:" + proxyPort)
                    : null
            };

            using HttpClient http = new(handler) { Timeout = TimeSpan.FromSeconds(8) };

            // The time measured covers the whole response, body included: GetAsync returns only once
            // the content is buffered. Reading the body as text afterwards is not included.
            DateTime started = DateTime.UtcNow;
            using HttpResponseMessage response = await http.GetAsync(url);
            int ms = (int)(DateTime.UtcNow - started).TotalMilliseconds;

            string body = readBody ? "внешний адрес " + (await response.Content.ReadAsStringAsync()).Trim()
                : "HTTP " + (int)response.StatusCode;
            return body + ", " + ms + " мс";
        }
        catch (TaskCanceledException)
        {
            return "нет ответа";
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    // Перед подключением проверяет, не держит ли кто-то VPN или обходчик.
    // Два заворота на одной машине рвут и маршруты, и DNS разом.
    private async Task<bool> ConfirmForeignAsync()
    {
        // The scan runs on a pool thread. An empty result lets the connection proceed without any
        // prompt.
        IReadOnlyList<ForeignItem> found = await Task.Run(() => _supervisor.ScanForeign());
        if (found.Count == 0) return true;

        _supervisor.Note("перед подключением найдено: " + string.Join("; ", found));

        // Мешают те, кто забирает весь трафик, и всё, что не оверлей локальной сети.
        List<ForeignItem> conflicting = found
            .Where(f => (f.Kind != ForeignKind.Adapter || f.TakesAllTraffic)
                && (f.TakesAllTraffic || !ForeignPurge.IsLanOverlay(f.Name)))
            .ToList();
        // The filter drops adapters that do not take all traffic. It also drops non-adapter items
        // that do not take all traffic and whose names are LAN overlays. Anything taking all
        // traffic always counts. If nothing remains, connecting proceeds silently, though the note
        // above still records every find.
        if (conflicting.Count == 0) return true;

        // Only conflicting items that report CanDisable are offered for shutdown.
        List<ForeignItem> disableable = conflicting.Where(f => f.CanDisable).ToList();
        string text = ForeignVpn.Describe(conflicting)
            + "\n\nВместе с MiveNix они спорят за маршруты и DNS, и интернет может пропадать.";

        if (disableable.Count > 0)
        {
            // Cancel aborts the connection. No connects without touching the other programs. Yes
            // tries to disable them first.
            DialogResult answer = TorvotraDialog.Ask(this, "Рядом работает другой VPN", text,
                MessageBoxIcon.Warning, DialogResult.Cancel, new[]
                {
                    ("Выключить их и подключиться", DialogResult.Yes),
                    ("Подключиться так", DialogResult.No),
                    ("Отмена", DialogResult.Cancel)
                });

            if (answer == DialogResult.Cancel) return false;

            if (answer == DialogResult.Yes)
            {
                // Disable returns the items still running. They are only reported, and the method
                // returns true either way.
                IReadOnlyList<ForeignItem> left = await Task.Run(() => ForeignVpn.Disable(disableable));
                if (left.Count > 0)
                {
                    TorvotraDialog.Ask(this, "Не всё удалось выключить",
                        ForeignVpn.Describe(left) + "\n\nВыключите их в их программах. Подключаемся дальше.",
                        MessageBoxIcon.Information, DialogResult.OK, new[] { ("Понятно", DialogResult.OK) });
                }
            }

            return true;
        }

        // When nothing can be disabled from here, the choice is only connect anyway or cancel. Any
        // result other than Yes returns false.
        text += "\n\nВыключить их можно только в их собственных программах.";
        return TorvotraDialog.Ask(this, "Рядом работает другой VPN", text,
            MessageBoxIcon.Warning, DialogResult.No, new[]
            {
                ("Подключиться всё равно", DialogResult.Yes),
                ("Отмена", DialogResult.No)
            }) == DialogResult.Yes;
    }

    private async Task DeveloperAsync()
    {
        AppLog.I("ui", "открыть «Для разработчика»");
        AppSettings s = _store.Current;

        using DeveloperForm form = new(s.CustomDirect, s.CustomProxy, s.SensitiveAi, s.LanShare,
            _supervisor.LanShareAddress, s.UpdatesOff, _supervisor.DpiDeveloperText());
        // Nothing is saved unless the dialog returns OK.
        if (form.ShowDialog(this) != DialogResult.OK) return;

        if (form.UpdatesOff != s.UpdatesOff)
        {
            _store.Update(x => x.UpdatesOff = form.UpdatesOff);
            AppLog.I("update", form.UpdatesOff ? "отказ от обновлений: включён, проверка только по кнопке" : "отказ от обновлений: снят");
        }

        // The edited lists are copied before they are compared and stored.
        List<string> direct = form.Direct.ToList(), proxy = form.Proxy.ToList();

        // Режим чувствительных нейросетей меняется сразу, без переподключения.
        if (form.Sensitive != s.SensitiveAi)
        {
            _store.Update(x => x.SensitiveAi = form.Sensitive);
            _supervisor.Note("чувствительные нейросети: " + (form.Sensitive ? "включено" : "выключено"));
        }

        // Раздача по локальной сети имеет свой вход, в набор правил маршрутов не входит.
        if (form.Lan != s.LanShare)
        {
            // LAN sharing is switched through the supervisor, which returns the address to
            // display. The dialog appears only when sharing was turned on.
            string address = await _supervisor.SetLanShareAsync(form.Lan);

            if (form.Lan)
            {
                TorvotraDialog.Show(this,
                    address.Length > 0
                        ? "Раздача включена. На устройстве укажите прокси " + address + " (HTTP или SOCKS)."
                        : "Раздача включена, но адрес ПК в локальной сети не найден.",
                    "Раздача VPN", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // SequenceEqual also compares order, so reordered lines count as a change. When both lists
        // match, the method stops here, after the update, AI and LAN changes above have been
        // applied.
        if (direct.SequenceEqual(s.CustomDirect) && proxy.SequenceEqual(s.CustomProxy)) return;

        _store.Update(x => { x.CustomDirect = direct; x.CustomProxy = proxy; });
        _supervisor.Note("свои правила: напрямую " + direct.Count + " строк, через VPN " + proxy.Count + " строк");

        // Custom rules need a restart while the connection is on, unlike the sensitive-AI and LAN
        // options above.
        if (_supervisor.Status is not ServiceStatus.Off)
        {
            await _supervisor.StopAsync(true);
            _supervisor.Start();
        }
    }

    // Отправка диагностики разработчику, если в сборке она настроена.
    private void SendDiagnostics()
    {
        AppLog.I("ui", "отправить диагностику");

        // With reporting unavailable, the user is pointed to the local collect action instead.
        if (!_diag.Enabled)
        {
            ShowToast("В этой сборке отправка отчётов не настроена. Воспользуйтесь «Собрать диагностику».");
            return;
        }

        try
        {
            string dir = Path.Combine(Program.DataDir, "diagnostics");
            // The archive bundles the report text with the app and core log files, and the
            // redaction function is passed along with them.
            string archive = DiagnosticsBundle.Create(dir, DiagnosticsText(),
                AppLog.Files().Concat(_supervisor.CoreLogFiles()),
                "MiveNix-Win7", _diag.Redact);

            DiagnosticsBundle.Prune(dir, 5);

            // The boolean from ReportArchive picks the toast. The success text says delivery waits
            // for the next connection when offline.
            ShowToast(_diag.ReportArchive(archive)
                ? "Диагностика отправляется разработчику. Без сети уйдёт при следующем подключении."
                : "Не удалось поставить диагностику в очередь");
        }
        catch (Exception e)
        {
            ShowToast("Не удалось собрать диагностику: " + e.Message);
        }
    }

    private void CollectDiagnostics()
    {
        AppLog.I("ui", "собрать диагностику");

        // Текст в буфер, архив рядом на диск.
        string text = DiagnosticsText();
        // The text goes to the clipboard before the archive is attempted, so it is there even if
        // the archive fails, as the catch message says.
        Clipboard.SetText(text);

        try
        {
            string dir = Path.Combine(Program.DataDir, "diagnostics");
            string archive = DiagnosticsBundle.Create(dir, text, AppLog.Files().Concat(_supervisor.CoreLogFiles()),
                "MiveNix-Win7", _diag.Redact);
            DiagnosticsBundle.Prune(dir, 5);

            ShowToast("Диагностика: " + Path.GetFileName(archive) + ", текст в буфере обмена");
            // Explorer is started with /select, so the new archive is highlighted in its folder.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + archive + "\"")
            { UseShellExecute = true });
        }
        catch (Exception e)
        {
            ShowToast("Текст диагностики в буфере обмена, архив не собрался: " + e.Message);
        }
    }

    // Тот же текст едет в архиве файлом и в буфере обмена: один и тот же снимок
    // и тогда, когда архив собрать нельзя.
    private string DiagnosticsText()
    {
        // The store is read once, so the whole report uses one settings snapshot. The finished
        // text passes through _diag.Redact before it is returned.
        AppSettings s = _store.Current;
        StringBuilder report = new();
        report.AppendLine("MiveNix " + Program.Version + " (Windows 7), ядро sing-box " + CoreVersion.Value);
        report.AppendLine(Environment.OSVersion + ", .NET " + Environment.Version
            + ", администратор: " + Program.IsAdministrator());
        report.AppendLine("Состояние: " + _supervisor.Status + ", сеть: " + NetworkKeys.Current() + ", режим: " + s.RoutingMode);
        report.AppendLine("Системный прокси: " + SystemProxy.Read());
        report.AppendLine("Свои правила: напрямую " + s.CustomDirect.Count + " строк, через VPN " + s.CustomProxy.Count
            + " строк; подписок " + s.Profiles.Count);
        report.AppendLine("Подписка: входов " + (s.Profile?.Entries.Count ?? 0)
            + ", обновлена " + DateTimeText(s.FetchedAtEpochMillis) + ", ошибка: " + (s.LastError.Length > 0 ? s.LastError : "нет")
            + ", режим тестера: " + s.TesterMode);

        foreach (SubscriptionProfileRecord record in s.Profiles)
        {
            SubscriptionHealth health = s.HealthOf(record.Id);
            // Each profile line gives its consecutive fetch failures, failed rounds, dead state
            // and, when present, its last error.
            report.AppendLine("  профиль " + record.Id + ": неудачных загрузок подряд " + health.FetchFailures
                + ", пустых кругов " + health.FailedRounds + ", мертва: " + s.IsDead(record)
                + (health.LastError.Length > 0 ? ", " + health.LastError : ""));
        }

        foreach (GroupStatus group in _supervisor.Groups)
        {
            report.AppendLine("Группа " + group.GroupTag + ": выбран " + group.SelectedTag);
            foreach (GroupItem item in group.Items)
            {
                // A DelayMs of zero or below is shown as no response.
                report.AppendLine("  " + item.Tag + ": " + (item.DelayMs > 0 ? item.DelayMs + " мс" : "нет ответа"));
            }
        }

        // Here the foreign scan runs on the calling thread, whereas ConfirmForeignAsync moves it
        // to the pool.
        IReadOnlyList<ForeignItem> foreign = _supervisor.ScanForeign();
        report.AppendLine("Другие VPN и обходчики: " + (foreign.Count == 0 ? "не найдены" : string.Join("; ", foreign)));

        report.AppendLine("--- журнал приложения, последние строки ---");
        // The report ends with the last 250 application log lines and the last 100 core log lines.
        foreach (string line in AppLog.Tail(250)) report.AppendLine(line);

        report.AppendLine("--- журнал ядра, последние строки ---");
        foreach (string line in _supervisor.CoreLogTail(100)) report.AppendLine(line);

        return _diag.Redact(report.ToString());
    }
}
