/*
 * Builds the main window's pages (setup, home, servers, subscriptions, settings) as trees of cards
 * and wires their buttons and toggles to store updates and async actions. ShowPage records the new
 * page, marks the side-menu item chosen by Section, and swaps the host content. It then recomputes
 * orb visibility and layout before sliding in the elements that CascadeOf returns.
 * UpdateLayoutMode derives the nav width, the home grid flow and the content width from the client
 * width, and it runs on every navigation and resize. A message filter sends mouse-wheel input to
 * the host scroll and pokes the big button on key presses or mouse movement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MiveNix.Core;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Storage;

namespace MiveNix.Win7
{
    /// <summary>
    /// Главное окно VPN клиента для Windows 7. Работает поверх MiveNix.Core.
    ///
    /// Окно одно: разделы – страницы внутри него. Они сменяют друг друга с плавной анимацией.
    /// </summary>
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Starts true. The settings toggle handlers that check it, and SetTheme, return at once
        /// while it is set. Control states assigned during startup therefore neither write to the
        /// store nor trigger side effects such as autostart registration.
        /// </summary>
        private bool _loading = true;

        // ================= страницы

        private Box BuildSetup()
        {
            // The setup page is a single column: shield, headline, hint, link card, numbered steps
            // and credit. All are separated by a gap of Ui.S(10).
            var page = new Box { Gap = Ui.S(10) };
            page.Controls.Add(_setupShield);
            page.Controls.Add(new TextLine("Добавьте подписку", 16.5f, Tone.Text, false, true)
            {
                Align = System.Drawing.ContentAlignment.TopCenter,
            });
            page.Controls.Add(new TextLine("Вставьте ссылку из бота. Больше ничего настраивать не нужно.", 10f, Tone.Muted)
            {
                Align = System.Drawing.ContentAlignment.TopCenter,
                Margin = new Padding(0, 0, 0, S(10)),
            });
            var card = Box.Card(Fill.Surface, Edge.Border);
            card.Controls.Add(_url);
            var paste = new PillButton("Вставить", Glyph.Paste, ButtonKind.Default);
            paste.Click += delegate
            {
                // The field changes only when the clipboard holds text; the trimmed text then
                // replaces whatever was typed.
                if (Clipboard.ContainsText()) _url.Text = Clipboard.GetText().Trim();
            };
            var save = new PillButton("Сохранить", Glyph.Plus, ButtonKind.Primary) { Anchor = AnchorStyles.Left | AnchorStyles.Right };
            save.Click += delegate
            {
                // An empty or whitespace-only field does nothing; otherwise the trimmed link goes
                // to ImportFromLink.
                if (_url.Text.Trim().Length > 0) ImportFromLink(_url.Text.Trim());
            };
            card.Controls.Add(Row(paste, save));
            page.Controls.Add(card);

            var steps = new Box { Gap = Ui.S(6), Padding = new Padding(S(6), S(8), 0, 0) };
            steps.Controls.Add(new TextLine("1   Откройте бота MiveNix и скопируйте ссылку подписки", 9.5f, Tone.Muted));
            steps.Controls.Add(new TextLine("2   Нажмите «Вставить» и «Сохранить»", 9.5f, Tone.Muted));
            steps.Controls.Add(new TextLine("3   На главной нажмите большую кнопку", 9.5f, Tone.Muted));
            page.Controls.Add(steps);
            page.Controls.Add(new MadeBy { Margin = new Padding(0, S(18), 0, 0) });
            return page;
        }

        private Box BuildHome()
        {
            // Home has two blocks: the hero card, which holds the big button, status lines and
            // help buttons, and the info column of cards. Both go into _homeGrid.
            var page = Page();

            var hero = Box.Card(Fill.Surface, Edge.Border);
            hero.Padding = new Padding(S(20), S(22), S(20), S(24));
            hero.Gap = S(6);
            // These handlers attach to long-lived fields, so BuildHome must run only once. A
            // second call would add every handler again, and one click on the big button would
            // call Toggle twice.
            _big.Click += delegate { Toggle(); };
            hero.Controls.Add(_big);
            _status.Margin = new Padding(0, S(6), 0, 0);
            hero.Controls.Add(_status);
            hero.Controls.Add(_statusHint);
            hero.Controls.Add(_error);

            var diag = new PillButton("Не работает? Проверить", Glyph.Help, ButtonKind.Ghost) { Anchor = AnchorStyles.None };
            diag.Click += delegate { OpenDiag(); };
            hero.Controls.Add(diag);
            var guide = new PillButton("Как пользоваться", Glyph.Book, ButtonKind.Ghost) { Anchor = AnchorStyles.None };
            guide.Click += delegate { OpenGuide(); };
            hero.Controls.Add(guide);
            // The history is checked only when the page is built. The recon button appears only if
            // no recon has been recorded yet, and it does not appear or disappear later while this
            // page instance lives.
            if (MiveNix.Core.Recon.ReconRunner.History(Program.DataDir).Count == 0)
            {
                var recon = new PillButton("Разведка сети", Glyph.Globe, ButtonKind.Ghost) { Anchor = AnchorStyles.None };
                recon.Click += delegate { OpenRecon(); };
                hero.Controls.Add(recon);
            }

            var info = new Box { Gap = Ui.S(12) };

            _deadSwitch.Click += async delegate
            {
                // The switch button carries the target profile id in its Tag. If the Tag is null
                // or not a string, the click does nothing.
                var id = _deadSwitch.Tag as string;
                if (id != null) await SwitchProfileAsync(id);
            };
            _deadRefresh.Click += delegate
            {
                // The active profile is read from the store at click time, not at build time.
                // RefreshProfileAsync is not awaited, so the handler returns at once.
                var active = SubscriptionProfiles.Active(_store.Current);
                if (active != null) RefreshProfileAsync(active.Id);
            };
            _deadCard.Controls.Add(_deadText);
            _deadCard.Controls.Add(Wrap(_deadSwitch, _deadRefresh));
            info.Controls.Add(_deadCard);

            _updateButton.Click += async delegate { await UpdateNowAsync(); };
            _updateCard.Controls.Add(new TextLine("Доступна новая версия", 10.5f, Tone.Text, true, false));
            _updateCard.Controls.Add(_updateText);
            _updateCard.Controls.Add(Wrap(_updateButton));
            info.Controls.Add(_updateCard);

            _traffic.Controls.Add(_down);
            _traffic.Controls.Add(_up);
            info.Controls.Add(_traffic);

            var cardBox = Box.Card(Fill.Surface, Edge.Border);
            cardBox.Padding = new Padding(S(14), S(12), S(12), S(12));
            // Opens the servers page. Section maps "servers" to itself, so the servers menu item
            // becomes selected.
            _serverRow.Click += delegate { ShowPage("servers"); };
            cardBox.Controls.Add(_serverRow);
            info.Controls.Add(cardBox);

            info.Controls.Add(new SectionLabel("Маршрутизация"));
            var routeCard = Box.Card(Fill.Surface, Edge.Border);
            // Routing changes go to RoutingChanged. The services row opens "services", which
            // Section maps back to "home", so the home menu item stays selected.
            _route.Changed += delegate { RoutingChanged(); };
            routeCard.Controls.Add(_route);
            routeCard.Controls.Add(_routeHint);
            routeCard.Controls.Add(new Divider());
            _servicesRow.Click += delegate { ShowPage("services"); };
            routeCard.Controls.Add(_servicesRow);
            info.Controls.Add(routeCard);

            var checkCard = Box.Card(Fill.Surface, Edge.Border);
            checkCard.Controls.Add(new InfoRow(Glyph.Bolt, false)
            {
                Title = "Проверка соединения",
                Subtitle = "Внешний адрес и доступ к российским сайтам",
            });
            _check.Click += async delegate { await CheckAsync(); };
            checkCard.Controls.Add(_check);
            // The check result starts hidden and sits under the check button in the same card.
            Ui.SetShown(_checkResult, false);
            checkCard.Controls.Add(_checkResult);
            info.Controls.Add(checkCard);

            // UpdateLayoutMode decides whether this grid shows hero and info side by side or
            // stacked.
            _homeGrid.Controls.Add(hero);
            _homeGrid.Controls.Add(info);
            page.Controls.Add(_homeGrid);
            return page;
        }

        private Box BuildServers()
        {
            var page = Page();
            // The measure button sits in the page title next to the subtitle, and its handler
            // awaits MeasureAsync.
            _measure.Click += async delegate { await MeasureAsync(); };
            page.Controls.Add(Title("Серверы", _serversSubtitle, _measure));

            _entriesCard.Padding = new Padding(S(10));
            _entriesCard.Gap = S(8);
            page.Controls.Add(_entriesCard);
            _entriesHint.Margin = new Padding(S(4), 0, 0, 0);
            page.Controls.Add(_entriesHint);
            return page;
        }

        private Box BuildSubs()
        {
            var page = Page();
            page.Controls.Add(Title("Подписки", _subsSubtitle, null));
            page.Controls.Add(_profiles);
            _removeHint.Margin = new Padding(S(4), 0, 0, 0);
            page.Controls.Add(_removeHint);

            _addSection.Controls.Add(new SectionLabel("Добавить подписку"));
            var card = Box.Card(Fill.Surface, Edge.Border);
            card.Controls.Add(_addUrl);
            var paste = new PillButton("Вставить", Glyph.Paste, ButtonKind.Default);
            paste.Click += delegate
            {
                if (Clipboard.ContainsText()) _addUrl.Text = Clipboard.GetText().Trim();
            };
            var save = new PillButton("Сохранить", Glyph.Plus, ButtonKind.Primary) { Anchor = AnchorStyles.Left | AnchorStyles.Right };
            // An empty link is ignored. After the import finishes, the field is cleared only if a
            // stored profile has exactly this URL, compared case-insensitively. A failed import
            // therefore leaves the link in place for correction.
            save.Click += async delegate
            {
                var link = _addUrl.Text.Trim();
                if (link.Length == 0) return;
                await ImportAsync(link, true);
                if (_store.Current.Profiles.Any(p => string.Equals(p.Url, link, StringComparison.OrdinalIgnoreCase))) _addUrl.Text = "";
            };
            card.Controls.Add(Row(paste, save));
            _addSection.Controls.Add(card);
            page.Controls.Add(_addSection);
            page.Controls.Add(new TextLine("Можно хранить до трёх подписок и переключаться между ними. " +
                "Подписку можно показать QR-кодом и добавить на телефон.", 9f, Tone.Muted)
            {
                Margin = new Padding(S(4), 0, 0, 0),
            });
            return page;
        }

        private Box BuildSettings()
        {
            var page = Page();
            page.Controls.Add(Title("Настройки", null, null));

            var guideCard = Box.Card(Fill.AccentSoft, Edge.Accent);
            guideCard.Padding = new Padding(S(14), S(12), S(12), S(12));
            var guide = new InfoRow(Glyph.Book, true)
            {
                Title = "Как пользоваться",
                Subtitle = "Кнопка, режимы, «Что сломалось», обновления, раздача VPN",
                Chevron = true, AccessibleName = "Как пользоваться",
            };
            guide.Click += delegate { OpenGuide(); };
            guideCard.Controls.Add(guide);
            page.Controls.Add(guideCard);

            page.Controls.Add(new SectionLabel("Оформление"));
            var appearance = Box.Card(Fill.Surface, Edge.Border);
            // Maps the selector index to a mode: 1 gives Light, 2 gives Dark, and any other value,
            // including 0, gives System.
            _theme.Changed += delegate(int i)
            {
                SetTheme(i == 1 ? ThemeMode.Light : i == 2 ? ThemeMode.Dark : ThemeMode.System);
            };
            appearance.Controls.Add(_theme);
            // The explanatory line is chosen once, at build time, from Theme.SystemReportsTheme.
            appearance.Controls.Add(new TextLine(Theme.SystemReportsTheme
                ? "«Как в системе» следует за параметром Windows «Режим приложений» и переключается вместе с ним."
                : "Windows 7 не сообщает тему, поэтому «как в системе» здесь светлая.", 9f, Tone.Muted));
            page.Controls.Add(appearance);

            page.Controls.Add(new SectionLabel("Параметры"));
            var options = Box.Card(Fill.Surface, Edge.Border);
            options.Padding = new Padding(S(18), S(4), S(18), S(4));
            options.Gap = 0;
            // The setting is stored first. Program.SetAutoStart then receives the new value
            // together with the current Win7Tun setting from the store.
            _autoStart.CheckedChanged += delegate(bool on)
            {
                if (_loading) return;
                AppLog.I("ui", "запуск вместе с Windows: " + on);
                _store.Update(s => s.AutoStart = on);
                Program.SetAutoStart(on, _store.Current.Win7Tun);
            };
            // The tun toggle goes straight to SetTun; this handler does not check _loading.
            _tun.CheckedChanged += delegate(bool on) { SetTun(on); };
            _notify.CheckedChanged += delegate(bool on)
            {
                if (_loading) return;
                AppLog.I("ui", "напоминать о конце подписки: " + on);
                _store.Update(s => s.NotifyExpiry = on);
            };
            _tester.CheckedChanged += delegate(bool on)
            {
                if (_loading) return;
                _store.Update(s => s.TesterMode = on);
                // Tester mode is saved to the store, and the supervisor also gets a note of the
                // change.
                _supervisor.Note("режим тестера " + (on ? "включён" : "выключен"));
            };
            _guard.CheckedChanged += delegate(bool on)
            {
                if (_loading) return;
                AppLog.I("ui", "защита от утечек: " + on);
                // The guard switch goes to the supervisor rather than straight to the store here.
                // The returned task is not awaited.
                _supervisor.SetGuardEnabledAsync(on);
            };
            _guardLan.CheckedChanged += delegate(bool on)
            {
                if (_loading) return;
                AppLog.I("ui", "защита от утечек, локальная сеть: " + on);
                // The store is updated before Guard.Refresh is called, so a refresh that reads the
                // LAN setting sees the new value.
                _store.Update(s => s.LeakGuardAllowLan = on);
                _supervisor.Guard.Refresh();
            };
            // Options appear in this order: tun, guard, guard LAN, autostart, notify, tester, with
            // a divider between each pair.
            options.Controls.Add(_tun);
            options.Controls.Add(new Divider());
            options.Controls.Add(_guard);
            options.Controls.Add(new Divider());
            options.Controls.Add(_guardLan);
            options.Controls.Add(new Divider());
            options.Controls.Add(_autoStart);
            options.Controls.Add(new Divider());
            options.Controls.Add(_notify);
            options.Controls.Add(new Divider());
            options.Controls.Add(_tester);
            page.Controls.Add(options);

            page.Controls.Add(new SectionLabel("Обновления"));
            var updates = Box.Card(Fill.Surface, Edge.Border);
            updates.Padding = new Padding(S(18), S(4), S(18), S(14));
            updates.Gap = 0;
            _autoUpdate.CheckedChanged += delegate(bool on)
            {
                if (_loading) return;
                AppLog.I("ui", "автообновление: " + on);
                _store.Update(s => s.AutoUpdate = on);
            };
            updates.Controls.Add(_autoUpdate);
            updates.Controls.Add(new Divider { Margin = new Padding(0, 0, 0, S(12)) });
            // The version block is anchored left and right, and the row pairs it with the
            // check-update button.
            var version = new Box { Gap = S(2), Anchor = AnchorStyles.Left | AnchorStyles.Right };
            version.Controls.Add(new TextLine("Версия программы", 9.75f, Tone.Text, false, false));
            version.Controls.Add(_updateStatus);
            _checkUpdate.Click += async delegate { await CheckUpdateAsync(); };
            updates.Controls.Add(Row(version, _checkUpdate));
            page.Controls.Add(updates);

            page.Controls.Add(new SectionLabel("Диагностика и инструменты"));
            var diag = Box.Card(Fill.Surface, Edge.Border);
            var check = new PillButton("У меня не работает", Glyph.Help, ButtonKind.Default);
            check.Click += delegate { OpenDiag(); };
            var send = new PillButton("Отправить диагностику", Glyph.Send, ButtonKind.Default);
            send.Click += delegate { SendDiagnostics(); };
            var collect = new PillButton("Собрать диагностику", Glyph.Archive, ButtonKind.Default);
            collect.Click += delegate { CollectDiagnostics(); };
            var open = new PillButton("Папка данных", Glyph.Folder, ButtonKind.Default);
            open.Click += delegate
            {
                // The data folder path is wrapped in quotes so that a path with spaces reaches
                // Explorer as one argument. Any failure to start Explorer is swallowed.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + Program.DataDir + "\"") { UseShellExecute = true }); }
                catch { }
            };
            var developer = new PillButton("Для разработчика", Glyph.Code, ButtonKind.Default);
            developer.Click += async delegate { await DeveloperAsync(); };
            var recon = new PillButton("Разведка", Glyph.Globe, ButtonKind.Default);
            recon.Click += delegate { OpenRecon(); };
            diag.Controls.Add(Wrap(check, recon, send, collect, open, developer));
            page.Controls.Add(diag);

            page.Controls.Add(new SectionLabel("Сброс"));
            var reset = Box.Card(Fill.Surface, Edge.Border);
            reset.Padding = new Padding(S(14), S(12), S(12), S(12));
            var resetButton = new InfoRow(Glyph.Undo, true)
            {
                Title = "Вернуть как по умолчанию",
                Subtitle = "Покажет, что изменено, и вернёт выбранное. Подписки не трогаются",
                Chevron = true, AccessibleName = "Вернуть как по умолчанию",
            };
            // The reset row runs the All scope. The returned task is not awaited, so the click
            // returns at once.
            resetButton.Click += delegate { ResetDefaultsAsync(DefaultsReset.Scope.All); };
            reset.Controls.Add(resetButton);
            page.Controls.Add(reset);

            page.Controls.Add(new SectionLabel("О программе"));
            page.Controls.Add(BuildAbout());
            page.Controls.Add(new MadeBy { Margin = new Padding(0, S(4), 0, 0) });
            return page;
        }

        // Элементы страницы, которые въезжают по очереди при её показе.
        private IEnumerable<Control> CascadeOf(string page)
        {
            // ShowPage calls this after swapping the content, so the content case yields the new
            // page's direct children. The servers, diag and recon pages animate their row
            // collections instead. Setup and unknown pages yield nothing; setup runs its own
            // cascade in ShowPage.
            switch (page)
            {
                case "servers": return _entryRows;
                case "diag": return _checkRows.Values;
                case "recon": return _reconRows.Values;
                case "home": case "subs": case "guide": case "services": case "settings":
                    return _host.Content?.Controls.Cast<Control>() ?? Enumerable.Empty<Control>();
                default: return Enumerable.Empty<Control>();
            }
        }

        // ================= навигация

        private void ShowPage(string page)
        {
            // Leaving the diagnosis page cancels a running diagnosis. Navigating to "diag" again
            // while already on it does not cancel.
            if (_page == "diag" && page != "diag") CancelDiagnosis();
            _page = page;
            string section = Section(page);
            _navHome.Selected = section == "home";
            _navServers.Selected = section == "servers";
            _navSubs.Selected = section == "subs";
            _navSettings.Selected = section == "settings";
            // The services list is rendered before the page is shown, with false passed to
            // RenderServices.
            if (page == "services") RenderServices(false);

            Control previous = _host.Content;
            // Any name not listed here, including "home", shows the home page.
            switch (page)
            {
                case "setup": _host.Content = _setupPage; break;
                case "servers": _host.Content = _serversPage; break;
                case "subs": _host.Content = _subsPage; break;
                case "settings": _host.Content = _settingsPage; break;
                case "diag": _host.Content = _diagPage; break;
                case "recon": _host.Content = _reconPage; break;
                case "services": _host.Content = _servicesPage; break;
                case "guide": _host.Content = _guidePage; break;
                default: _host.Content = _homePage; break;
            }
            // Both calls read _page, so they must come after the swap. Layout mode depends on
            // whether the page is home or setup.
            UpdateOrbShown();
            UpdateLayoutMode();

            // The slide-in runs only when a page was already shown and the content actually
            // changed. The first display and re-showing the same page do not animate.
            if (previous != null && !ReferenceEquals(previous, _host.Content)) _host.SlideIn(CascadeOf(page));
            if (page == "setup" && !ReferenceEquals(previous, _host.Content))
            {
                // BeginInvoke defers this work until the current message is handled, after the
                // swap and layout. The shield draws itself with DrawOn, so the cascade skips it.
                // This branch does not require a previous page, so setup animates even on first
                // display.
                BeginInvoke(new Action(delegate
                {
                    _setupShield.DrawOn();
                    _host.Cascade(_setupPage.Controls.Cast<Control>().Where(c => !ReferenceEquals(c, _setupShield)), false);
                }));
            }
        }

        /// <summary>
        /// Под какой пункт бокового меню попадает раздел. Разделы, в которые можно попасть не напрямую, смотрят на тот пункт, из которого их открыли, чтобы бок не оставался пустым.
        /// </summary>
        private string Section(string page)
        {
            // Examples: guide opened from settings has _guideReturn "settings", so settings is
            // highlighted. Diag opened from services gives Section("services"), which is "home". A
            // return value equal to the page itself falls back to home for diag and to settings
            // for recon.
            switch (page)
            {
                case "services": return "home";        // выбор служб сидит в блоке «Маршрутизация»
                case "guide": return _guideReturn;
                case "diag": return _diagReturn == "diag" ? "home" : Section(_diagReturn);
                case "recon": return _reconReturn == "recon" ? "settings" : Section(_reconReturn);
                default: return page;
            }
        }

        private void UpdateOrbShown()
        {
            // The orb counts as shown only when the form is visible, not minimized, and on the
            // home page.
            _big.Shown = Visible && WindowState != FormWindowState.Minimized && _page == "home";
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // The big button's Active flag follows window activation; OnDeactivate clears it.
            _big.Active = true;
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            _big.Active = false;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            UpdateOrbShown();
        }

        private void UpdateLayoutMode()
        {
            // Below S(760) the nav collapses to S(72) wide, otherwise it is S(212). The brand goes
            // compact below S(440).
            int width = ClientSize.Width;
            bool compact = width < S(760);
            _nav.Compact = compact;
            _nav.Width = compact ? S(72) : S(212);
            foreach (NavItem item in _nav.Items) item.Compact = compact;
            _brand.Compact = width < S(440);

            // The available width is the client width minus the nav width (when the nav is
            // visible) minus the host's side padding on both sides. Taking S(x) as x, with width
            // 1200 and side padding 24: 1200 - 212 - 48 = 940, which is at least 860. The home
            // page then gets columns and a maximum content width of 1120.
            int avail = width - (_nav.Visible ? _nav.Width : 0) - _host.SidePadding * 2;
            bool two = _page == "home" && avail >= S(860);
            _homeGrid.Flow = two ? Flow.Columns : Flow.Stack;
            _host.MaxContentWidth = _page == "setup" ? S(480) : two ? S(1120) : S(760);
            // The grid and header are laid out after their flags change, and the host arranges
            // last so it uses the new sizes.
            _homeGrid.PerformLayout();
            _header.PerformLayout();
            _host.Arrange();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Resize can fire before _host exists or before the handle is created; layout runs
            // only once both are ready.
            if (_host != null && IsHandleCreated)
            {
                UpdateLayoutMode();
                UpdateOrbShown();
            }
        }

        // Колесо мыши прокручивает область содержимого под курсором, где бы ни был фокус; если под курсором другая форма, сообщение остаётся ей.
        public bool PreFilterMessage(ref Message m)
        {
            // Standard Win32 message ids. WHEEL_DELTA is the wheel delta of one notch.
            const int WM_KEYDOWN = 0x0100;
            const int WM_MOUSEMOVE = 0x0200;
            const int WM_MOUSEWHEEL = 0x020A;
            const int WHEEL_DELTA = 120;

            // A key press or mouse move pokes the big button while the window is visible.
            // Returning false afterwards lets the message continue normally.
            bool input = m.Msg == WM_KEYDOWN || m.Msg == WM_MOUSEMOVE;
            if (input && Visible) _big.Poke();

            if (m.Msg != WM_MOUSEWHEEL || !Visible) return false;

            // Starts from the control under the cursor, not the focused one, and walks up its
            // parents looking for the content host.
            Control current = Control.FromChildHandle(WindowFromPoint(Cursor.Position));
            while (current != null)
            {
                if (ReferenceEquals(current, _host))
                {
                    // The high word of WParam holds the signed wheel delta, and the cast to short
                    // keeps its sign. One notch forward is +120, which gives ScrollBy(-120 * S(60)
                    // / 120) = -S(60), a scroll up by S(60). The message is consumed.
                    short delta = unchecked((short)((long)m.WParam >> 16));
                    _host.ScrollBy(-delta * S(60) / WHEEL_DELTA);
                    return true;
                }
                // Reaching another form, such as a popup, before the host leaves the wheel message
                // to that form.
                if (current is Form && !ReferenceEquals(current, this)) return false;
                current = current.Parent;
            }
            return false;
        }

        // ================= применения настроек

        private void SetTheme(ThemeMode mode)
        {
            // Does nothing during load or when the mode is unchanged. Otherwise it stores the
            // mode, applies it and re-renders.
            if (_loading || _store.Current.Theme == mode) return;
            AppLog.I("ui", "тема: " + mode);
            _store.Update(x => x.Theme = mode);
            Theme.Set(mode);
            Render();
        }

        private void ShowToast(string text)
        {
            // Empty text is ignored. If the window has no handle or is hidden, the text waits in
            // _pendingToast, and a later toast overwrites an earlier one. Otherwise the pending
            // text is cleared and the toast shows over the host.
            if (text.Length == 0) return;
            if (!IsHandleCreated || !Visible) { _pendingToast = text; return; }
            _pendingToast = "";
            _toast.Show(text, _host);
        }
    }
}
