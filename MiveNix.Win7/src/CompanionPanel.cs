/*
 * A list control drawn as a rounded card: a fixed header, then one row per entry in Lines with a
 * title, a route label, an optional chevron and an optional wrapped caption. Rows rebuilds every
 * row rectangle from the current width each time it is needed, so sizing, hit-testing, picking and
 * painting all work from the same geometry. The mouse sets the hovered row (_hot) for a highlight.
 * A press, or the Up and Down keys, set the active row (_active), and picking a row raises
 * LinePicked with the entry and its rectangle.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MiveNix.Win7;

/// <summary>What rides along when you start the game.</summary>
internal sealed class CompanionPanel : Pressable
{
    public sealed class Line
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Caption { get; set; } = "";
        public bool ViaVpn { get; set; }
    }

    /// <summary>
    /// _hot is the row under the mouse, or -1 for none; _active is the row that keys and clicks act
    /// on, and it starts at the first row.
    /// </summary>
    int _hot = -1, _active;

    /// <summary>Which companion the user asked about — the window knows how to answer, we
    /// only know the row was pressed and where it sits (that is where the card goes).</summary>
    public event System.Action<Line, Rectangle>? LinePicked;

    /// <summary>
    /// No geometry is cached from this list; every caller recomputes rows from it.
    /// </summary>
    public System.Collections.Generic.List<Line> Lines { get; } = new();

    public CompanionPanel()
    {
        Anchor = AnchorStyles.Left | AnchorStyles.Right;
        AccessibleRole = AccessibleRole.List;
    }

    // MARK: - Layout

    static Font TitleFont => Ui.Semibold(9.5f);
    static Font CaptionFont => Ui.Font(8.5f);
    static Font HeaderFont => Ui.Semibold(7.75f);

    /// <summary>
    /// Rows start right below this height: one measured line of the header font plus 10 scaled
    /// pixels.
    /// </summary>
    int HeaderHeight => Painted.S(10) + Ui.Measure("Ag", HeaderFont).Height;

    /// Caption wraps — it is the only line whose length differs from row to row.
    int CaptionWidth(int width) => System.Math.Max(Painted.S(60), width - Painted.S(12) * 2 - Painted.S(22));

    /// <summary>
    /// Adds 8 pixels of top padding, one title line, a 1-pixel gap plus the wrapped caption height
    /// when there is a caption, and 8 pixels of bottom padding. For example, a 16-pixel title and a
    /// two-line, 28-pixel caption give 8+16+1+28+8 = 61.
    /// </summary>
    int LineHeight(Line line, int width)
    {
        int title = Ui.Measure("Ag", TitleFont).Height;
        int caption = line.Caption.Length > 0 ? Painted.S(1) + Ui.Measure(line.Caption, CaptionFont, CaptionWidth(width), multiline: true).Height : 0;
        return Painted.S(8) + title + caption + Painted.S(8);
    }

    /// <summary>
    /// Rows are stacked from HeaderHeight downward with no gaps and inset 4 pixels on each side.
    /// The row width is clamped so it never goes below zero.
    /// </summary>
    System.Collections.Generic.List<Rectangle> Rows(int width)
    {
        var rows = new System.Collections.Generic.List<Rectangle>();
        int y = HeaderHeight;
        foreach (var line in Lines)
        {
            int h = LineHeight(line, width);
            rows.Add(new Rectangle(Painted.S(4), y, System.Math.Max(0, width - Painted.S(8)), h));
            y += h;
        }
        return rows;
    }

    // MARK: - Metrics

    public override Size GetPreferredSize(Size proposed)
    {
        // A proposed width of zero or less falls back to 320 scaled pixels. The height runs to the
        // bottom of the last row, or of the header when there are no rows, plus 6 pixels.
        int width = proposed.Width > 0 ? proposed.Width : Painted.S(320);
        var rows = Rows(width);
        return new Size(width, (rows.Count > 0 ? rows[rows.Count - 1].Bottom : HeaderHeight) + Painted.S(6));
    }

    // MARK: - Input

    int RowAt(Point p)
    {
        // Returns -1 for points in the header, the side insets or below the last row.
        var rows = Rows(Width);
        for (int i = 0; i < rows.Count; i++)
            if (rows[i].Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // When disabled, no row is treated as hovered, and the control repaints only when the
        // hovered row changes.
        int hot = Enabled ? RowAt(e.Location) : -1;
        if (hot != _hot)
        {
            _hot = hot;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(System.EventArgs e)
    {
        _hot = -1;
        base.OnMouseLeave(e);
    }

    protected override void OnPress(MouseEventArgs e)
    {
        int row = RowAt(e.Location);
        if (row < 0 || !Enabled) return;
        // Making the pressed row active means later key presses and clicks continue from it.
        _active = row;
        Pick(row);
    }

    protected override void OnClick(System.EventArgs e)
    {
        if (!Enabled || Lines.Count == 0) return;
        // The clamp keeps _active inside the list if Lines has shrunk since it was set.
        Pick(System.Math.Min(_active, Lines.Count - 1));
    }

    void Pick(int i)
    {
        var rows = Rows(Width);
        // The rectangle is in this control's coordinates.
        if (i >= 0 && i < rows.Count) LinePicked?.Invoke(Lines[i], rows[i]);
    }

    /// <summary>
    /// Claiming Up and Down lets OnKeyDown receive them instead of having them used for focus
    /// navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => keyData == Keys.Up || keyData == Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Lines.Count == 0) return;
        // Movement stops at the first and last rows; other keys return without being marked
        // handled.
        if (e.KeyCode == Keys.Down) _active = System.Math.Min(Lines.Count - 1, _active + 1);
        else if (e.KeyCode == Keys.Up) _active = System.Math.Max(0, _active - 1);
        else return;
        e.Handled = true;
        Invalidate();
    }

    // MARK: - Paint

    protected override void PaintContent(Graphics g)
    {
        bool disabled = !Enabled;

        // The half-pixel inset keeps the 1-pixel outline inside the control's bounds.
        using (var card = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Painted.S(10)))
        {
            using var fill = new SolidBrush(Painted.P.Surface2);
            g.FillPath(fill, card);
            using var stroke = new Pen(Painted.P.BorderSoft);
            g.DrawPath(stroke, card);
        }

        string header = "ВМЕСТЕ С ИГРОЙ";
        Ui.Text(g, header, HeaderFont, new Rectangle(Painted.S(12), Painted.S(6), Width - Painted.S(24), HeaderHeight), Painted.P.Muted, TextFormatFlags.SingleLine);

        var rows = Rows(Width);
        var singleLine = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        var wrapped = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
        for (int i = 0; i < rows.Count; i++)
        {
            var rc = rows[i];
            var line = Lines[i];

            if (i == _hot && !disabled)
            {
                using var wash = Ui.Round(new RectangleF(rc.X, rc.Y, rc.Width, rc.Height), Painted.S(8));
                using var b = new SolidBrush(Painted.P.Hover);
                g.FillPath(b, wash);
            }

            // Without the focus ring you cannot Tab through the list and tell which one
            // will open.
            if (i == _active && Focused && ShowFocusCues)
            {
                using var ring = Ui.Round(new RectangleF(rc.X + 1, rc.Y + 1, rc.Width - 2, rc.Height - 2), Painted.S(8));
                using var p = new Pen(Painted.P.Accent, 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
                g.DrawPath(p, ring);
            }

            // Chevron + word, so colour is not the only thing that says "this one goes
            // through VPN" (WCAG 1.4.1).
            string route = line.ViaVpn ? "Через VPN" : "Напрямую";
            var routeColour = disabled ? Painted.P.Muted : (line.ViaVpn ? Painted.P.Accent : Painted.P.Text);
            // The route label is right-aligned against this edge. When enabled, the edge moves
            // left by the chevron and a 4-pixel gap, and the chevron is centred on the title line.
            int right = rc.Right - Painted.S(8);
            if (!disabled)
            {
                int size = Painted.S(14);
                right -= size;
                var chev = new RectangleF(right, rc.Y + Painted.S(8) + (Ui.Measure("Ag", TitleFont).Height - size) / 2f, size, size);
                GroupHeader.Chevron(g, chev, down: true, Painted.P.Muted);
                right -= Painted.S(4);
            }

            int routeWidth = Ui.Measure(g, route, CaptionFont).Width;
            int titleHeight = Ui.Measure("Ag", TitleFont).Height;
            int titleY = rc.Y + Painted.S(8);
            // The label is given 2 pixels beyond its measured width and is centred vertically on
            // the title line.
            Ui.Text(g, route, CaptionFont, new Rectangle(right - routeWidth - 2, titleY + (titleHeight - Ui.Measure("Ag", CaptionFont).Height) / 2, routeWidth + 2, titleHeight), routeColour, singleLine);

            // The title gets the width left of the route label minus a 12-pixel gap, but never
            // less than 40 pixels, and is cut with an ellipsis when it is too long.
            int titleWidth = System.Math.Max(Painted.S(40), right - routeWidth - Painted.S(12) - (rc.X + Painted.S(8)));
            Ui.Text(g, line.Title, TitleFont, new Rectangle(rc.X + Painted.S(8), titleY, titleWidth, titleHeight), disabled ? Painted.P.Muted : Painted.P.Text, singleLine);

            if (line.Caption.Length > 0)
            {
                // Measuring at the same CaptionWidth used in LineHeight makes the caption fill
                // exactly the height reserved for its row.
                int captionHeight = Ui.Measure(line.Caption, CaptionFont, CaptionWidth(Width), multiline: true).Height;
                Ui.Text(g, line.Caption, CaptionFont, new Rectangle(rc.X + Painted.S(8), titleY + titleHeight + Painted.S(1), CaptionWidth(Width), captionHeight), Painted.P.Muted, wrapped);
            }
        }
    }
}
