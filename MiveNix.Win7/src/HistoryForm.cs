/*
 * The history window: a fixed toolbar above a scrolling list of cards. The constructor builds the
 * toolbar (title, reset button, summary, platform and kind filter rows, view switch, search box,
 * expand-all button) and connects each control to the filter state and to `Render`. Search input
 * is debounced by a timer. Theme events and the wheel message filter are attached for the window's
 * lifetime and detached again in `FormClosed`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MiveNix.Core;

namespace MiveNix.Win7
{
    /// <summary>
    /// История версий по платформам. Python собирает её при сборке из CHANGELOG.md
    /// и коммитов и вшивает в exe.
    ///
    /// Под каждой версией - коммиты, из которых она собрана.
    /// </summary>
    sealed partial class HistoryForm : Form, IMessageFilter
    {
        // Платформа этой сборки: с неё начинаются фильтры и к ней же они сбрасываются.
        const HistoryPlatform Own = HistoryPlatform.Win7;

        readonly string _current;

        readonly VersionHistory _history = VersionHistory.Current;
        readonly HashSet<HistoryPlatform> _platforms = new HashSet<HistoryPlatform> { Own };
        readonly HashSet<HistoryKind> _kinds = new HashSet<HistoryKind>(VersionHistory.AllKinds);
        /// <summary>
        /// Keys are built by `IdOf`, so expanded state outlives the cards and survives every
        /// `Render`.
        /// </summary>
        readonly HashSet<string> _expanded = new HashSet<string>();
        bool _showCommits = true;
        string _query = "";

        readonly ScrollHost _host = new ScrollHost { Dock = DockStyle.Fill, MaxContentWidth = Ui.S(900), SidePadding = Ui.S(18) };
        readonly Box _list = new Box
        {
            Flow = Flow.Stack, Gap = 0,
            Padding = new Padding(0, 0, 0, Ui.S(24))
        };

        readonly TextLine _summary = new TextLine("", 9f, Tone.Muted);
        readonly Segmented _view = new Segmented(("Выпуски", Glyph.None), ("Коммиты", Glyph.None));
        readonly Field _search = new Field("Поиск");
        readonly PillButton _expandAll = new PillButton("Развернуть все", Glyph.None, ButtonKind.Ghost);
        readonly PillButton _reset = new PillButton("Сбросить фильтры", Glyph.None, ButtonKind.Ghost);
        readonly List<FilterChip> _chips = new List<FilterChip>();
        /// <summary>
        /// Debounce for search input: Render runs only after 220 ms without typing.
        /// </summary>
        readonly Timer _searchDelay = new Timer { Interval = 220 };

        public HistoryForm(string version)
        {
            _current = VersionHistory.BareVersion(version);

            // The first release of this build's platform, in the order `ReleasesFor` returns them,
            // starts expanded.
            HistoryRelease open = _history.ReleasesFor(Own).FirstOrDefault();
            if (open != null)
            {
                _expanded.Add(IdOf(open));
            }

            Text = "История версий";
            Font = Ui.Font(9.5f);
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(Ui.S(880), Ui.S(800));
            MinimumSize = new Size(Ui.S(420), Ui.S(460));
            Icon = Theme.ShieldIcon(32, Theme.Shield);
            KeyPreview = true;

            // Фильтры закреплены вверху.
            var toolbar = new Box
            {
                Flow = Flow.Stack, Gap = Ui.S(2),
                Padding = new Padding(Ui.S(24), Ui.S(16), Ui.S(24), Ui.S(10)),
                Dock = DockStyle.Top
            };

            var head = new Box { Flow = Flow.Row, Gap = Ui.S(8) };
            head.Controls.Add(new TextLine("История версий", 15f, Tone.Text, true) { Anchor = AnchorStyles.Left | AnchorStyles.Right });
            head.Controls.Add(_reset);
            toolbar.Controls.Add(head);
            toolbar.Controls.Add(_summary);

            var platformChips = VersionHistory.AllPlatforms
                .Select(p => new FilterChip(VersionHistory.PlatformName(p), () => PlatformColor(p), () => _platforms.Contains(p),
                    () => TogglePlatform(p)))
                .ToList();
            var kindChips = VersionHistory.AllKinds
                .Select(k => new FilterChip(VersionHistory.KindName(k), () => KindColor(k), () => _kinds.Contains(k),
                    () => ToggleKind(k)))
                .ToList();
            // The commit chip flips `_showCommits` directly, without the guards in
            // `TogglePlatform` and `ToggleKind`.
            kindChips.Add(new FilterChip("Коммиты", () => Theme.Current.Muted, () => _showCommits,
                () => { _showCommits = !_showCommits; Render(); }));

            _chips.AddRange(platformChips);
            _chips.AddRange(kindChips);

            toolbar.Controls.Add(FilterRow("Платформы", platformChips));
            toolbar.Controls.Add(FilterRow("Показывать", kindChips));

            var controls = new Box { Flow = Flow.Wrap, Gap = Ui.S(10), Margin = new Padding(0, Ui.S(8), 0, 0) };
            controls.Controls.Add(new Fixed(_view, Ui.S(220)));
            controls.Controls.Add(new Fixed(_search, Ui.S(240)));
            controls.Controls.Add(_expandAll);
            toolbar.Controls.Add(controls);

            _host.Content = _list;
            // Docking goes from the last added control backward. The toolbar takes the top first,
            // the divider goes under it, and `_host` fills what is left.
            Controls.Add(_host);
            Controls.Add(new Divider { Dock = DockStyle.Top, Height = 1 });
            Controls.Add(toolbar);

            _view.Changed += _ => Render();

            _reset.Click += (_, _) => ResetFilters();
            _expandAll.Click += (_, _) => ToggleAll();

            // Each keystroke restarts the timer. The tick stops it, so a pause in typing applies
            // the trimmed text exactly once.
            _search.Box.TextChanged += (_, _) =>
            {
                _searchDelay.Stop();
                _searchDelay.Start();
            };
            _searchDelay.Tick += (_, _) =>
            {
                _searchDelay.Stop();
                _query = _search.Text.Trim();
                Render();
            };

            // `KeyPreview` lets the form see these keys first. Escape clears a non-empty search
            // while the search box has focus and closes the window otherwise. Ctrl+F focuses the
            // search and selects its text.
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    if (_search.Box.Focused && _search.Text.Length > 0)
                    {
                        _search.Text = "";
                    }
                    else
                    {
                        Close();
                    }
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.F && e.Control)
                {
                    _search.Box.Focus();
                    _search.Box.SelectAll();
                    e.Handled = true;
                }
            };

            // A theme change re-renders the list without the slide. Blending only repaints
            // colours. Both handlers are kept in locals so `FormClosed` can remove them.
            Action repaint = () => { Theme.Paint(this); _search.ApplyTheme(); Render(slide: false); Invalidate(true); };
            Theme.Changed += repaint;
            Action blend = () => { BackColor = Theme.Current.Bg; Theme.Paint(this); Invalidate(true); };
            Theme.Blending += blend;

            // The filter is added only once the form is shown, and removed on close together with
            // the theme handlers and the timer.
            Shown += (_, _) => Application.AddMessageFilter(this);
            FormClosed += (_, _) => { Theme.Changed -= repaint; Theme.Blending -= blend; Application.RemoveMessageFilter(this); _searchDelay.Dispose(); };

            Render(slide: false);
            Theme.Paint(this);
            Motion.FadeIn(this, Motion.Normal);
        }

        static string IdOf(HistoryRelease r)
        {
            // The platform is part of the id, so the same version number on two platforms is
            // expanded independently.
            return r.Platform + "-" + r.Version;
        }
    }
}
