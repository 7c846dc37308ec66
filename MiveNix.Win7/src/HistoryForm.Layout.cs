/*
 * Filtering, searching and rebuilding of the history list. Each filter toggle changes the shared
 * state (`_platforms`, `_kinds`, `_showCommits`, `_query`, `_expanded`) and then calls `Render`,
 * which throws away every card and builds the list again. The release view takes its rows from
 * `Releases()`. The commit view takes them from `CommitGroups()`, which ties each commit to the
 * releases it went into. `PreFilterMessage` runs before normal dispatch, so wheel scrolling
 * reaches the list wherever the focus is.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MiveNix.Core;

namespace MiveNix.Win7
{
    partial class HistoryForm
    {
        /// <summary>
        /// Finds the native window under a screen point, so the wheel target follows the cursor and
        /// not the keyboard focus.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr WindowFromPoint(Point point);

        public bool PreFilterMessage(ref Message m)
        {
            // 0x20A is WM_MOUSEWHEEL. Any other message, or any message while the form is hidden,
            // returns false and goes on to normal dispatch.
            if (m.Msg != 0x20A || !Visible)
            {
                return false;
            }

            // Колесо над лентой прокручивает её, даже если фокус стоит на другом элементе.
            for (Control c = FromChildHandle(WindowFromPoint(Cursor.Position)); c != null; c = c.Parent)
            {
                // Walks up from the control under the cursor. Reaching `_host` means the wheel is
                // over the list, and returning true consumes the message.
                if (ReferenceEquals(c, _host))
                {
                    // The signed wheel delta is in the high word of WParam, and the short cast
                    // keeps its sign. For one notch (+120) the call gets `-Ui.S(60)`, and for -240
                    // it gets `2 * Ui.S(60)`. The multiply comes before the divide, so a
                    // fine-grained delta of 30 still scrolls a quarter step and does not round to
                    // zero.
                    short delta = (short)((long)m.WParam >> 16);
                    _host.ScrollBy(-delta * Ui.S(60) / 120);
                    return true;
                }
                // The first Form in the chain stops the walk, so a wheel over another window is
                // left alone.
                if (c is Form)
                {
                    return false;
                }
            }
            return false;
        }

        void TogglePlatform(HistoryPlatform p)
        {
            // Refuses to turn off the only selected platform, so this toggle never leaves the
            // platform set empty.
            if (_platforms.Contains(p) && _platforms.Count == 1)
            {
                return;
            }
            // `Remove` returns false when the item is absent, so one call serves both to switch it
            // off and to switch it on.
            if (!_platforms.Remove(p))
            {
                _platforms.Add(p);
            }
            Render();
        }

        void ToggleKind(HistoryKind k)
        {
            // The last kind may be turned off only while commits are shown, so this toggle always
            // leaves some content category selected.
            if (_kinds.Contains(k) && _kinds.Count == 1 && !_showCommits)
            {
                return;
            }
            if (!_kinds.Remove(k))
            {
                _kinds.Add(k);
            }
            Render();
        }

        /// <summary>
        /// True for the state that `ResetFilters` produces. `Render` uses it to hide the reset
        /// button. A count of 3 is read as "all kinds selected" here and again in `Releases`,
        /// `CommitGroups` and `ReleaseCard.Body`.
        /// </summary>
        bool IsDefault =>
            _platforms.Count == 1 && _platforms.Contains(Own)
            && _kinds.Count == 3
            && _showCommits && _query.Length == 0;

        void ResetFilters()
        {
            // `_kinds` is not cleared, because adding every kind to a HashSet already selects them
            // all. Setting `_search.Text` restarts the debounce timer, but `_query` is cleared at
            // once, so this `Render` already ignores the old query.
            _platforms.Clear();
            _platforms.Add(Own);
            foreach (HistoryKind k in VersionHistory.AllKinds)
            {
                _kinds.Add(k);
            }
            _showCommits = true;
            _search.Text = "";
            _query = "";
            Render();
        }

        void ToggleAll()
        {
            // If every visible release is open, all of them close; otherwise every visible one
            // opens. With nothing visible, `All` is true, so the expanded set is cleared,
            // including ids of releases hidden by the filters.
            List<HistoryRelease> visible = Releases().ToList();
            if (visible.All(r => _expanded.Contains(IdOf(r))))
            {
                _expanded.Clear();
            }
            else
            {
                foreach (HistoryRelease r in visible)
                {
                    _expanded.Add(IdOf(r));
                }
            }
            Render(slide: false);
        }

        /// <summary>
        /// The caption sits in a fixed 96-unit column, so the chips of both filter rows start at
        /// the same x.
        /// </summary>
        static Box FilterRow(string caption, IEnumerable<FilterChip> chips)
        {
            var row = new Box { Flow = Flow.Row, Gap = Ui.S(8), Margin = new Padding(0, Ui.S(8), 0, 0) };
            row.Controls.Add(new Fixed(new TextLine(caption, 9f, Tone.Muted), Ui.S(96)));

            var group = new Box { Flow = Flow.Wrap, Gap = Ui.S(8), Anchor = AnchorStyles.Left | AnchorStyles.Right };
            foreach (FilterChip c in chips)
            {
                group.Controls.Add(c);
            }
            row.Controls.Add(group);
            return row;
        }

        /// <summary>
        /// Case-insensitive substring test in the current culture. An empty `_query` matches any
        /// text.
        /// </summary>
        bool Has(string text)
        {
            return text.IndexOf(_query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        bool Matches(HistoryCommit c)
        {
            // Commit text and subject are matched anywhere, but the hash only by prefix. So "a1b"
            // finds a hash that starts with it, not one that merely contains it.
            return _query.Length == 0 || Has(c.Text) || Has(c.Subject) || c.Hash.StartsWith(_query, StringComparison.OrdinalIgnoreCase);
        }

        List<HistorySection> Sections(HistoryRelease r)
        {
            // Keeps the release's sections in their own order, dropping kinds whose chip is off.
            return r.Sections.Where(s => _kinds.Contains(s.Kind)).ToList();
        }

        bool InScope(HistoryRelease r) => _platforms.Contains(r.Platform);

        IEnumerable<HistoryRelease> Releases()
        {
            // A release is listed only if its platform is selected, if it has something left to
            // show, and if the query (when there is one) hits its version, intro, visible section
            // items, or shown commits. The intro counts only when all kinds are selected, matching
            // the point where `ReleaseCard.Body` draws it.
            return _history.Releases.Where(r =>
            {
                if (!_platforms.Contains(r.Platform))
                {
                    return false;
                }

                List<HistorySection> sections = Sections(r);
                bool anything = sections.Count > 0 || (_showCommits && r.Commits.Count > 0)
                    || (_kinds.Count == 3 && r.Intro.Length > 0);
                if (!anything)
                {
                    return false;
                }

                if (_query.Length == 0)
                {
                    return true;
                }

                return Has(r.Version) || Has(r.Intro)
                    || sections.Any(s => s.Items.Any(i => Has(i.Text)))
                    || (_showCommits && r.Commits.Any(Matches));
            });
        }

        /// <summary>
        /// Коммиты плоским списком, по группам: у каждой - выпуски, в которые они вошли.
        /// </summary>
        IEnumerable<(List<HistoryRelease> top, List<HistoryCommit> commits)> CommitGroups()
        {
            // Releases of the selected platforms that no commit has claimed yet. Commits are read
            // only from the Win7 platform, in the order `CommitsFrom` returns them.
            List<HistoryRelease> pending = _history.ReleasesFor().Where(InScope).ToList();

            foreach (HistoryCommit c in _history.CommitsFrom(HistoryPlatform.Win7))
            {
                if (!_kinds.Contains(c.Kind) || !Matches(c))
                {
                    continue;
                }

                // Each release whose version is not below the commit's, compared as numbers (1.10
                // after 1.9), is assigned to the first such commit only. RemoveAll keeps any release
                // from being listed twice.
                System.Version number = MiveNix.Core.Update.Releases.Number(c.Version);
                // Example: with releases 1.9 and 1.10 pending and commits of 1.10 then 1.9, the
                // first commit takes [1.10] and the second takes [1.9]. A later 1.9 commit gets an
                // empty list and shows no release chip.
                var tops = pending.Where(r => Comparer<System.Version>.Default.Compare(MiveNix.Core.Update.Releases.Number(r.Version), number) >= 0).ToList();
                pending.RemoveAll(r => tops.Contains(r));
                yield return (tops, new List<HistoryCommit> { c });
            }

            // Releases no commit reached form one final group with no commits. It appears only
            // without a search and only when all kinds are selected. The `Where` condition ignores
            // the release, so it keeps either all of them or none.
            if (_query.Length == 0)
            {
                var tops = pending.Where(_ => _kinds.Count == 3).ToList();
                if (tops.Count > 0)
                {
                    yield return (tops, new List<HistoryCommit>());
                }
            }
        }

        void Render(bool slide = true)
        {
            // Chips are synced first so that each one starts animating toward its new on/off
            // state.
            foreach (FilterChip chip in _chips)
            {
                chip.Sync();
            }
            Ui.SetShown(_reset, !IsDefault);
            string scope = string.Join(", ", VersionHistory.AllPlatforms.Where(_platforms.Contains).Select(VersionHistory.PlatformName));

            // Index 1 is the second segment of `_view`, the commit view. Expand-all means nothing
            // there, so it is hidden.
            bool flat = _view.Selected == 1;
            Ui.SetShown(_expandAll, !flat);

            _list.SuspendLayout();
            // The old cards are copied out, removed, and then disposed, so their timers and
            // handles go with them before new cards are added.
            List<Control> old = _list.Controls.Cast<Control>().ToList();
            _list.Controls.Clear();
            foreach (Control c in old)
            {
                c.Dispose();
            }

            if (_history.IsEmpty)
            {
                _summary.Text = $"Windows 7 {_current}";
                _list.Controls.Add(new NoteCard("История не вшита в эту сборку",
                    "При сборке не нашёлся Python, которым CHANGELOG.md и коммиты собираются в историю."));
            }
            else if (flat)
            {
                List<(List<HistoryRelease> top, List<HistoryCommit> commits)> groups = CommitGroups().ToList();
                // The trailing release-only group has no commits, so it adds nothing to this sum.
                _summary.Text = $"Windows 7 {_current} · {scope} · коммитов {groups.Sum(g => g.commits.Count)}";

                for (int i = 0; i < groups.Count; i++)
                {
                    // The first and last flags tell each card where the rail line should begin and
                    // end.
                    _list.Controls.Add(new GroupCard(groups[i].top, groups[i].commits, i == 0, i == groups.Count - 1));
                }
                if (groups.Count == 0)
                {
                    _list.Controls.Add(new NoteCard("Ничего не нашлось", "Поиск идёт по описаниям коммитов."));
                }
            }
            else
            {
                List<HistoryRelease> shown = Releases().ToList();
                // The denominator counts every release of the selected platforms, ignoring kind
                // filters and search. The summary therefore reads "shown of total".
                int inScope = _history.Releases.Count(r => _platforms.Contains(r.Platform));
                _summary.Text = $"Windows 7 {_current} · {scope} · выпусков {shown.Count} из {inScope}";
                _expandAll.Text = shown.Count > 0 && shown.All(r => _expanded.Contains(IdOf(r))) ? "Свернуть все" : "Развернуть все";

                for (int i = 0; i < shown.Count; i++)
                {
                    HistoryRelease r = shown[i];
                    string id = IdOf(r);
                    // Only the first shown card gets the date chip. The build's own release is
                    // highlighted. While a search is active every card opens, without being added
                    // to `_expanded`.
                    var card = new ReleaseCard(this, r, i == 0, r.Platform == Own && r.Version == _current,
                        _expanded.Contains(id) || _query.Length > 0, i == 0, i == shown.Count - 1);
                    // Keeps `_expanded` in step with clicks, so a card's state survives the next
                    // `Render`, which builds new cards.
                    card.Toggled += open =>
                    {
                        if (open) _expanded.Add(id); else _expanded.Remove(id);
                    };
                    _list.Controls.Add(card);
                }

                if (shown.Count == 0)
                {
                    _list.Controls.Add(new NoteCard("Ничего не нашлось", "Проверьте фильтры и поиск: он идёт по версиям, изменениям и коммитам."));
                }
            }

            _list.ResumeLayout();
            // Each rebuild returns the list to its top before it is laid out again.
            _host.ScrollTo(0);
            _host.Arrange();

            if (slide)
            {
                _host.SlideIn();
            }
        }

        internal static Color PlatformColor(HistoryPlatform p)
        {
            // Win7 uses a fixed colour pair chosen by dark or light theme. Linux and every other
            // platform take theme colours.
            return p switch
            {
                HistoryPlatform.Linux => Theme.Current.Good,
                HistoryPlatform.Win7 => Theme.Current.IsDark ? ColorTranslator.FromHtml("#A371F7") : ColorTranslator.FromHtml("#8250DF"),
                _ => Theme.Current.Accent,
            };
        }

        static Color KindColor(HistoryKind k)
        {
            // New and Fix get their own theme colours; every other kind uses the accent.
            return k switch
            {
                HistoryKind.New => Theme.Current.Good,
                HistoryKind.Fix => Theme.Current.Warn,
                _ => Theme.Current.Accent,
            };
        }
    }
}
