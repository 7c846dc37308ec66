/*
 * Builds and drives three pages of the main form: a collapsible usage guide, a network check
 * ("recon") page and a per-service routing list. Guide parts remember which are open by id in
 * _guideOpen, and RenderGuide only rewrites three status lines from the current settings and admin
 * rights. Recon runs ReconRunner.Run on a worker task, posts progress back to the UI thread with
 * BeginInvoke, then reports, stores the run and refreshes the history. The services list is
 * rebuilt only when a signature of mode, theme, search text, collapsed groups and choices changes.
 * Search input is debounced by a timer, and focus is restored by control Tag after each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiveNix.Core;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Recon;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;
namespace MiveNix.Win7
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Shared style for guide body text: 9.5pt, muted tone, used so every guide paragraph looks
        /// the same.
        /// </summary>
        static TextLine GuideText(string text) => new TextLine(text, 9.5f, Tone.Muted, false, false);

        /// <summary>
        /// Adds one collapsible card (header plus indented body) to the guide page and registers it
        /// under id, so ToggleGuidePart can later find its header and body. A second call with the
        /// same id replaces the registered pair.
        /// </summary>
        void AddGuidePart(Box page, string id, Glyph glyph, string title, bool testing, params Control[] body)
        {
            var card = Box.Card(Fill.Surface, Edge.Border);
            card.Padding = new Padding(S(12), S(4), S(14), S(4));
            card.Gap = 0;
            var header = new GuideHeader(glyph, title)
            {
                Badge = testing ? "в тестировании" : "",
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
            };
            var shell = new Box
            {
                Gap = S(10),
                Margin = new Padding(S(50), 0, 0, S(14)),
            };
            shell.Controls.AddRange(body);
            // The lambda captures only the id, so the click always goes through the shared open
            // set rather than a per-card flag.
            header.Click += (_, _) => ToggleGuidePart(id);
            card.Controls.Add(header);
            card.Controls.Add(shell);
            page.Controls.Add(card);
            _guideParts[id] = (header, shell);
            // Initial state comes from _guideOpen, so a part the user opened stays open when the
            // guide is rendered again.
            bool open = _guideOpen.Contains(id);
            header.Open = open;
            Ui.SetShown(shell, open);
        }

        void ToggleGuidePart(string id)
        {
            // Unknown ids are ignored, since only parts added through AddGuidePart are registered.
            if (!_guideParts.TryGetValue(id, out var part)) return;
            // Flips membership in the shared set; the header and body are then synced to that set,
            // which is the single source of truth.
            bool open = !_guideOpen.Contains(id);
            if (open) _guideOpen.Add(id); else _guideOpen.Remove(id);
            part.Head.Open = open;
            Ui.SetShown(part.Body, open);
            // The guide page is laid out before the host arranges, so the host sees the body's new
            // size.
            _guidePage.PerformLayout();
            _host.Arrange();
            // Only opening is followed by a cascade, and it is posted with BeginInvoke so it runs
            // after the current layout pass has finished.
            if (open) BeginInvoke(new Action(() => _host.Cascade(new Control[] { part.Body }, false)));
        }

        void OpenGuide()
        {
            AppLog.I("ui", "открыть «Как пользоваться»");
            // Return target is kept only for home or settings; from any other page Back leads to
            // settings, e.g. opening from "recon" returns to settings.
            _guideReturn = _page == "home" || _page == "settings" ? _page : "settings";
            RenderGuide();
            ShowPage("guide");
        }

        void RenderGuide()
        {
            var s = _store.Current;
            bool admin = Program.IsAdministrator();
            // TUN only takes effect when it is chosen and the process has admin rights; otherwise
            // the text says the system proxy is in use.
            _guideTunState.Text = !s.Win7Tun
                ? "Сейчас: системный прокси — через VPN идут браузеры и программы, которые его понимают."
                : admin
                    ? "Сейчас: режим TUN — через VPN идут все программы."
                    : "Сейчас: режим TUN выбран, но программа запущена без прав администратора — работает системный прокси.";
            // Leak guard is reported as active only when it is on and TUN is effective (chosen and
            // admin), matching the three cases the text distinguishes.
            _guideLeakState.Text = !s.LeakGuard
                ? "Сейчас защита от утечек выключена."
                : s.Win7Tun && admin
                    ? "Сейчас защита от утечек включена и действует."
                    : "Сейчас защита от утечек включена, но действует только в режиме TUN.";
            var address = _supervisor.LanShareAddress;
            // An empty LanShareAddress while sharing is on is reported as "address not found"
            // instead of showing an empty proxy.
            _guideShareState.Text = !s.LanShare
                ? "Сейчас раздача выключена."
                : address.Length > 0
                    ? "Сейчас раздача включена: на другом устройстве укажите прокси " + address + "."
                    : "Сейчас раздача включена, но адрес компьютера в локальной сети не найден.";
        }

        // --- Разведка

        Box BuildRecon()
        {
            var page = Page();
            var back = new RoundButton(Glyph.Back) { AccessibleName = "Назад" };
            back.Click += (_, _) => ShowPage(_reconReturn);
            var titles = new Box { Gap = Ui.S(2), Anchor = AnchorStyles.Left | AnchorStyles.Right };
            titles.Controls.Add(new TextLine("Разведка", 16.5f, Tone.Text, false, true));
            titles.Controls.Add(new TextLine("Что в этой сети открыто и что режут — мимо VPN. Отчёт уходит разработчику", 9.5f, Tone.Muted, false, false));
            page.Controls.Add(Row(back, titles));

            // карточка запуска: история, поле заметки, кнопка, подсказка
            var launch = Box.Card(Fill.Surface, Edge.Border);
            launch.Controls.Add(_reconHistory);
            launch.Controls.Add(_reconNote);
            // The task is discarded; RunReconAsync catches its own failures and guards against
            // overlapping runs.
            _reconStart.Click += (_, _) => { _ = RunReconAsync(); };
            launch.Controls.Add(_reconStart);
            launch.Controls.Add(_reconHint);
            page.Controls.Add(launch);

            // итог — появляется при запуске
            page.Controls.Add(_reconVerdict);
            // Verdict and "what is visible" sections stay hidden until a run starts or finishes.
            Ui.SetShown(_reconVerdict, false);

            // проверки
            _reconChecks.Padding = new Padding(S(16), S(2), S(16), S(2));
            _reconChecks.Gap = 0;
            page.Controls.Add(_reconChecks);

            // «Что видно»: строки испытаний — показываются по итогу
            _reconLinesSection.Controls.Add(new SectionLabel("Что видно"));
            _reconLinesSection.Controls.Add(_reconLines);
            page.Controls.Add(_reconLinesSection);
            Ui.SetShown(_reconLinesSection, false);

            // Rows are created up front from the initial groups so progress updates can find them
            // by id in _reconRows.
            BuildReconRows(ReconRunner.InitialGroups());
            RenderReconHistory();
            return page;
        }

        void OpenRecon()
        {
            AppLog.I("ui", "открыть «Разведку»");
            if (_page != "recon")
                _reconReturn = _page is "diag" or "services" or "guide" ? "home" : _page;
            RenderReconHistory();
            ReconTargets.Prefetch(Program.DataDir);    // подготовить карту сервисов заранее, не в момент нажатия
            ShowPage("recon");
        }

        void RenderReconHistory()
        {
            // Rebuilds the history block from scratch on every call, so repeated calls never
            // duplicate lines.
            Clear(_reconHistory);
            var runs = ReconRunner.History(Program.DataDir);
            _reconHistory.Controls.Add(new TextLine(
                runs.Count == 0
                    ? "Здесь ещё не проверяли. Проверьте один раз дома и один раз там, где интернет режут (работа, дача, другой город)."
                    : "Прошлые проверки:", 9.5f, Tone.Text, false, false));
            // At most three runs are shown, in the order History returns them.
            foreach (var r in runs.Take(3))
                _reconHistory.Controls.Add(new TextLine(r.Summary, 9f, Tone.Muted, false, false));
            Theme.Paint(_reconHistory);
        }

        /// <summary>
        /// Replaces all check rows: one CheckRow per group, a Divider between rows only (n groups
        /// give n−1 dividers), and _reconRows keyed by group Id; a repeated Id keeps the last row.
        /// Layout is suspended so the batch of adds lays out once.
        /// </summary>
        void BuildReconRows(IReadOnlyList<DiagnosisCheck> groups)
        {
            _reconChecks.SuspendLayout();
            Clear(_reconChecks);
            _reconRows.Clear();
            for (int i = 0; i < groups.Count; i++)
            {
                if (i > 0) _reconChecks.Controls.Add(new Divider());
                var row = new CheckRow(groups[i].Title) { Anchor = AnchorStyles.Left | AnchorStyles.Right };
                row.Set(groups[i].State, groups[i].Detail);
                _reconRows[groups[i].Id] = row;
                _reconChecks.Controls.Add(row);
            }
            _reconChecks.ResumeLayout();
            Theme.Paint(_reconChecks);
        }

        async Task RunReconAsync()
        {
            // Re-entry guard. It is set before the first await, and this method is entered from
            // the UI thread, so a second click cannot start a parallel run.
            if (_reconRunning) return;
            _reconRunning = true;
            _reconStart.Enabled = false;
            _reconStart.Text = "Идёт разведка…";
            Ui.SetShown(_reconLinesSection, false);
            Ui.SetShown(_reconVerdict, true);
            _reconVerdict.Running("Начинаю…", 0);
            // Rows are reset to the initial groups so states from a previous run do not linger.
            BuildReconRows(ReconRunner.InitialGroups());
            _host.PerformLayout();

            // Any supervisor state other than Off counts as running for the recon input.
            bool running = _supervisor.Status is not ServiceStatus.Off;
            var input = ReconRunner.InputFrom(_store.Current, _reconNote.Text, running,
                "ядро sing-box, TUN " + (_store.Current.Win7Tun ? "да" : "нет") + ", защита от утечек " + (_store.Current.LeakGuard ? "да" : "нет"));
            AppLog.I("ui", "разведка: начать");
            try
            {
                // ReconRunner.Run executes on a worker task; the progress callback therefore posts
                // its UI work with BeginInvoke and skips it once the form is disposed, since
                // posting needs a live window.
                ReconOutcome outcome = await Task.Run(() => ReconRunner.Run(input, p =>
                {
                    if (IsDisposed) return;
                    BeginInvoke(new Action(() =>
                    {
                        foreach (var g in p.Groups)
                            if (_reconRows.TryGetValue(g.Id, out var row)) row.Set(g.State, g.Detail);
                        // The first group in Running state names the current step; with none, a
                        // generic "checking" label is used.
                        var active = p.Groups.FirstOrDefault(g => g.State == MiveNix.Core.Diagnostics.CheckState.Running);
                        // Progress fraction is Done/Total, or 0 when Total is 0; e.g. 3 of 12
                        // gives 0.25. Once Done reaches Total the text switches to "summing up".
                        _reconVerdict.Running(p.Done >= p.Total ? "Подвожу итог…" : $"{active?.Title ?? "Проверяю"}… {p.Done} из {p.Total}",
                            p.Total == 0 ? 0 : (double)p.Done / p.Total);
                    }));
                }, default, true, to => _supervisor.Guard.OpenIcmp(to), Program.DataDir));

                // After the await execution is back on the UI thread, so final states are applied
                // directly; this leaves every row on the outcome's value whichever progress posts
                // were delivered.
                foreach (var g in outcome.Groups)
                    if (_reconRows.TryGetValue(g.Id, out var row)) row.Set(g.State, g.Detail);

                // история и отправка
                bool sent = _diag.Enabled && _diag.Report(DiagKind.Diagnosis, outcome.Report, true);
                // The run is stored before RenderReconHistory at the end, so the new run appears
                // in the history list.
                ReconRunner.Remember(Program.DataDir, outcome);

                // NoNet maps to Fail and Normal maps to Ok. Every other mode shows as Warning.
                var tier = outcome.Verdict.Mode == NetMode.NoNet ? DiagnosisSeverity.Fail
                    : outcome.Verdict.Mode == NetMode.Normal ? DiagnosisSeverity.Ok : DiagnosisSeverity.Warning;
                // The tail depends only on whether the report was sent.
                var tail = sent ? "Отчёт отправлен разработчику. Спасибо!"
                                : "Отчёт не отправлен: в этой сборке нет отправки. Нажмите «Собрать диагностику» в настройках.";
                _reconVerdict.Result(tier, outcome.Verdict.Headline, tail);

                // «Что видно» — текстовые строки испытаний
                Clear(_reconLines);
                // Each verdict line becomes a chevron note; the section is shown only after a
                // successful run.
                foreach (var line in outcome.Verdict.Lines)
                    _reconLines.Controls.Add(new NoteLine(Glyph.Chevron, Tone.Accent, line));
                Theme.Paint(_reconLines);
                Ui.SetShown(_reconLinesSection, true);
                RenderReconHistory();
            }
            catch (Exception ex)
            {
                // Any failure, including from Report or Remember, ends in a Fail verdict with the
                // exception message; rows keep whatever state they last had.
                AppLog.W("ui", "разведка: " + ex.Message);
                _reconVerdict.Result(DiagnosisSeverity.Fail, "Разведка не удалась", ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, re-enabling the button with its "check again"
                // label.
                _reconRunning = false;
                _reconStart.Enabled = true;
                _reconStart.Text = "Проверить ещё раз";
                _host.PerformLayout();
            }
        }

        // --- Сервисы

        Box BuildServices()
        {
            var page = Page();
            var back = new RoundButton(Glyph.Back) { AccessibleName = "Назад" };
            back.Click += (_, _) => ShowPage("home");
            var titles = new Box { Gap = Ui.S(2), Anchor = AnchorStyles.Left | AnchorStyles.Right };
            titles.Controls.Add(new TextLine("Сервисы", 16.5f, Tone.Text, false, true));
            titles.Controls.Add(_servicesSubtitle);
            _servicesReset.Click += async (_, _) => await ResetServicesAsync();
            page.Controls.Add(Row(back, titles, _servicesReset));

            _servicesAll.Controls.Add(new TextLine(
                "Сейчас включено «Всё через VPN»: все сервисы идут через туннель. Выбор ниже сохранён и заработает в режиме «Россия напрямую».",
                9.5f, Tone.Text, false, false));
            var direct = new PillButton("Россия напрямую", Glyph.None, ButtonKind.Default);
            // Switching back to "Russia direct" saves the mode, redraws, and restarts the
            // supervisor if it is running, stop before start, so the new mode is applied to the
            // live connection.
            direct.Click += async (_, _) =>
            {
                AppLog.I("ui", "сервисы: вернуть «Россия напрямую»");
                _store.Update(s => s.RoutingMode = RoutingMode.RuDirectRest);
                Render();
                if (_supervisor.Status is not ServiceStatus.Off)
                {
                    await _supervisor.StopAsync(false);
                    _supervisor.Start();
                }
            };
            _servicesAll.Controls.Add(Wrap(direct));
            page.Controls.Add(_servicesAll);

            page.Controls.Add(new TextLine("Включено — через VPN. Выключено — напрямую, мимо VPN: быстрее, но сервис видит ваш настоящий адрес.", 9f, Tone.Muted, false, false)
            { Margin = new Padding(S(4), 0, 0, 0) });

            // Each keystroke restarts the delay timer, so rendering waits until typing pauses.
            _servicesSearch.Box.TextChanged += (_, _) => { _servicesSearchDelay.Stop(); _servicesSearchDelay.Start(); };
            // The timer is stopped first so it fires once per pause; the trimmed query then drives
            // RenderServices.
            _servicesSearchDelay.Tick += (_, _) => { _servicesSearchDelay.Stop(); _servicesQuery = _servicesSearch.Text.Trim(); RenderServices(); };
            page.Controls.Add(_servicesSearch);

            page.Controls.Add(_servicesList);
            return page;
        }

        /// <summary>
        /// Services whose current choice counts as changed, in catalog order.
        /// </summary>
        List<ServiceItem> ChangedServices()
        {
            var choices = _store.Current.ServiceChoices;
            return ServiceCatalog.Services.Where(s => ServiceLabels.IsChanged(s, choices)).ToList();
        }

        /// <summary>
        /// Header texts, the reset button and the "all through VPN" notice are updated on every
        /// call, even while busy; only the list rebuild is skipped while _servicesBusy is set or
        /// the signature is unchanged, unless force is true.
        /// </summary>
        void RenderServices(bool force = false)
        {
            var s = _store.Current;
            var changed = ChangedServices();
            _servicesRow.Refresh("Сервисы", changed.Count == 0 ? "Что идёт через VPN, а что напрямую" : "Изменено: " + string.Join(", ", changed.Select(c => c.Title)));
            _servicesSubtitle.Text = changed.Count == 0 ? "Всё как по умолчанию" : $"Изменено: {changed.Count} {Plural(changed.Count, "сервис", "сервиса", "сервисов")}";
            Ui.SetShown(_servicesReset, s.ServiceChoices.Count > 0);
            var all = s.RoutingMode == RoutingMode.TunnelAll;
            Ui.SetShown(_servicesAll, all);
            if (_servicesBusy) return;
            // Sorted collapsed ids and choice keys make the signature independent of set and
            // dictionary order. Example: TunnelAll off, dark theme, empty query, group "a"
            // collapsed and no choices gives "False|True||a|". A header click changes the
            // collapsed set, so it always passes this check.
            var sig = string.Join("|", new object[]
            {
                all, Theme.Current.IsDark, _servicesQuery,
                string.Join(",", _servicesCollapsed.OrderBy(x => x)),
                string.Join(",", s.ServiceChoices.OrderBy(x => x.Key).Select(x => x.Key + "=" + x.Value)),
            });
            if (!force && sig == _servicesSig) return;
            _servicesSig = sig;
            // Records the string Tag of the focused control (service id for toggles, "group:" plus
            // id for headers) so the same element can be refocused after rebuilding.
            string? focusedTag = _servicesList.Controls.Cast<Control>().SelectMany(Flatten).Select(c => c.Focused ? c.Tag as string : null).FirstOrDefault(t => t != null);
            _servicesList.SuspendLayout();
            // Controls are copied to a list before removal because the collection changes during
            // the loop, and each is disposed since removing a control does not dispose it.
            foreach (Control c in _servicesList.Controls.Cast<Control>().ToList()) { _servicesList.Controls.Remove(c); c.Dispose(); }
            bool searching = _servicesQuery.Length > 0;
            bool shown = false;
            foreach (var group in ServiceCatalog.Groups)
            {
                // Items are filtered by group and search text; groups with no matches get no
                // header at all.
                var items = ServiceCatalog.Services.Where(x => x.Group == group.Id && ServiceLabels.Matches(x, _servicesQuery)).ToList();
                if (items.Count == 0) continue;
                shown = true;
                // While searching every matching group is open and headers cannot be toggled.
                bool open = searching || !_servicesCollapsed.Contains(group.Id);
                var header = new GroupHeader(group.Title)
                {
                    Tag = "group:" + group.Id,
                    Count = items.Count,
                    Changed = items.Count(x => ServiceLabels.IsChanged(x, s.ServiceChoices)),
                    Open = group.Id == _servicesToggled ? !open : open,
                    Toggleable = !searching,
                };
                string id = group.Id;
                header.Click += (_, _) =>
                {
                    // Remove returns false when the id was not collapsed, in which case it is
                    // added; this flips the group's collapsed state in one line.
                    if (!_servicesCollapsed.Remove(id)) _servicesCollapsed.Add(id);
                    _servicesToggled = id;
                    RenderServices();
                };
                // The toggled group's header is built in its previous state and switched to the
                // new one on a later posted message, so the change happens on a control already
                // laid out; the disposal check covers a rebuild that replaced it in between.
                if (group.Id == _servicesToggled) BeginInvoke(new Action(() => { if (!header.IsDisposed) header.Open = open; }));
                _servicesList.Controls.Add(header);
                // Collapsed groups show only their header, with no card.
                if (!open) continue;
                var card = Box.Card(Fill.Surface, Edge.Border);
                card.Padding = new Padding(S(16), S(2), S(16), S(2));
                card.Gap = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) card.Controls.Add(new Divider { Margin = new Padding(S(50), 0, 0, 0) });
                    card.Controls.Add(ServiceBlock(items[i], s.ServiceChoices, all));
                }
                _servicesList.Controls.Add(card);
                // Only the just-opened group's card is cascaded, after layout, via BeginInvoke.
                if (group.Id == _servicesToggled) BeginInvoke(new Action(() => _host.Cascade(new Control[] { card }, false)));
            }
            // Cleared so only the render caused by the click treats that group specially.
            _servicesToggled = null;
            // Shown when no group had any matching service.
            if (!shown)
                _servicesList.Controls.Add(new TextLine("Ничего не найдено", 9.5f, Tone.Muted, false, false) { Margin = new Padding(S(4), S(8), 0, 0) });
            _servicesList.ResumeLayout(true);
            // вернуть фокус на тот же элемент после перестройки списка
            if (focusedTag != null)
                _servicesList.Controls.Cast<Control>().SelectMany(Flatten).FirstOrDefault(c => c.Tag as string == focusedTag && c.TabStop)?.Focus();
        }

        /// <summary>
        /// Depth-first, pre-order walk yielding the root and every nested control lazily.
        /// </summary>
        static IEnumerable<Control> Flatten(Control root)
        {
            yield return root;
            foreach (Control c in root.Controls)
                foreach (var x in Flatten(c)) yield return x;
        }

        /// <summary>
        /// Builds one service row: a toggle, an optional reset button for a service-specific
        /// choice, and, for games only, the companion panel.
        /// </summary>
        Control ServiceBlock(ServiceItem service, IReadOnlyDictionary<string, string> choices, bool all)
        {
            var block = new Box { Gap = 0 };
            // In "all through VPN" mode every service is shown as VPN and the toggle is disabled;
            // otherwise the effective route comes from the catalog and current choices.
            var route = all ? ServiceRoute.Vpn : ServiceCatalog.Effective(service, choices);
            bool own = ServiceLabels.HasOwnChoice(service, choices);
            // Text about being pulled along is computed only for platform services outside "all"
            // mode, else empty.
            string pulled = service.IsPlatform && !all ? ServiceLabels.PulledText(service, choices) : "";
            string color;
            // Services without an entry in ServiceColors get a fixed gray.
            var row = new ServiceToggle(service.Title, ColorTranslator.FromHtml(
                ServiceColors.TryGetValue(service.Id, out color) ? color : "#6E7681"))
            {
                Tag = service.Id,
                Checked = route == ServiceRoute.Vpn,
                Enabled = !all,
                Sub = all ? ""
                    : own ? " · выбрано отдельно"
                    : service.IsPlatform && pulled.Length > 0 ? ""
                    : ServiceLabels.IsChanged(service, choices) ? " · изменено"
                    : " · по умолчанию",
                Extra = string.Join("\n", new[] { pulled, service.Note }.Where(x => x.Length > 0)),
            };
            row.CheckedChanged += on =>
            {
                // While a change is being applied the toggle is put back and no new route is
                // requested.
                if (_servicesBusy) { row.Checked = !on; return; }   // пока идёт применение, выбор не меняем
                _ = SetServiceRouteAsync(service, on ? ServiceRoute.Vpn : ServiceRoute.Direct);
            };
            block.Controls.Add(row);

            // The reset button exists only for a service-specific choice outside "all" mode; it
            // sets the route back to Default.
            if (!all && own)
            {
                var reset = new PillButton("Сбросить: идти следом за играми", Glyph.None, ButtonKind.Ghost)
                {
                    AccessibleName = service.Title + ": сбросить свой выбор",
                };
                reset.Click += (_, _) => _ = SetServiceRouteAsync(service, ServiceRoute.Default);
                block.Controls.Add(new Box { Flow = Flow.Wrap, Margin = new Padding(S(42), 0, 0, S(6)), Controls = { reset } });
            }

            // связанные сервисы — только под играми
            if (service.IsGame)
            {
                var kin = ServiceCatalog.Companions(service);
                if (kin.Count > 0) block.Controls.Add(Companions(service, kin, choices, all));
            }
            return block;
        }

        /// <summary>
        /// Builds the panel of services tied to a game, each line showing its effective route and,
        /// outside "all" mode, a caption. Companion ids must be unique, because ToDictionary throws
        /// on a duplicate key.
        /// </summary>
        CompanionPanel Companions(ServiceItem game, IReadOnlyList<ServiceItem> companions, IReadOnlyDictionary<string, string> choices, bool all)
        {
            var panel = new CompanionPanel
            {
                Enabled = !all,   // в режиме «Всё через VPN» выбор не меняется
                Margin = new Padding(S(50), 0, 0, S(10)),
            };
            foreach (var c in companions)
            {
                var route = all ? ServiceRoute.Vpn : ServiceCatalog.Effective(c, choices);
                panel.Lines.Add(new CompanionPanel.Line
                {
                    Id = c.Id,
                    Title = c.Title,
                    ViaVpn = route == ServiceRoute.Vpn,
                    Caption = all ? "" : ServiceLabels.CompanionCaption(c, game, choices),
                });
            }
            // Screen readers get the whole panel as one sentence, e.g. "Game, with the game: X —
            // via VPN; Y — direct, caption".
            panel.AccessibleName = game.Title + ", вместе с игрой: "
                + string.Join("; ", panel.Lines.Select(l => l.Title + " — " + (l.ViaVpn ? "через VPN" : "напрямую") + (l.Caption.Length > 0 ? ", " + l.Caption : "")));
            var byId = companions.ToDictionary(c => c.Id);
            // A picked line is mapped back to its ServiceItem by id so the menu acts on the
            // catalog item, not on the display line.
            panel.LinePicked += (line, bounds) => ShowCompanionMenu(panel, byId[line.Id], bounds);
            return panel;
        }
    }
}
