/*
 * Wires the main window's lifecycle and two of its secondary pages. A background maintenance pass
 * raises a subscription-expiry toast. A wait loop on a named event lets another process hand over
 * a link through import.txt or ask the app to exit. Closing the window hides it to the tray
 * instead of quitting, and ExitAsync is the only route that shuts down. Resetting settings to
 * defaults goes from Win7Changes through a selection dialog to ApplyDefaultsAsync, which applies
 * side effects only for values that really changed. The diagnosis page is built once, and each run
 * of RunDiagnosisAsync refills its rows, verdict, sections and action buttons.
 */
using System; using CheckState = MiveNix.Core.Diagnostics.CheckState;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiveNix.Core;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;

namespace MiveNix.Win7
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Shows at most one expiry toast per 20 hours, and only for profiles with a subscription.
        /// The threshold is 20 * 60 * 60 * 1000 = 72,000,000 ms.
        /// </summary>
        private async Task MaintenanceAsync()
        {
            if (!_store.Current.HasSubscription)
            {
                return;
            }
            // Hands control back to the caller at once, so everything after this point runs as a
            // continuation.
            await Task.Yield();
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // DaysLeft takes seconds, so the millisecond clock is divided by 1000. A missing
            // profile or info gives null, and null skips the toast.
            long? days = _store.Current.Profile?.Info?.DaysLeft(now / 1000);
            // Example: with 2 days left and the last notice 21 hours ago, the toast fires. With 2
            // days left and the last notice 19 hours ago, it does not.
            if (_store.Current.NotifyExpiry && days != null && days <= 3 && now - _store.Current.LastExpiryNoticeEpochMillis > 20 * 60 * 60 * 1000L)
            {
                // The timestamp is stored before the toast is shown, so a second call arriving
                // soon after is already suppressed. Zero or negative days pick the "expired"
                // wording and the Bad tone; 1 to 3 days pick the warning wording.
                _store.Update(x => x.LastExpiryNoticeEpochMillis = now);
                TorvotraToast.Show(
                    days <= 0 ? "Срок подписки истёк" : "Подписка заканчивается",
                    days <= 0 ? "Продлите её, чтобы VPN снова заработал." : "Осталось " + days + " дн.",
                    days <= 0 ? Tone.Bad : Tone.Warn,
                    ShowFromTray);
            }
        }

        /// <summary>
        /// Blocks its thread for good, because WaitOne with no timeout only returns true. It must
        /// therefore run off the UI thread, and every UI step is marshalled through SafeInvoke.
        /// </summary>
        private void WaitForImports()
        {
            // Auto-reset, so each signal releases one wait and the event goes back to unsignalled.
            // A second signal sent while a file is being handled wakes the next loop pass.
            using (EventWaitHandle wake = new EventWaitHandle(false, EventResetMode.AutoReset, "MiveNix-Win7-import"))
            {
                while (wake.WaitOne())
                {
                    try
                    {
                        string path = Path.Combine(Program.DataDir, "import.txt");
                        // A missing file gives an empty link, and an empty link only brings the
                        // window forward.
                        string link = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
                        // The link is read here on the waiting thread and captured by the lambda,
                        // which runs later on the UI thread.
                        SafeInvoke(() =>
                        {
                            if (link == "exit")
                            {
                                // The returned task is not awaited, so the lambda returns while
                                // shutdown goes on.
                                ExitAsync();
                                return;
                            }
                            ShowFromTray();
                            if (link.Length > 0)
                            {
                                ImportFromLink(link);
                            }
                        });
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Shuts the app down once. _exiting makes repeat calls return at once, and it also makes
        /// SafeInvoke skip work and lets OnFormClosing stop cancelling closes. The finally block
        /// removes the tray icon and calls Application.Exit even when stopping the supervisor
        /// throws.
        /// </summary>
        private async Task ExitAsync()
        {
            if (_exiting)
            {
                return;
            }
            _exiting = true;
            AppLog.I("app", "выход из приложения");
            Application.RemoveMessageFilter(this);
            _autoRefresh.Dispose();
            _updates.Dispose();
            try
            {
                await _supervisor.StopAsync(false);
                // The leak guard is left in place when _keepGuardOnExit is set. Otherwise it is
                // released straight after the service stops.
                if (!_keepGuardOnExit)
                {
                    _supervisor.ReleaseGuardNow();
                }
            }
            finally
            {
                // Hiding the icon before disposing it takes it out of the notification area at
                // once.
                _tray.Visible = false;
                _tray.Dispose();
                // The close this triggers gets through OnFormClosing, because _exiting is already
                // true.
                Application.Exit();
            }
        }

        /// <summary>
        /// Undoes what OnFormClosing does: it restores the taskbar entry and normal state, then
        /// brings the window to the front.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close, such as the title-bar button, is turned into hide-to-tray. Other
            // close reasons, and any close during exit, go to the base handler.
            if (!_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                // ShowInTaskbar пересоздаёт окно: под Mono пересозданное после Hide снова видно.
                ShowInTaskbar = false;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Runs an action on the UI thread. From another thread it is queued with BeginInvoke and
        /// not waited for; on the UI thread it runs at once. Disposed and invalid-handle failures,
        /// including ones the action itself throws, are silently dropped.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (IsDisposed || _exiting)
            {
                return;
            }
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Each colour's shield icon is built once at 32 px and kept in _icons for later calls.
        /// </summary>
        private Icon IconFor(Color color)
        {
            Icon icon;
            if (_icons.TryGetValue(color, out icon))
            {
                return icon;
            }
            Icon created = Theme.ShieldIcon(32, color);
            _icons[color] = created;
            return created;
        }

        /// <summary>
        /// Formats a byte count with 1024-based steps, capped at ТБ. long.MaxValue means unlimited
        /// and prints ∞.
        /// </summary>
        private static string Bytes(long value)
        {
            if (value == long.MaxValue)
            {
                return "∞";
            }
            string[] units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
            double number = value;
            int unit = 0;
            // The step is taken once the number reaches 1000, not 1024. So 999 gives "999 Б", and
            // 1000 gives 1000/1024 ≈ 0.98, shown as "1.0 КБ" in the Ru format. 1536 gives 1.5 КБ.
            while (number >= 1000 && unit < units.Length - 1)
            {
                number /= 1024;
                unit++;
            }
            // Plain bytes print as a whole number. Larger units keep one decimal, formatted with
            // Ru.
            return unit == 0 ? ((long)number) + " " + units[unit] : number.ToString("0.0", Ru) + " " + units[unit];
        }

        private static string Date(long epochSeconds)
        {
            // Turns epoch seconds into a local date with the full month name in the Ru format.
            return DateTimeOffset.FromUnixTimeSeconds(epochSeconds).ToLocalTime().ToString("d MMMM yyyy", Ru);
        }

        private static string DateTimeText(long epochMillis)
        {
            // Zero or a negative value prints a dash instead of the 1970 epoch.
            return epochMillis > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(epochMillis).ToLocalTime().ToString("d MMM, HH:mm", Ru)
                : "—";
        }

        /// <summary>
        /// Builds the list of settings that differ from defaults, leaving out ids in NotForWin7.
        /// The extra TUN row is added only for the All scope, and only when Win7Tun differs from a
        /// freshly constructed AppSettings.
        /// </summary>
        private static List<DefaultChange> Win7Changes(AppSettings s, DefaultsReset.Scope scope)
        {
            List<DefaultChange> rows = DefaultsReset.Changes(s, scope).Where(c => !NotForWin7.Contains(c.Id)).ToList();
            // На Win7 есть своя строка «Подключение» (TUN), которой нет в общем списке.
            if (scope == DefaultsReset.Scope.All && s.Win7Tun != new AppSettings().Win7Tun)
            {
                // The row is placed with the first connection row if one exists. Failing that it
                // goes before the protection or appearance rows, and failing both it goes at the
                // end.
                int at = rows.FindIndex(c => c.Group == "Подключение");
                if (at < 0)
                {
                    at = rows.FindIndex(c => c.Group == "Защита и локальная сеть" || c.Group == "Оформление");
                }
                if (at < 0)
                {
                    at = rows.Count;
                }
                rows.Insert(at, new DefaultChange("Подключение", "win7-tun", "Все программы через VPN (TUN)",
                    "включено", "выключено", x => x.Win7Tun = false));
            }
            return rows;
        }

        // «Вернуть как по умолчанию» для «Сервисов» или всей программы.
        private async Task ResetDefaultsAsync(DefaultsReset.Scope scope)
        {
            // The log line is written even when the call returns as busy. A reset already running
            // or a busy services page makes this a no-op.
            AppLog.I("ui", scope == DefaultsReset.Scope.Services ? "сервисы: вернуть как по умолчанию" : "вернуть как по умолчанию");
            if (_resetting || _servicesBusy)
            {
                return;
            }
            List<DefaultChange> changed = Win7Changes(_store.Current, scope);
            // With nothing to reset, the user gets an information dialog, and the services page is
            // redrawn in case it showed stale state.
            if (changed.Count == 0)
            {
                TorvotraDialog.Ask(this, "Всё уже как по умолчанию",
                    scope == DefaultsReset.Scope.Services
                        ? "В «Сервисах» ничего не менялось."
                        : "Настройки не отличаются от умолчаний, возвращать нечего.",
                    MessageBoxIcon.Information, DialogResult.OK, ("Понятно", DialogResult.OK));
                RenderServices(true);
                return;
            }
            IReadOnlyList<DefaultChange> chosen;
            using (DefaultsForm dialog = new DefaultsForm(
                "Вернуть как по умолчанию",
                scope == DefaultsReset.Scope.Services
                    ? "Выбор в «Сервисах», который отличается от умолчаний. Отметьте, что вернуть."
                    : "Что отличается от умолчаний. Отметьте, что вернуть, остальное останется как есть. Подписки не трогаются.",
                changed))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                chosen = dialog.Chosen;
            }
            // Cancelling the dialog, or confirming with nothing ticked, leaves settings untouched.
            if (chosen.Count == 0)
            {
                return;
            }
            // The flag is set only after the dialog closes, and the finally block clears it and
            // redraws both views whether apply succeeded or threw.
            _resetting = true;
            try
            {
                await ApplyDefaultsAsync(chosen);
            }
            catch (Exception error)
            {
                AppLog.W("ui", "вернуть как по умолчанию: " + error.Message);
                ShowToast("Не получилось: " + error.Message);
            }
            finally
            {
                _resetting = false;
                Render();
                RenderServices(true);
            }
        }

        private async Task ApplyDefaultsAsync(IReadOnlyList<DefaultChange> chosen)
        {
            // The old values are copied into locals before the update, so the comparisons below
            // hold whether Update changes the object in place or replaces it.
            AppSettings before = _store.Current;
            ThemeMode theme = before.Theme;
            bool autoStart = before.AutoStart;
            bool wasWin7Tun = before.Win7Tun;
            bool guard = before.LeakGuard;
            bool guardLan = before.LeakGuardAllowLan;
            bool lan = before.LanShare;
            int lanPort = before.LanSharePort;
            string pinned = before.PinnedEntryTag;
            AppLog.I("ui", "вернуть как по умолчанию: " + string.Join(", ", chosen.Select(c => c.Id)));
            _store.Update(s =>
            {
                DefaultsReset.Apply(s, chosen);
                // TUN mode is on only when Win7Tun is set and the process runs as administrator.
                s.TunMode = s.Win7Tun && Program.IsAdministrator();
            });
            AppSettings now = _store.Current;
            // Each side effect below runs only if its value actually changed, so resetting just
            // the theme touches nothing else.
            if (now.Theme != theme)
            {
                Theme.Set(now.Theme);
            }
            if (now.AutoStart != autoStart || now.Win7Tun != wasWin7Tun)
            {
                Program.SetAutoStart(now.AutoStart, now.Win7Tun);
            }
            if (now.LeakGuard != guard)
            {
                await _supervisor.SetGuardEnabledAsync(now.LeakGuard);
            }
            if (now.LeakGuardAllowLan != guardLan)
            {
                _supervisor.Guard.Refresh();
            }
            // A pinned entry that was cleared by the reset is dropped from the running supervisor
            // by passing null.
            if (pinned.Length > 0 && now.PinnedEntryTag.Length == 0)
            {
                await _supervisor.SelectEntryAsync(null, CancellationToken.None);
            }
            if (chosen.Any(c => c.Id == "sensitive"))
            {
                _supervisor.Note("чувствительные нейросети: " + (now.SensitiveAi ? "включено" : "выключено"));
            }
            bool running = !(_supervisor.Status is ServiceStatus.Off);
            bool restarted = false;
            // A change to LAN sharing, or a port change while sharing stays on, goes through
            // SetLanShareAsync. The toast then reports a reconnect only if the service was
            // running.
            if (now.LanShare != lan || (now.LanShare && now.LanSharePort != lanPort))
            {
                await _supervisor.SetLanShareAsync(now.LanShare);
                restarted = running;
            }
            else if (running && chosen.Any(c =>
                c.Id.StartsWith("service:", StringComparison.Ordinal) || c.Id == "routing"
                    || c.Id == "custom-direct" || c.Id == "custom-proxy" || c.Id == "win7-tun"))
            {
                await _supervisor.StopAsync(false);
                _supervisor.Start();
                restarted = true;
            }
            ShowToast("Вернули как по умолчанию: " + chosen.Count + " " + Plural(chosen.Count, "пункт", "пункта", "пунктов")
                + (restarted ? ". VPN переподключился с новыми настройками" : ""));
        }

        /// <summary>
        /// Builds the diagnosis page once from shared fields. RunDiagnosisAsync and ShowDiagResult
        /// later fill them and show or hide them.
        /// </summary>
        private Box BuildDiag()
        {
            Box page = Page();
            RoundButton back = new RoundButton(Glyph.Back) { AccessibleName = "Назад" };
            back.Click += (_, __) => DiagBack();
            Box titles = new Box { Gap = Ui.S(2), Anchor = AnchorStyles.Left | AnchorStyles.Right };
            titles.Controls.Add(new TextLine("Что сломалось", 16.5f, Tone.Text, false, true));
            titles.Controls.Add(new TextLine("Проверяю сеть, подписку и входы и объясняю, что не так", 9.5f, Tone.Muted, false, false));
            page.Controls.Add(Row(back, titles));
            page.Controls.Add(_verdict);
            _checks.Padding = new Padding(S(16), S(2), S(16), S(2));
            _checks.Gap = 0;
            page.Controls.Add(_checks);
            _doneSection.Controls.Add(new SectionLabel("Что сделано"));
            _doneSection.Controls.Add(_doneCard);
            page.Controls.Add(_doneSection);
            _todoSection.Controls.Add(new SectionLabel("Что сделать"));
            _todoSection.Controls.Add(_todoCard);
            page.Controls.Add(_todoSection);
            _diagSend.Click += (_, __) =>
            {
                // After a report is queued, the button locks into a "sent" state until
                // ShowDiagResult resets it on the next run.
                if (!SendDiagReport())
                {
                    return;
                }
                _diagSend.Text = "Отправлено";
                _diagSend.Glyph = Glyph.Check;
                _diagSend.Enabled = false;
            };
            // The task is discarded; RunDiagnosisAsync handles its own errors.
            _diagAgain.Click += (_, __) => RunDiagnosisAsync();
            _diagButtons.Controls.Add(_diagSend);
            _diagButtons.Controls.Add(_diagAgain);
            page.Controls.Add(_diagButtons);
            _diagSendHint.Margin = new Padding(S(4), 0, 0, 0);
            page.Controls.Add(_diagSendHint);
            return page;
        }

        private void OpenDiag()
        {
            AppLog.I("ui", "у меня не работает: проверка");
            // Back from diagnosis returns to the page it was opened from. When that page was diag
            // itself or services, it returns home instead.
            _diagReturn = _page == "diag" || _page == "services" ? "home" : _page;
            ShowPage("diag");
            RunDiagnosisAsync();
        }

        private void DiagBack()
        {
            // Any running check is cancelled before leaving, so its results do not land on the
            // page later.
            CancelDiagnosis();
            ShowPage(_diagReturn);
        }

        private void CancelDiagnosis()
        {
            _diagCts?.Cancel();
            _diagCts = null;
        }

        /// <summary>
        /// Each run owns its own token source, captured by the closures below. Starting a new run
        /// cancels the old one, and the old run's progress and result are then ignored.
        /// </summary>
        private async Task RunDiagnosisAsync()
        {
            CancelDiagnosis();
            CancellationTokenSource cts = new CancellationTokenSource();
            _diagCts = cts;
            _diagnosis = null;
            BuildCheckRows(Supervisor.DiagnosisPlan);
            int total = Supervisor.DiagnosisPlan.Count;
            // A set, so repeated reports for one check count only once toward progress.
            HashSet<string> finished = new HashSet<string>();
            _verdict.Running("Начинаю…", 0);
            foreach (Control control in new Control[] { _doneSection, _todoSection, _diagButtons, _diagSendHint })
            {
                Ui.SetShown(control, false);
            }
            bool done = false;
            // Progress<T> built on the UI thread posts its callbacks back to that thread. The done
            // flag drops reports that arrive after the final result has been shown.
            Progress<DiagnosisCheck> progress = new Progress<DiagnosisCheck>(check =>
            {
                if (cts.IsCancellationRequested || done)
                {
                    return;
                }
                CheckRow row;
                if (_checkRows.TryGetValue(check.Id, out row))
                {
                    row.Set(check.State, check.Detail);
                }
                if (check.State != CheckState.Waiting && check.State != CheckState.Running)
                {
                    finished.Add(check.Id);
                }
                // Progress is finished checks over the plan size; for example, 3 of 6 gives 0.5.
                // The label names the running check and turns into a summary message once every
                // check has finished.
                _verdict.Running(
                    check.State == CheckState.Running ? check.Title + "…"
                        : finished.Count >= total ? "Подвожу итог…"
                        : "Проверяю…",
                    (double)finished.Count / total);
            });
            try
            {
                Diagnosis diagnosis = await _supervisor.DiagnoseAsync(progress, cts.Token);
                done = true;
                if (cts.IsCancellationRequested)
                {
                    return;
                }
                _diagnosis = diagnosis;
                // The final states are written to the rows again, because the last progress posts
                // may have been dropped by the done flag.
                foreach (DiagnosisCheck check in diagnosis.Checks)
                {
                    CheckRow row;
                    if (_checkRows.TryGetValue(check.Id, out row))
                    {
                        row.Set(check.State, check.Detail);
                    }
                }
                ShowDiagResult(diagnosis);
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                // A failure shows a Fail verdict and only the buttons row, so "again" stays
                // reachable. The send hint stays hidden.
                done = true;
                if (cts.IsCancellationRequested)
                {
                    return;
                }
                AppLog.W("ui", "проверка «что сломалось»: " + error.Message);
                _verdict.Result(DiagnosisSeverity.Fail, "Проверка не удалась", error.Message);
                Ui.SetShown(_diagButtons, true);
            }
            finally
            {
                // The field is cleared only if it still holds this run's source, so a newer run's
                // source is not dropped.
                if (ReferenceEquals(_diagCts, cts))
                {
                    _diagCts = null;
                }
            }
        }

        /// <summary>
        /// Replaces all rows, disposing the old ones, and puts a divider between neighbours. Later
        /// progress for an id that is not in the plan finds no row and changes nothing.
        /// </summary>
        private void BuildCheckRows(IReadOnlyList<DiagnosisCheck> plan)
        {
            _checks.SuspendLayout();
            foreach (Control old in _checks.Controls.Cast<Control>().ToList())
            {
                _checks.Controls.Remove(old);
                old.Dispose();
            }
            _checkRows.Clear();
            for (int index = 0; index < plan.Count; index++)
            {
                if (index > 0)
                {
                    _checks.Controls.Add(new Divider());
                }
                CheckRow row = new CheckRow(plan[index].Title) { Anchor = AnchorStyles.Left | AnchorStyles.Right };
                row.Set(plan[index].State, plan[index].Detail);
                _checkRows[plan[index].Id] = row;
                _checks.Controls.Add(row);
            }
            _checks.ResumeLayout();
            Theme.Paint(_checks);
            // Deferred with BeginInvoke so the cascade runs after the new rows have been laid out.
            BeginInvoke(new Action(() => _host.Cascade(_checkRows.Values, false)));
        }

        /// <summary>
        /// Fills the verdict and both cards, and hides a section when its list is empty. It also
        /// resets the send button from any earlier "sent" state.
        /// </summary>
        private void ShowDiagResult(Diagnosis d)
        {
            _verdict.Result(d.Severity, d.Headline, d.Text);
            Clear(_doneCard);
            foreach (string done in d.Done)
            {
                _doneCard.Controls.Add(new NoteLine(Glyph.Check, Tone.Good, done));
            }
            Ui.SetShown(_doneSection, d.Done.Count > 0);
            Clear(_todoCard);
            foreach (DiagnosisTodo todo in d.Todo)
            {
                NoteLine note = new NoteLine(Glyph.Chevron, Tone.Accent, todo.Text);
                PillButton action = ActionButton(todo.Action);
                _todoCard.Controls.Add(action == null ? note : Row(note, action));
            }
            Ui.SetShown(_todoSection, d.Todo.Count > 0);
            // The send button is highlighted unless the verdict is Ok.
            _diagSend.Kind = d.Severity == DiagnosisSeverity.Ok ? ButtonKind.Default : ButtonKind.Accent;
            _diagSend.Text = "Отправить разработчику";
            _diagSend.Glyph = Glyph.Send;
            _diagSend.Enabled = true;
            Ui.SetShown(_diagButtons, true);
            Ui.SetShown(_diagSendHint, true);
            Theme.Paint(_doneCard);
            Theme.Paint(_todoCard);
            _host.PerformLayout();
            BeginInvoke(new Action(() => _host.Cascade(new Control[] { _verdict, _doneSection, _todoSection, _diagButtons, _diagSendHint }, false)));
        }

        private static void Clear(Control box)
        {
            // Copied to a list first, because removing controls while enumerating Controls would
            // change the collection under the loop.
            foreach (Control old in box.Controls.Cast<Control>().ToList())
            {
                box.Controls.Remove(old);
                old.Dispose();
            }
        }

        /// <summary>
        /// Returns null for actions without a label, and callers then show no button. The Reconnect
        /// label depends on the service state when the button is built, not when it is clicked.
        /// </summary>
        private PillButton ActionButton(DiagnosisAction action)
        {
            bool off = _supervisor.Status is ServiceStatus.Off;
            string text;
            switch (action)
            {
                case DiagnosisAction.Reconnect: text = off ? "Подключить" : "Переподключить"; break;
                case DiagnosisAction.EnableSensitiveAi: text = "Включить"; break;
                case DiagnosisAction.RefreshSubscription: text = "Обновить"; break;
                case DiagnosisAction.SwitchProfile: text = "К подпискам"; break;
                case DiagnosisAction.OpenServers: text = "К серверам"; break;
                case DiagnosisAction.FallBack: text = "Всё через VPN"; break;
                case DiagnosisAction.DisableForeign: text = "Выключить"; break;
                case DiagnosisAction.SendReport: text = "Отправить"; break;
                default: return null;
            }
            PillButton button = new PillButton(text, Glyph.None, ButtonKind.Default);
            button.Click += async (_, __) =>
            {
                AppLog.I("ui", "что сломалось, действие: " + action);
                // Disabled while the action runs. On success it shows "done" and stays disabled;
                // on false it is enabled again for another try.
                button.Enabled = false;
                if (await RunDiagActionAsync(action))
                {
                    button.Text = "Готово";
                    button.Glyph = Glyph.Check;
                }
                else
                {
                    button.Enabled = true;
                }
            };
            return button;
        }

        /// <summary>
        /// Returns true when the action finished. Navigation actions return false so their button
        /// stays clickable, and any exception shows a toast and returns false.
        /// </summary>
        private async Task<bool> RunDiagActionAsync(DiagnosisAction action)
        {
            try
            {
                switch (action)
                {
                    case DiagnosisAction.Reconnect:
                        if (_supervisor.Status is ServiceStatus.Off)
                        {
                            // When the service is off, the normal toggle connects it. Otherwise it
                            // is stopped and started again.
                            Toggle();
                        }
                        else
                        {
                            await _supervisor.StopAsync(false);
                            _supervisor.Start();
                        }
                        return true;
                    case DiagnosisAction.EnableSensitiveAi:
                        _store.Update(s => s.SensitiveAi = true);
                        ShowToast("Включена работа с чувствительными нейросетями");
                        return true;
                    case DiagnosisAction.RefreshSubscription:
                        SubscriptionProfileRecord active = SubscriptionProfiles.Active(_store.Current);
                        // With no active profile nothing is refreshed, yet the action still counts
                        // as done.
                        if (active != null)
                        {
                            await RefreshProfileAsync(active.Id);
                        }
                        return true;
                    case DiagnosisAction.SwitchProfile:
                        ShowPage("subs");
                        return false;
                    case DiagnosisAction.OpenServers:
                        ShowPage("servers");
                        return false;
                    case DiagnosisAction.FallBack:
                        // Switches routing to send everything through the tunnel, and restarts
                        // only a running service so the new mode applies.
                        _store.Update(s => s.RoutingMode = RoutingMode.TunnelAll);
                        if (!(_supervisor.Status is ServiceStatus.Off))
                        {
                            await _supervisor.StopAsync(false);
                            _supervisor.Start();
                        }
                        return true;
                    case DiagnosisAction.DisableForeign:
                        await _supervisor.DisableForeignAsync();
                        ShowToast("Мешающие программы выключены");
                        return true;
                    case DiagnosisAction.SendReport:
                        return SendDiagReport();
                }
            }
            catch (Exception error)
            {
                ShowToast("Не получилось: " + error.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns whether the report was queued. When sending is disabled in this build, it shows
        /// a toast and returns false.
        /// </summary>
        private bool SendDiagReport()
        {
            AppLog.I("ui", "у меня не работает: отправка отчёта");
            if (!_diag.Enabled)
            {
                ShowToast("В этой сборке отправка отчётов не настроена. Воспользуйтесь «Собрать диагностику».");
                return false;
            }
            // The last diagnosis text goes first when there is one, followed by the general
            // DiagnosticsText.
            string diagnosis = _diagnosis != null ? _diagnosis.ToReportText() + "\n" : "";
            bool queued = _diag.Report(
                DiagKind.Broken,
                "пользователь нажал «У меня не работает»\n\n" + diagnosis + DiagnosticsText(),
                true);
            ShowToast(queued ? "Отчёт отправляется разработчику вместе с журналом. Спасибо!" : "Не удалось поставить отчёт в очередь");
            return queued;
        }

        private Box BuildGuide()
        {
            Box page = Page();
            RoundButton back = new RoundButton(Glyph.Back) { AccessibleName = "Назад" };
            // Back returns to _guideReturn, which is set outside this method.
            back.Click += (_, __) => ShowPage(_guideReturn);
            Box titles = new Box { Gap = Ui.S(2), Anchor = AnchorStyles.Left | AnchorStyles.Right };
            titles.Controls.Add(new TextLine("Как пользоваться", 16.5f, Tone.Text, false, true));
            titles.Controls.Add(new TextLine("Коротко о том, что к чему", 9.5f, Tone.Muted, false, false));
            page.Controls.Add(Row(back, titles));
            PillButton diagnostics = new PillButton("Проверить сейчас", Glyph.Help, ButtonKind.Default);
            diagnostics.Click += (_, __) => OpenDiag();
            PillButton servicesButton = new PillButton("Открыть «Сервисы»", Glyph.Apps, ButtonKind.Default);
            servicesButton.Click += (_, __) => ShowPage("services");

            // The button, leaks and share sections also host the shared state controls
            // _guideTunState, _guideLeakState and _guideShareState. Two other sections carry
            // wrapped buttons that open diagnosis or the services page.
            AddGuidePart(page, "button", Glyph.Power, "Кнопка и режимы", false, GuideText(GuideButton), _guideTunState);
            AddGuidePart(page, "states", Glyph.Info, "Что значат надписи", false, GuideText(GuideStates));
            AddGuidePart(page, "servers", Glyph.Server, "Серверы и подписки", false, GuideText(GuideServers));
            AddGuidePart(page, "broken", Glyph.Help, "Что-то не работает", false, GuideText(GuideBroken), Wrap(diagnostics));
            AddGuidePart(page, "services", Glyph.Apps, "Сервисы: что через VPN, что напрямую", false, GuideText(GuideServices), Wrap(servicesButton));
            AddGuidePart(page, "leaks", Glyph.Lock, "Чтобы ничего не утекало мимо VPN", false, GuideText(GuideLeaks), _guideLeakState);
            AddGuidePart(page, "updates", Glyph.Download, "Обновления", false, GuideText(GuideUpdates));
            AddGuidePart(page, "share", Glyph.Globe, "Раздача VPN в локальной сети", true, GuideText(GuideShare), _guideShareState);
            AddGuidePart(page, "iphone", Glyph.Download, "iPhone и iPad", false, GuideText(GuideIphone));
            page.Controls.Add(new TextLine("Остались вопросы — отправьте отчёт через «Что сломалось» и напишите, что непонятно.", 9, Tone.Muted, false, false)
            {
                Margin = new Padding(S(4), S(2), 0, 0)
            });
            // Kept in _guidePage so other code can reach the built page.
            _guidePage = page;
            return page;
        }
    }
}
