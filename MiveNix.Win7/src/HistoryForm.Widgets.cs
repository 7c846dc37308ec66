/*
 * Nested controls used by the history window. `Fixed` sizes a single control to a set width.
 * `FilterChip` is a pill toggle that animates between off and on. `RailCard` draws a timeline row
 * and supplies text helpers that run in two modes: with `draw` false they only measure, and with
 * `draw` true they paint the same layout. `ReleaseCard` and `GroupCard` measure themselves through
 * the shared `Measurer` when asked for a size, cache the result by width, and run the same routine
 * again to paint. `NoteCard` shows plain messages without a rail.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using MiveNix.Core;

namespace MiveNix.Win7
{
    partial class HistoryForm
    {
        /// <summary>
        /// Обёртка фиксированной ширины: внутренний элемент растягивается на всю её
        /// площадь, а высота берётся у него.
        /// </summary>
        sealed class Fixed : Panel, IBackground
        {
            readonly Control _inner;
            readonly int _width;

            /// <summary>
            /// The inner control becomes the only child, and `OnLayout` stretches it over the whole
            /// wrapper.
            /// </summary>
            public Fixed(Control inner, int width)
            {
                _inner = inner;
                _width = width;
                Controls.Add(inner);
                Margin = Padding.Empty;
            }

            public Color Background => Color.Empty;

            public override Size GetPreferredSize(Size proposed)
            {
                // Width is fixed. Height is whatever the inner control wants at that width.
                return new Size(_width, _inner.GetPreferredSize(new Size(_width, 0)).Height);
            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                _inner.SetBounds(0, 0, Width, Height);
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                e.Graphics.Clear(Ui.BackOf(this));
            }
        }

        /// <summary>
        /// Кнопка-фильтр в форме пилюли: цвет берётся из платформы или вида изменений
        /// и плавно проявляется при переключении.
        /// </summary>
        sealed class FilterChip : Pressable
        {
            readonly Func<Color> _color;
            readonly Func<bool> _isOn;
            readonly Action _toggle;
            /// <summary>
            /// Blend between the off look (0) and the on look (1). Every colour in `PaintContent`
            /// is interpolated by it.
            /// </summary>
            float _mix;
            Timer _anim;

            public FilterChip(string text, Func<Color> color, Func<bool> isOn, Action toggle)
            {
                Text = text;
                _color = color;
                _isOn = isOn;
                _toggle = toggle;
                // Starts at the final value, so a chip created in the on state does not animate on
                // first show.
                _mix = isOn() ? 1 : 0;
                AccessibleRole = AccessibleRole.CheckButton;
            }

            public void Sync()
            {
                float target = _isOn() ? 1 : 0;
                // Nothing to do when the state is already reached. This also covers a refused
                // toggle, such as switching off the last platform.
                if (Math.Abs(target - _mix) < 0.01f)
                {
                    return;
                }

                float from = _mix;
                // Stops any running animation and starts from the current `_mix`, so reversing
                // halfway continues smoothly instead of jumping.
                _anim?.Stop();
                _anim = Motion.Run(160, t =>
                {
                    _mix = from + (target - from) * t;
                    Invalidate();
                });
            }

            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);
                _toggle();
                Sync();
            }

            public override Size GetPreferredSize(Size proposed)
            {
                // Text width plus 40 units: the dot starts at 12, the text at 26, and the rest is
                // right padding.
                int w = Ui.Measure(Text, Ui.Semibold(9f), 1000, false).Width + S(40);
                return new Size(w, S(30));
            }

            protected override void PaintContent(Graphics g)
            {
                Color accent = _color();
                var b = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);

                // The fill runs from the idle background (or the hover colour) to the background
                // tinted with 18% accent in dark themes and 12% in light ones.
                Color fill = Theme.Mix(Hover ? P.Hover : Ui.BackOf(this), Theme.Mix(Ui.BackOf(this), accent, P.IsDark ? 0.18f : 0.12f), _mix);
                Color edge = Theme.Mix(Hover ? P.Muted : P.Border, Theme.Mix(Ui.BackOf(this), accent, 0.6f), _mix);

                using (GraphicsPath path = Ui.Round(b, Height / 2f))
                using (var brush = new SolidBrush(fill))
                {
                    g.FillPath(brush, path);
                    using (var pen = new Pen(edge))
                    {
                        g.DrawPath(pen, path);
                    }
                }

                var dot = new RectangleF(S(12), Height / 2f - S(4), S(8), S(8));
                using (var pen = new Pen(Theme.Mix(P.Muted, accent, _mix), 1.5f))
                {
                    g.DrawEllipse(pen, dot);
                }
                // The ring is always drawn. Its fill fades in with `_mix`, so an off chip shows an
                // empty circle.
                if (_mix > 0.01f)
                {
                    using (var brush = new SolidBrush(Ui.Alpha(accent, _mix)))
                    {
                        g.FillEllipse(brush, dot);
                    }
                }

                // The muted "Коммиты" chip would not change colour when on, so its on text uses
                // the normal text colour.
                Ui.Text(g, Text, Ui.Semibold(9f), new Rectangle(S(26), 0, Width - S(30), Height),
                    Theme.Mix(P.Muted, accent == P.Muted ? P.Text : accent, _mix),
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                FocusRing(g, b, Height / 2f);
            }
        }

        /// <summary>Ряд ленты: слева общая дорожка с точкой, справа карточка.</summary>
        abstract class RailCard : Pressable
        {
            /// <summary>
            /// Width of the left rail column. Cards are drawn to its right.
            /// </summary>
            protected int Gutter => S(28);
            protected int GapBelow => S(12);

            protected bool First { get; set; }
            protected bool Last { get; set; }

            protected Color DotColor { get; set; }
            protected bool BigDot { get; set; }
            protected bool Highlight { get; set; }

            // Y точки на дорожке; у первой и последней карточки по нему же обрезается линия.
            protected int DotY { get; set; }

            protected RailCard()
            {
                Margin = Padding.Empty;
                TabStop = false;
                Cursor = Cursors.Default;
            }

            /// <summary>
            /// Дорожка с точкой слева и карточка с обводкой справа.
            /// </summary>
            protected void PaintRail(Graphics g, int cardHeight)
            {
                // The line runs through the whole row height, so the rows join into one continuous
                // rail. On the first card it starts at the dot, and on the last it ends there. A
                // single card is both, so no line is drawn.
                float cx = Gutter / 2f;
                int bullet = DotY;

                using (var line = new SolidBrush(P.BorderSoft))
                {
                    int top = First ? bullet : 0;
                    int bottom = Last ? bullet : Height;
                    if (bottom > top)
                    {
                        g.FillRectangle(line, cx - 1, top, 2, bottom - top);
                    }
                }

                int ring = BigDot ? S(14) : S(11);
                using (var bg = new SolidBrush(P.Bg))
                {
                    // A halo 3 units wide in the page colour cuts the rail line around the dot.
                    g.FillEllipse(bg, cx - ring / 2f - S(3), bullet - ring / 2f - S(3), ring + S(6), ring + S(6));
                }
                using (var dot = new SolidBrush(DotColor))
                {
                    g.FillEllipse(dot, cx - ring / 2f, bullet - ring / 2f, ring, ring);
                }

                using (GraphicsPath card = Ui.Round(new RectangleF(Gutter + 0.5f, 0.5f, Width - Gutter - 1.5f, cardHeight - 1.5f), S(12)))
                {
                    using (var fill = new SolidBrush(P.Surface))
                    {
                        g.FillPath(fill, card);
                    }
                    // The highlighted card gets a 1.5-width accent border. Otherwise hovering
                    // blends the border toward muted.
                    using (var pen = new Pen(Highlight ? P.Accent : Hover ? Theme.Mix(P.Border, P.Muted, 0.6f) : P.Border, Highlight ? 1.5f : 1))
                    {
                        g.DrawPath(pen, card);
                    }
                }
            }

            /// <summary>
            /// One shared off-screen Graphics used for measuring, so sizes can be computed before a
            /// control has its own surface.
            /// </summary>
            protected static readonly Graphics Measurer = Graphics.FromImage(new Bitmap(1, 1));

            /// <summary>Высота абзаца, перенесённого по ширине.</summary>
            protected static int Wrapped(Graphics g, string text, Font font, int x, int y, int width, Color color, bool draw)
            {
                // Height is unbounded and the width is at least 10 for measuring. Drawing uses the
                // same flags and the measured height, so measuring and painting lay out the same
                // lines.
                Size size = TextRenderer.MeasureText(g, text, font, new Size(Math.Max(10, width), int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl);
                if (draw)
                {
                    TextRenderer.DrawText(g, text, font, new Rectangle(x, y, width, size.Height), color,
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl);
                }
                return size.Height;
            }

            protected static int LineHeight(Graphics g, Font font)
            {
                // "Ag" has both an ascender and a descender, giving the full single-line height.
                return TextRenderer.MeasureText(g, "Ag", font, new Size(1000, 100), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Height;
            }

            protected static int TextWidth(Graphics g, string text, Font font)
            {
                return TextRenderer.MeasureText(g, text, font, new Size(10000, 100), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
            }

            /// <summary>
            /// Ряд меток с переносом по ширине; возвращает занятую высоту.
            /// </summary>
            protected static int Chips(Graphics g, IEnumerable<(string text, Color color)> chips, int x, int y, int width, bool draw)
            {
                // Left-to-right flow with wrapping. A chip moves to a new row only if it would
                // overflow and is not already first in its row, so a chip wider than `width` still
                // gets a row to itself.
                int cx = x;
                int cy = y;
                int rowH = 0;
                foreach ((string text, Color color) in chips)
                {
                    Size size = Chip.Measure(text);
                    if (cx > x && cx + size.Width > x + width)
                    {
                        cx = x;
                        cy += rowH + S(4);
                    }
                    if (draw)
                    {
                        Chip.Draw(g, text, color, cx, cy);
                    }
                    cx += size.Width + S(6);
                    rowH = size.Height;
                }
                // Example: width 200 with chips 120 and 100 wide. The first leaves `cx` at x+126,
                // and the second would end at 226, so it wraps 4 units lower, giving 2×height+4.
                // With no chips the result is 0.
                return rowH == 0 ? 0 : (cy - y) + rowH;
            }

            protected static int Bullet(Graphics g, string text, int level, int x, int y, int width, Color color, bool draw)
            {
                Font font = Ui.Font(9.5f);
                // Nested items are indented 18 units and marked with a dash instead of a dot. The
                // text starts 15 units past the marker. Five units of spacing are added below each
                // item.
                int indent = level > 0 ? S(18) : 0;
                if (draw)
                {
                    Ui.Text(g, level > 0 ? "–" : "•", font, new Rectangle(x + indent, y, S(14), S(20)), P.Muted, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                }
                return Wrapped(g, text, font, x + indent + S(15), y, width - indent - S(15), color, draw) + S(5);
            }

            protected static int Header(Graphics g, string text, Color color, int x, int y, bool draw)
            {
                Font font = Ui.Semibold(8.25f);
                int line = LineHeight(g, font);
                if (draw)
                {
                    using (var brush = new SolidBrush(color))
                    {
                        g.FillEllipse(brush, x, y + (line - S(7)) / 2f, S(7), S(7));
                    }
                    // The header text is uppercased with the invariant culture and drawn after a
                    // small dot in the same colour. Only the line height counts toward layout.
                    Ui.Text(g, text.ToUpperInvariant(), font, new Rectangle(x + S(15), y, 600, line), color, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                }
                return line;
            }
        }

        /// <summary>Карточка выпуска - шапкой в цвет платформы.</summary>
        sealed class ReleaseCard : RailCard
        {
            readonly HistoryForm _owner;
            readonly HistoryRelease _release;
            readonly bool _latest;
            readonly bool _current;
            /// <summary>
            /// `_open` is the target state. `_progress` is the animated fraction of the body height
            /// currently shown.
            /// </summary>
            bool _open;
            float _progress;
            Timer _anim;
            int _headH;
            int _bodyH;

            public event Action<bool> Toggled;

            public ReleaseCard(HistoryForm owner, HistoryRelease release, bool latest, bool current, bool open, bool first, bool last)
            {
                _owner = owner;
                _release = release;
                _latest = latest;
                _current = current;
                _open = open;
                _progress = open ? 1 : 0;
                First = first;
                Last = last;
                DotColor = PlatformColor(release.Platform);
                BigDot = current;
                Highlight = current;
                TabStop = true;
                AccessibleName = VersionHistory.PlatformName(release.Platform) + " " + release.Version;
            }

            /// <summary>
            /// -1 makes the first `Measure` call run. Cards are rebuilt on every `Render`, so
            /// filter changes never reach an existing cache, and width is the only key.
            /// </summary>
            int _cacheWidth = -1;

            void Measure(int width)
            {
                if (width == _cacheWidth)
                {
                    return;
                }
                _cacheWidth = width;
                // Besides measuring, `Head` sets `DotY` for the rail.
                _headH = Head(Measurer, width, false);
                _bodyH = Body(Measurer, width, false);
            }

            public override Size GetPreferredSize(Size proposed)
            {
                int width = proposed.Width > 0 ? proposed.Width : S(600);
                Measure(width);
                // Only part of the body counts during the animation. Example: header 60, body 200,
                // progress 0.5 gives 60+100+12.
                return new Size(width, _headH + (int)Math.Round(_bodyH * _progress) + GapBelow);
            }

            void Toggle()
            {
                _open = !_open;
                // The owner is notified before the animation starts, so `_expanded` already holds
                // the new state.
                Toggled?.Invoke(_open);

                float from = _progress;
                float to = _open ? 1 : 0;
                _anim?.Stop();
                // Each step changes the card's height, so the parent list and the scroll host are
                // laid out again every frame.
                _anim = Motion.Run(_open ? 230 : 180, t =>
                {
                    _progress = from + (to - from) * t;
                    Parent?.PerformLayout();
                    _owner._host.Arrange();
                    Invalidate();
                });
            }

            protected override void OnPress(MouseEventArgs e)
            {
                // Only a press on the header toggles the card. Clicks in the body leave it as it
                // is.
                if (e.Y <= _headH)
                {
                    Toggle();
                }
            }

            protected override void OnClick(EventArgs e)
            {
                Toggle();
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                Cursor = e.Y > _headH ? Cursors.Default : Cursors.Hand;
            }

            IEnumerable<(string text, Color color)> Tags()
            {
                yield return (VersionHistory.PlatformName(_release.Platform), PlatformColor(_release.Platform));
                if (_current)
                {
                    yield return ("эта версия", P.Accent);
                }
            }

            IEnumerable<(int count, Color color)> Counts()
            {
                foreach (HistorySection section in _owner.Sections(_release))
                {
                    // For each visible section, only top-level items are counted. The commit count
                    // appears only while commits are shown.
                    yield return (section.Items.Count(i => i.Level == 0), KindColor(section.Kind));
                }
                if (_owner._showCommits && _release.Commits.Count > 0)
                {
                    yield return (_release.Commits.Count, P.Muted);
                }
            }

            int Head(Graphics g, int width, bool draw)
            {
                int x = Gutter + S(18);
                int right = width - S(16);

                // When the card is narrower than 520 units, the counts move below the version
                // line, making the header taller. On wider cards they sit on the right beside the
                // chevron.
                bool stacked = width - Gutter < S(520);

                Font headFont = Ui.Semibold(12.5f);
                int vh = LineHeight(g, headFont);

                // Справа - шеврон сворачивания, левее него на широком окне - счётчики.
                int chevron = S(14);

                if (draw)
                {
                    var state = g.Save();
                    g.TranslateTransform(right - chevron / 2f, S(14) + vh / 2f);
                    // The chevron is rotated 90° when closed and 270° when open, following
                    // `_progress` in between.
                    g.RotateTransform(90 + 180 * _progress);
                    Icons.Draw(g, Glyph.Chevron, new RectangleF(-chevron / 2f, -chevron / 2f, chevron, chevron), P.Muted);
                    g.Restore(state);
                }

                int top = S(14);
                int countsW = 0;

                right -= S(26);
                var countChips = Counts().ToList();
                var countFont = Ui.Semibold(9f);
                foreach ((int n, _) in countChips)
                {
                    // Uses the same step as `PaintCounts` (12 + text width + 10), so the reserved
                    // width matches the drawn width.
                    countsW += S(12) + TextWidth(g, n.ToString(), countFont) + S(10);
                }

                int versionW = TextWidth(g, _release.Version, headFont);
                if (draw)
                {
                    Ui.Text(g, _release.Version, headFont, new Rectangle(x, top, versionW + 2, vh), P.Text, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                }

                int tagsX = x + versionW + S(10);
                var tagsChips = Tags().ToList();
                if (_latest)
                {
                    // The date chip is added only on the first listed release.
                    tagsChips.Add((VersionHistory.FormatDate(_release.Date), P.Muted));
                }

                // When the counts sit on the right, the tags have to stop 8 units short of them.
                // The width passed on is at least 80 units, even if that overlaps.
                int tagsEnd = stacked ? right : right - countsW - S(8);
                int tagsW = tagsEnd - tagsX;
                int tagsH = Chips(g, tagsChips, tagsX, top + (vh - S(22)) / 2, Math.Max(S(80), tagsW), draw);

                int headH = top + Math.Max(vh, tagsH);
                if (stacked && countChips.Count > 0)
                {
                    if (draw)
                    {
                        PaintCounts(g, x, headH + S(6), countChips, vh);
                    }
                    headH += S(6) + vh;
                }
                else if (draw && countChips.Count > 0)
                {
                    PaintCounts(g, right - countsW, top, countChips, vh);
                }

                // The rail dot is centred on the version line.
                DotY = top + vh / 2;
                return headH + S(12);
            }

            int Body(Graphics g, int width, bool draw)
            {
                int x = Gutter + S(18);
                int w = width - x - S(18);

                // When measuring, `y` starts at 0. When painting, it starts below the header. The
                // result is a height relative to `top` in both cases, so the two passes agree.
                int y = draw ? _headH : 0;
                int top = y;

                if (draw)
                {
                    using (var brush = new SolidBrush(P.BorderSoft))
                    {
                        g.FillRectangle(brush, x, y, w, 1);
                    }
                }
                y += S(12);

                // The intro is shown only when all kinds are selected, the same rule `Releases()`
                // uses to count it.
                if (_release.Intro.Length > 0 && _owner._kinds.Count == 3)
                {
                    y += Wrapped(g, _release.Intro, Ui.Font(9.5f), x, y, w, P.Muted, draw) + S(12);
                }

                bool first = true;
                foreach (HistorySection section in _owner.Sections(_release))
                {
                    if (!first)
                    {
                        y += S(8);
                    }
                    y += Header(g, VersionHistory.KindName(section.Kind), KindColor(section.Kind), x, y, draw) + S(6);
                    first = false;

                    foreach (HistoryItem item in section.Items)
                    {
                        y += Bullet(g, item.Text, item.Level, x, y, w, P.Text, draw);
                    }
                }

                if (_owner._showCommits && _release.Commits.Count > 0)
                {
                    if (!first)
                    {
                        y += S(8);
                    }
                    y += Header(g, $"Коммиты · {_release.Commits.Count}", P.Muted, x, y, draw) + S(6);
                    foreach (HistoryCommit commit in _release.Commits)
                    {
                        y += Bullet(g, commit.Text, 0, x, y, w, P.Muted, draw);
                    }
                }

                return (y - top) + S(10);
            }

            static void PaintCounts(Graphics g, int x, int y, List<(int n, Color color)> counts, int vh)
            {
                var font = Ui.Semibold(9f);
                foreach ((int n, Color color) in counts)
                {
                    using (var brush = new SolidBrush(color))
                    {
                        g.FillEllipse(brush, x, y + (vh - S(7)) / 2f, S(7), S(7));
                    }
                    int tw = TextWidth(g, n.ToString(), font);
                    Ui.Text(g, n.ToString(), font, new Rectangle(x + S(11), y, tw + 2, vh), color == P.Muted ? P.Muted : P.Text, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
                    x += S(12) + tw + S(10);
                }
            }

            protected override void PaintContent(Graphics g)
            {
                // Measuring refreshes `_headH` for the current width before the clip rectangle is
                // built from it.
                Measure(Width);
                int cardH = Height - GapBelow;
                PaintRail(g, cardH);

                Head(g, Width, true);

                // A closed card paints only its header.
                if (_progress <= 0.001f)
                {
                    return;
                }

                var state = g.Save();
                // The body is clipped to the card below the header, so during the animation it is
                // cut off at the current height instead of spilling into the gap.
                g.SetClip(new Rectangle(Gutter, _headH, Width - Gutter, Math.Max(0, cardH - _headH - 1)));
                Body(g, Width, true);
                g.Restore(state);
            }
        }

        /// <summary>Карточка группы коммитов: сверху выпуски, в которые они вошли, ниже сами коммиты.</summary>
        sealed class GroupCard : RailCard
        {
            readonly List<HistoryRelease> _releases;
            readonly List<HistoryCommit> _commits;

            public GroupCard(List<HistoryRelease> releases, List<HistoryCommit> commits, bool first, bool last)
            {
                _releases = releases;
                _commits = commits;
                First = first;
                Last = last;
                // One release gets its platform colour, a group without releases is muted, and a
                // group with several releases uses the accent.
                DotColor = releases.Count == 1 ? PlatformColor(releases[0].Platform)
                    : releases.Count == 0 ? Theme.Current.Muted
                    : Theme.Current.Accent;
            }

            int _cacheHeight;
            int _cacheWidth = -1;

            public override Size GetPreferredSize(Size proposed)
            {
                int width = proposed.Width > 0 ? proposed.Width : S(600);
                if (width != _cacheWidth)
                {
                    _cacheWidth = width;
                    // Height is cached by width only. The content is fixed at construction, and
                    // `Render` makes new cards.
                    _cacheHeight = Compose(Measurer, width, false);
                }
                return new Size(width, _cacheHeight + GapBelow);
            }

            static string Word(int n)
            {
                // Russian plural forms: 11–14 take "коммитов", an ending of 1 takes "коммит",
                // endings 2–4 take "коммита", the rest take "коммитов". So 21 gives "21 коммит",
                // 12 gives "12 коммитов", and 22 gives "22 коммита".
                string word = n % 100 is >= 11 and <= 14 ? "коммитов"
                    : n % 10 == 1 ? "коммит"
                    : n % 10 is >= 2 and <= 4 ? "коммита"
                    : "коммитов";
                return $"{n} {word}";
            }

            int Compose(Graphics g, int width, bool draw)
            {
                int x = Gutter + S(18);
                int w = width - x - S(18);
                int y = S(14);

                var chips = _releases.Select(r => ($"{VersionHistory.PlatformName(r.Platform)} {r.Version}", PlatformColor(r.Platform))).ToList();
                if (chips.Count == 0)
                {
                    // A group with no releases shows a placeholder chip, so the chip row is never
                    // empty.
                    chips.Add(("Ещё не в выпуске", P.Muted));
                }
                chips.Add((Word(_commits.Count), P.Muted));

                DotY = y + S(11);
                y += Chips(g, chips, x, y, w, draw) + S(10);
                foreach (HistoryCommit commit in _commits)
                {
                    y += Bullet(g, commit.Text, 0, x, y, w, P.Text, draw);
                }

                // `y` started at the top padding and is never rebased, so this is the full card
                // height without the gap below.
                return y + S(8);
            }

            protected override void PaintContent(Graphics g)
            {
                PaintRail(g, Height - GapBelow);
                Compose(g, Width, true);
            }
        }

        /// <summary>Карточка без дорожки - для пустой выдачи и сообщений.</summary>
        sealed class NoteCard : Painted
        {
            readonly string _title;
            readonly string _text;

            public NoteCard(string title, string text)
            {
                _title = title;
                _text = text;
                // The 28-unit left margin equals the rail gutter, so notes line up with the cards.
                Margin = new Padding(S(28), 0, 0, 0);
            }

            public override Size GetPreferredSize(Size proposed)
            {
                int width = proposed.Width > 0 ? proposed.Width : S(600);
                int w = width - S(36);
                int title = Ui.Measure(_title, Ui.Semibold(10.5f), w, true).Height;
                int text = Ui.Measure(_text, Ui.Font(9.5f), w, true).Height;
                // Padding 18, title, 4, text, 18. `PaintContent` places the text at 22 + title
                // height, which is the same layout.
                return new Size(width, S(18) + title + S(4) + text + S(18));
            }

            protected override void PaintContent(Graphics g)
            {
                using (GraphicsPath path = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), S(12)))
                using (var fill = new SolidBrush(P.Surface))
                using (var pen = new Pen(P.Border))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }

                int titleH = Ui.Measure(_title, Ui.Semibold(10.5f), Width - S(36), true).Height;
                Ui.Text(g, _title, Ui.Semibold(10.5f), new Rectangle(S(18), S(18), Width - S(36), titleH), P.Text, TextFormatFlags.WordBreak);
                Ui.Text(g, _text, Ui.Font(9.5f), new Rectangle(S(18), S(22) + titleH, Width - S(36), Height), P.Muted, TextFormatFlags.WordBreak);
            }
        }
    }
}
