/*
 * Custom-painted WinForms rows and small widgets for a settings surface. Each one sizes itself in
 * GetPreferredSize and draws in a PaintContent override, using the shared palette from Painted.P
 * and the Ui, Chip and Icons helpers. Most rows measure the string "Ag" to get single-line
 * heights, so their height does not depend on the actual text. Right-side extras such as chevrons
 * and chips claim space from the right edge first, and the text column takes what is left.
 * ToggleRow and ChoiceRow keep a logical boolean alongside a Tween whose Value drives colours and
 * positions while painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MiveNix.Win7
{
    // ---------------------------------------------------------------------------------------
    // Строка настроек на поверхности: иконка + заголовок + подпись справа + переход дальше
    internal sealed class InfoRow : Pressable
    {
        /// <summary>
        /// When clickable is false, the row cannot take focus, leaves the tab order and shows the
        /// default cursor, so it acts as a display-only row.
        /// </summary>
        public InfoRow(Glyph glyph, bool clickable)
        {
            Glyph = glyph;
            if (!clickable)
            {
                SetStyle(ControlStyles.Selectable, false);
                TabStop = false;
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// An empty Caption costs no height in either GetPreferredSize or PaintContent; a non-empty
        /// one adds a small muted line above the title.
        /// </summary>
        public string Caption { get; set; } = "";
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public Glyph Glyph { get; set; }
        /// <summary>
        /// Badge colours are used only when the matching Badge text is non-empty; the badges then
        /// become chips placed right after the title.
        /// </summary>
        public Color BadgeColor { get; set; }
        public Color Badge2Color { get; set; }
        public string Badge { get; set; } = "";
        public string Badge2 { get; set; } = "";
        /// <summary>
        /// ChipText draws a chip near the right edge, to the left of the chevron when both are
        /// present.
        /// </summary>
        public string ChipText { get; set; } = "";
        public Color ChipColor { get; set; }
        public bool Chevron { get; set; }

        /// <summary>
        /// Sets both texts and invalidates in one call, so callers get a repaint without calling
        /// Invalidate themselves.
        /// </summary>
        public void Refresh(string title, string subtitle)
        {
            Title = title; Subtitle = subtitle; Invalidate();
        }

        public override Size GetPreferredSize(Size proposed)
        {
            // Measuring "Ag" with a wide limit gives one line's height per font, so the row height
            // stays the same when the text changes; the sum plus padding is floored at S(44f).
            var titleH = Ui.Measure("Ag", Ui.Semibold(10.5f), 1000).Height;
            var subH = Ui.Measure("Ag", Ui.Font(9), 1000).Height;
            var capH = Caption.Length > 0 ? Ui.Measure("Ag", Ui.Font(8.5f), 1000).Height : 0;
            return new Size(proposed.Width > 0 ? proposed.Width : Painted.S(320f), Math.Max(Painted.S(44f), titleH + subH + capH + Painted.S(4f)));
        }

        protected override void PaintContent(Graphics g)
        {
            // The icon tile is a square centred vertically, with corners at 28% of its side,
            // filled with the accent at a low alpha (0.16 dark, 0.12 light).
            int iconSize = Painted.S(42f);
            float iconY = (Height - iconSize) / 2f;
            using (var r = Ui.Round(new RectangleF(0, iconY, iconSize, iconSize), iconSize * 0.28f))
            using (var brush = new SolidBrush(Ui.Alpha(Painted.P.Accent, Painted.P.IsDark ? 0.16 : 0.12)))
                g.FillPath(brush, r);
            // The glyph fills half the tile and is centred inside it.
            float gs = iconSize * 0.5f;
            Icons.Draw(g, Glyph, new RectangleF((iconSize - gs) / 2f, iconY + (iconSize - gs) / 2f, gs, gs), Painted.P.Accent);

            // endRight moves leftward as each right-side item reserves space. If Width is 400 and
            // the two S calls return 16 and 4, endRight becomes 380 and the chevron is drawn from
            // 384 to 400.
            int endRight = Width;
            if (Chevron)
            {
                int cs = Painted.S(16f);
                endRight -= cs + Painted.S(4f);
                Icons.Draw(g, Glyph.Chevron, new RectangleF(endRight + Painted.S(4f), (Height - cs) / 2f, cs, cs), Painted.P.Muted);
            }
            if (ChipText.Length > 0)
            {
                var chipSize = Chip.Measure(ChipText);
                endRight -= chipSize.Width + Painted.S(8f);
                Chip.Draw(g, ChipText, ChipColor, endRight, (Height - chipSize.Height) / 2f);
            }

            // The text column starts past the tile plus a gap; its width is floored at 10 so a
            // very narrow row still gets a positive rectangle.
            int textLeft = iconSize + Painted.S(14f);
            int textWidth = Math.Max(10, endRight - textLeft - Painted.S(8f));
            var capF = Ui.Font(8.5f, FontStyle.Regular);
            var titleF = Ui.Semibold(10.5f);
            var subF = Ui.Font(9);
            int capH = Caption.Length > 0 ? Ui.Measure("Ag", capF, 1000).Height : 0;
            int titleH = Ui.Measure("Ag", titleF, 1000).Height;
            int subH = Ui.Measure("Ag", subF, 1000).Height;
            // The caption, title and subtitle block is centred vertically, and y then steps down
            // past each line.
            int y = (Height - capH - titleH - subH) / 2;
            var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;

            if (capH > 0)
                Ui.Text(g, Caption, capF, new Rectangle(textLeft, y, textWidth, capH), Painted.P.Muted, flags);
            y += capH;
            // titleMax is the smaller of the column width and the measured title (+2), so badges
            // sit right after the title text. It is then cut by the chips' total width: with
            // textWidth 200, a 150-wide title and 70 of chips, titleMax is 130 and the title gets
            // an ellipsis.
            var titleMax = Math.Min(textWidth, Ui.Measure(g, Title, titleF).Width + 2);
            var chips = new List<(string Text, Color Color)>();
            if (Badge.Length > 0) chips.Add((Badge, BadgeColor));
            if (Badge2.Length > 0) chips.Add((Badge2, Badge2Color));
            int chipsWidth = chips.Sum(c => Chip.Measure(c.Text).Width + Painted.S(6f));
            titleMax = Math.Min(titleMax, textWidth - chipsWidth);
            Ui.Text(g, Title, titleF, new Rectangle(textLeft, y, Math.Max(10, titleMax), titleH), Painted.P.Text, flags);
            // Badges start a gap after the title's end and are each centred on the title line's
            // height.
            int cx = textLeft + titleMax + Painted.S(8f);
            foreach (var c in chips)
            {
                Chip.Draw(g, c.Text, c.Color, cx, y + (titleH - Chip.Measure(c.Text).Height) / 2f);
                cx += Chip.Measure(c.Text).Width + Painted.S(6f);
            }
            Ui.Text(g, Subtitle, subF, new Rectangle(textLeft, y + titleH, textWidth, subH), Painted.P.Muted, flags);
            FocusRing(g, new RectangleF(0, 0, Width - 1, Height - 1), Painted.S(8f));
        }
    }

    // ---------------------------------------------------------------------------------------
    // Переключатель: капсула с кружком
    internal sealed class ToggleRow : Pressable
    {
        /// <summary>
        /// _checked is the logical state, while _knob holds the animated position read during
        /// painting, so the two differ mid-animation.
        /// </summary>
        private bool _checked;
        private readonly Tween _knob;

        public ToggleRow(string title, string subtitle = "")
        {
            Title = title;
            Subtitle = subtitle;
            AccessibleRole = AccessibleRole.CheckButton;
            AccessibleName = title;
            _knob = new Tween(this, 0);
        }

        public string Title { get; }
        public string Subtitle { get; }

        /// <summary>
        /// Setting the same value returns early and does not restart the animation. The setter
        /// never raises CheckedChanged; only OnClick does, so setting it from code sends no
        /// notification.
        /// </summary>
        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value)
                    return;
                _checked = value;
                _knob.To(value ? 1 : 0, 180, true, Motion.Frame);
            }
        }

        public event Action<bool>? CheckedChanged;

        /// <summary>
        /// The text column leaves room on the right for the switch and a gap, but is never narrower
        /// than S(80f).
        /// </summary>
        private int TextWidth(int width) => Math.Max(Painted.S(80f), width - Painted.S(44f) - Painted.S(20f));

        public override Size GetPreferredSize(Size proposed)
        {
            int width = proposed.Width > 0 ? proposed.Width : Painted.S(360f);
            int w = TextWidth(width);
            // Unlike InfoRow and ChoiceRow, the title and subtitle are measured as wrapped text at
            // the real column width, so long text makes the row taller; the content is floored at
            // S(26f), then padding is added.
            int titleH = Ui.Measure(Title, Ui.Font(9.75f), w, multiline: true).Height;
            int subH = Subtitle.Length > 0 ? Painted.S(2f) + Ui.Measure(Subtitle, Ui.Font(8.75f), w, multiline: true).Height : 0;
            return new Size(width, Math.Max(Painted.S(26f), titleH + subH) + Painted.S(20f));
        }

        /// <summary>
        /// A disabled row ignores clicks. Otherwise it flips the state and raises CheckedChanged
        /// with the new value before base.OnClick, so Click handlers also see the updated state.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            if (!Enabled)
                return;
            Checked = !_checked;
            CheckedChanged?.Invoke(_checked);
            base.OnClick(e);
        }

        protected override void PaintContent(Graphics g)
        {
            int textWidth = TextWidth(Width);
            int titleH = Ui.Measure(Title, Ui.Font(9.75f), textWidth, multiline: true).Height;
            int subH = Subtitle.Length > 0 ? Painted.S(2f) + Ui.Measure(Subtitle, Ui.Font(8.75f), textWidth, multiline: true).Height : 0;
            int y = (Height - titleH - subH) / 2;
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
            Ui.Text(g, Title, Ui.Font(9.75f), new Rectangle(0, y, textWidth, titleH), Painted.P.Text, flags);
            if (Subtitle.Length > 0)
                Ui.Text(g, Subtitle, Ui.Font(8.75f), new Rectangle(0, y + titleH + Painted.S(2f), textWidth, subH), Painted.P.Muted, flags);

            // The rail blends from a neutral colour to the accent fill by k, and the knob's x
            // moves linearly between the left and right inset positions: at k = 0.5 it sits
            // exactly midway.
            int tw = Painted.S(42f), th = Painted.S(24f);
            var rail = new RectangleF(Width - tw - 1, (Height - th) / 2f, tw, th);
            float k = _knob.Value;
            using (var r = Ui.Round(rail, th / 2f))
            using (var brush = new SolidBrush(Theme.Mix(Painted.P.IsDark ? Painted.P.Surface3 : Painted.P.Border, Painted.P.AccentFill, k)))
                g.FillPath(brush, r);
            int knobSize = th - Painted.S(6f);
            float x0 = rail.X + Painted.S(3f), x1 = rail.Right - knobSize - Painted.S(3f);
            float kx = x0 + (x1 - x0) * k;
            // In dark mode the knob goes from muted to white as it turns on; in light mode both
            // ends are white, so it stays white.
            using (var brush = new SolidBrush(Theme.Mix(Painted.P.IsDark ? Painted.P.Muted : Color.White, Color.White, k)))
                g.FillEllipse(brush, kx, rail.Y + Painted.S(3f), knobSize, knobSize);
            // The focus ring wraps only the switch rail, not the whole row.
            FocusRing(g, rail, th / 2f);
        }
    }

    // ---------------------------------------------------------------------------------------
    // Карточка-вариант
    internal sealed class ChoiceRow : Pressable
    {
        private bool _selected;
        private readonly Tween _pick;

        public ChoiceRow()
        {
            AccessibleRole = AccessibleRole.RadioButton;
            _pick = new Tween(this, 0);
        }

        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Extra { get; set; } = "";
        public string Badge { get; set; } = "";
        public Color BadgeColor { get; set; }
        public string ChipText { get; set; } = "";
        public Color ChipColor { get; set; }
        /// <summary>
        /// Value is a caller payload; nothing in this class reads it.
        /// </summary>
        public object? Value { get; set; }

        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected == value)
                    return;
                _selected = value;
                // The setter changes only this row and animates _pick toward 1 or 0. Deselecting
                // sibling rows is left to whoever sets Selected.
                _pick.To(value ? 1 : 0, Motion.Normal, true, Motion.Frame);
            }
        }

        public override Size GetPreferredSize(Size proposed)
        {
            var titleH = Ui.Measure("Ag", Ui.Semibold(10), 1000).Height;
            var subH = Ui.Measure("Ag", Ui.Font(8.75f), 1000).Height;
            var extraH = Extra.Length > 0 ? Ui.Measure("Ag", Ui.Font(8.75f), 1000).Height : 0;
            // The height uses single-line metrics, and adds a third line only when Extra is
            // non-empty.
            return new Size(proposed.Width > 0 ? proposed.Width : Painted.S(320f), titleH + subH + extraH + Painted.S(22f));
        }

        protected override void PaintContent(Graphics g)
        {
            // The rectangle is inset by half a pixel and shrunk so the one-pixel outline stays
            // inside the control's bounds.
            var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            float pick = _pick.Value;
            using (var r = Ui.Round(rect, Painted.S(10f)))
            {
                // The hover fill shows only while the row is not fully picked. The accent wash's
                // alpha scales with pick, and the border blends toward the accent, so selection
                // fades in smoothly.
                if (Hover && pick < 1)
                    using (var hover = new SolidBrush(Painted.P.Hover))
                        g.FillPath(hover, r);
                if (pick > 0)
                    using (var fill = new SolidBrush(Ui.Alpha(Painted.P.Accent, (Painted.P.IsDark ? 0.12 : 0.07) * pick)))
                        g.FillPath(fill, r);
                using (var pen = new Pen(Theme.Mix(Painted.P.BorderSoft, Painted.P.Accent, pick)))
                    g.DrawPath(pen, r);
            }
            // The radio mark is an outlined circle with at least 1 pixel of pen. When picked, a
            // filled disk grows with pick and a white core at 40% of the dot is added, both with
            // alpha scaled by pick; values at or below 0.01 skip this.
            int dot = Painted.S(18f);
            float cy = Height / 2f;
            var dotRect = new RectangleF(Painted.S(14f), cy - dot / 2f, dot, dot);
            using (var pen = new Pen(Theme.Mix(Painted.P.Muted, Painted.P.AccentFill, pick), Math.Max(1f, Painted.S(1.5f))))
                g.DrawEllipse(pen, RectangleF.Inflate(dotRect, -0.75f, -0.75f));
            if (pick > 0.01f)
            {
                float inner = dot * pick;
                using (var b = new SolidBrush(Color.FromArgb((int)(255 * pick), Painted.P.AccentFill)))
                    g.FillEllipse(b, dotRect.X + (dot - inner) / 2f, cy - inner / 2f, inner, inner);
                float core = dot * 0.4f * pick;
                using (var b = new SolidBrush(Color.FromArgb((int)(255 * pick), Color.White)))
                    g.FillEllipse(b, dotRect.X + (dot - core) / 2f, cy - core / 2f, core, core);
            }

            // The chip is right-aligned at an inset from the edge, and a further gap is taken off
            // after it so the text cannot touch it.
            int endRight = Width - Painted.S(14f);
            if (ChipText.Length > 0)
            {
                var cs = Chip.Measure(ChipText);
                endRight -= cs.Width;
                Chip.Draw(g, ChipText, ChipColor, endRight, cy - cs.Height / 2f);
                endRight -= Painted.S(10f);
            }
            int textLeft = Painted.S(14f) + dot + Painted.S(12f);
            int textWidth = Math.Max(10, endRight - textLeft);
            var titleF = Ui.Semibold(10);
            var subF = Ui.Font(8.75f);
            int titleH = Ui.Measure("Ag", titleF, 1000).Height;
            int subH = Ui.Measure("Ag", subF, 1000).Height;
            int block = titleH + subH + (Extra.Length > 0 ? subH : 0);
            int y = (Height - block) / 2;
            var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
            // The badge's width plus gap is reserved before the title is clamped, so the badge
            // drawn after the title stays inside the column.
            int badgeW = Badge.Length > 0 ? Chip.Measure(Badge).Width + Painted.S(8f) : 0;
            int titleMax = Math.Min(textWidth - badgeW, Ui.Measure(g, Title, titleF).Width + 2);
            Ui.Text(g, Title, titleF, new Rectangle(textLeft, y, Math.Max(10, titleMax), titleH), Painted.P.Text, flags);
            if (Badge.Length > 0)
                Chip.Draw(g, Badge, BadgeColor, textLeft + titleMax + Painted.S(8f), y + (titleH - Chip.Measure(Badge).Height) / 2f);
            Ui.Text(g, Subtitle, subF, new Rectangle(textLeft, y + titleH, textWidth, subH), Painted.P.Muted, flags);
            if (Extra.Length > 0)
                Ui.Text(g, Extra, subF, new Rectangle(textLeft, y + titleH + subH, textWidth, subH), Painted.P.Muted, flags);
            FocusRing(g, rect, Painted.S(10f));
        }
    }

    // ---------------------------------------------------------------------------------------
    internal sealed class ProgressLine : Painted
    {
        /// <summary>
        /// Value is treated as a fraction: anything at or below 0 draws only the track, and
        /// anything above 1 is clamped to a full bar.
        /// </summary>
        public double Value { get; set; }
        public Color Color { get; set; }

        public override Size GetPreferredSize(Size proposed)
        {
            return new Size(proposed.Width > 0 ? proposed.Width : Painted.S(200f), Painted.S(6f));
        }

        protected override void PaintContent(Graphics g)
        {
            var rect = new RectangleF(0, 0, Width - 1, Height - 1);
            using (var track = Ui.Round(rect, rect.Height / 2))
            using (var brush = new SolidBrush(Painted.P.Surface3))
                g.FillPath(brush, track);
            if (Value <= 0)
                return;
            // A non-zero fill is at least as wide as it is tall, so it stays a rounded pill. With
            // a rect of 199 by 5 and Value 0.01, 1.99 is raised to 5.
            float width = Math.Max(rect.Height, (float)(rect.Width * Math.Min(1, Value)));
            using (var fill = Ui.Round(new RectangleF(0, 0, width, rect.Height), rect.Height / 2))
            using (var brush = new SolidBrush(Color))
                g.FillPath(brush, fill);
        }
    }

    // ---------------------------------------------------------------------------------------
    internal sealed class Divider : Painted
    {
        /// <summary>
        /// A one-pixel-high line whose default width is 10 when no width is proposed.
        /// </summary>
        public override Size GetPreferredSize(Size proposed) => new Size(proposed.Width > 0 ? proposed.Width : 10, 1);

        protected override void PaintContent(Graphics g)
        {
            using (var brush = new SolidBrush(Painted.P.BorderSoft))
                g.FillRectangle(brush, 0, 0, Width, 1);
        }
    }

    // ---------------------------------------------------------------------------------------
    internal sealed class MadeBy : Pressable
    {
        private const string Url = "https://www.syvovan-lab.example/?utm_source=mivenix_win7";

        public MadeBy()
        {
            Anchor = AnchorStyles.None;
            AccessibleName = "Сделано в SyvoVan Lab";
        }

        private static Font Mono => Ui.Font(8.5f, FontStyle.Bold, "Consolas");

        public override Size GetPreferredSize(Size proposed)
        {
            var label = Ui.Font(8.5f, FontStyle.Regular);
            // The preferred width adds the regular label and the monospace part, measured
            // separately, plus padding, so it matches the mixed-font drawing.
            return new Size(Ui.Measure("Сделано в ", label, 1000).Width + Ui.Measure(">SyvoVanLab", Mono, 1000).Width + Painted.S(12f), Painted.S(24f));
        }

        protected override void OnClick(EventArgs e)
        {
            // Base click handling runs first, then the link opens through Ui.OpenUrl.
            base.OnClick(e);
            Ui.OpenUrl(Url);
        }

        protected override void PaintContent(Graphics g)
        {
            var flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            var parts = new[]
            {
                ("Сделано в ", Ui.Font(8.5f), Hover ? Painted.P.Text : Painted.P.Muted),
                (">", Mono, Painted.P.Good),
                ("SyvoVan", Mono, Painted.P.Text),
                ("Lab", Mono, Painted.P.Accent),
            };
            // Each part is measured in its own font and the whole run is centred. Each piece is
            // drawn in a box 2 pixels wider than measured to avoid clipping, while x advances only
            // by the measured width, so the pieces join without gaps. Hover brightens only the
            // first part.
            int total = parts.Sum(p => Ui.Measure(g, p.Item1, p.Item2).Width);
            int x = (Width - total) / 2;
            foreach (var (text, font, color) in parts)
            {
                int w = Ui.Measure(g, text, font).Width;
                Ui.Text(g, text, font, new Rectangle(x, 0, w + 2, Height), color, flags);
                x += w;
            }
        }
    }
}
