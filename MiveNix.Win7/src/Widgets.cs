using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiveNix.Win7;

/// <summary>A line (or paragraph) of text in a tone; it wraps to its width and is as tall as its text.</summary>
internal sealed class TextLine : Painted
{
    readonly float _size;
    readonly bool _strong, _heading;
    Tone _tone;
    Font? _font;
    ContentAlignment _align = ContentAlignment.TopLeft;
    readonly Tween _fresh;

    /// <param name="strong">semibold, for a line that matters (a state, a card's title)</param>
    /// <param name="heading">bold, for a page's title</param>
    public TextLine(string text, float size, Tone tone = Tone.Text, bool strong = false, bool heading = false)
    {
        Text = text;
        _size = size;
        _tone = tone;
        _strong = strong;
        _heading = heading;
        _fresh = new Tween(this, 1f);
    }

    public Tone Tone { get => _tone; set { _tone = value; Invalidate(); } }

    public ContentAlignment Align { get => _align; set { _align = value; Invalidate(); } }

    public Font TextFont
    {
        get => _font ?? (_heading ? Ui.Font(_size, FontStyle.Bold) : _strong ? Ui.Semibold(_size) : Ui.Font(_size));
        set { _font = value; Invalidate(); Parent?.PerformLayout(); }
    }

    /// <summary>Changes the text with a short fade-in of the new one; the same text changes nothing.</summary>
    public void Swap(string text)
    {
        if (text == Text) return;
        Text = text;
        _fresh.To(0, 0, false);
        _fresh.To(1, Motion.Normal);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Parent?.PerformLayout();
    }

    public override Size GetPreferredSize(Size proposed)
    {
        if (Text.Length == 0) return new Size(Math.Max(0, proposed.Width), 0);
        if (proposed.Width <= 0) return Ui.Measure(Text, TextFont, 10000, false);
        return new Size(proposed.Width, Ui.Measure(Text, TextFont, proposed.Width, true).Height);
    }

    protected override void PaintContent(Graphics g)
    {
        var flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl
            | (_align is ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter ? TextFormatFlags.HorizontalCenter
             : _align is ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight ? TextFormatFlags.Right : 0);
        Ui.Text(g, Text, TextFont, ClientRectangle, Theme.Mix(Ui.BackOf(this), Ui.ColorOf(_tone), _fresh.Value), flags);
    }
}

/// <summary>A small caption over a group of cards.</summary>
internal sealed class SectionLabel : Painted
{
    public SectionLabel(string text)
    {
        Text = text;
        Margin = new Padding(S(4), S(8), 0, 0);
    }

    static Font Face => Ui.Semibold(9f);

    public override Size GetPreferredSize(Size proposed)
        => new(proposed.Width > 0 ? proposed.Width : Ui.Measure(Text, Face).Width, Ui.Measure("Ag", Face).Height);

    protected override void PaintContent(Graphics g)
        => Ui.Text(g, Text, Face, ClientRectangle, P.Muted, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
}

/// <summary>A rounded button with an optional glyph before its text.</summary>
internal sealed class PillButton : Pressable
{
    Glyph _glyph;
    ButtonKind _kind;

    public PillButton(string text, Glyph glyph, ButtonKind kind = ButtonKind.Default)
    {
        Text = text;
        _glyph = glyph;
        _kind = kind;
        AccessibleRole = AccessibleRole.PushButton;
    }

    public Glyph Glyph { get => _glyph; set { _glyph = value; Invalidate(); Parent?.PerformLayout(); } }
    public ButtonKind Kind { get => _kind; set { _kind = value; Invalidate(); } }

    static Font Face => Ui.Semibold(9.5f);
    int IconWidth => _glyph == Glyph.None ? 0 : S(16) + S(8);

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Parent?.PerformLayout();
    }

    public override Size GetPreferredSize(Size proposed)
        => new(Ui.Measure(Text, Face, 10000, false).Width + IconWidth + S(28), S(34));

    protected override void PaintContent(Graphics g)
    {
        var (fill, edge, ink) = _kind switch
        {
            ButtonKind.Primary => (P.AccentFill, P.AccentFill, P.OnAccent),
            ButtonKind.Accent => (P.AccentSoft, P.Accent, P.Accent),
            ButtonKind.Danger => (Hover ? P.BadSoft : P.Surface2, P.Border, P.Bad),
            ButtonKind.Ghost => (Hover ? P.Hover : Color.Empty, Color.Empty, P.Accent),
            _ => (Hover ? P.Hover : P.Surface2, P.Border, P.Text),
        };
        if (Hover && _kind is ButtonKind.Primary or ButtonKind.Accent) fill = Theme.Mix(fill, P.Text, 0.08f);
        if (Pressed) fill = Theme.Mix(fill.IsEmpty ? Ui.BackOf(this) : fill, P.Text, 0.12f);
        if (!Enabled)
        {
            var back = Ui.BackOf(this);
            if (!fill.IsEmpty) fill = Theme.Mix(back, fill, 0.5f);
            if (!edge.IsEmpty) edge = Theme.Mix(back, edge, 0.5f);
            ink = Theme.Mix(back, ink, 0.5f);
        }
        var box = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        using (var path = Ui.Round(box, box.Height / 2))
        {
            if (!fill.IsEmpty) using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            if (!edge.IsEmpty) using (var pen = new Pen(edge)) g.DrawPath(pen, path);
        }
        int textW = Ui.Measure(g, Text, Face).Width;
        int x = (Width - textW - IconWidth) / 2;
        if (_glyph != Glyph.None)
        {
            Icons.Draw(g, _glyph, new RectangleF(x, (Height - S(16)) / 2f, S(16), S(16)), ink);
            x += IconWidth;
        }
        Ui.Text(g, Text, Face, new Rectangle(x, 0, Width - x, Height), ink, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        FocusRing(g, box, box.Height / 2);
    }
}

/// <summary>A round icon-only button (back, theme).</summary>
internal sealed class RoundButton : Pressable
{
    Glyph _glyph;

    public RoundButton(Glyph glyph)
    {
        _glyph = glyph;
        AccessibleRole = AccessibleRole.PushButton;
        Size = GetPreferredSize(Size.Empty);
    }

    public Glyph Glyph { get => _glyph; set { _glyph = value; Invalidate(); } }

    public override Size GetPreferredSize(Size proposed) => new(S(36), S(36));

    protected override void PaintContent(Graphics g)
    {
        var box = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        using (var b = new SolidBrush(Pressed ? P.Surface3 : Hover ? P.Hover : P.Surface))
            g.FillEllipse(b, box);
        using (var pen = new Pen(P.Border)) g.DrawEllipse(pen, box);
        float s = S(18);
        Icons.Draw(g, _glyph, new RectangleF((Width - s) / 2, (Height - s) / 2, s, s), P.Text);
        FocusRing(g, box, box.Width / 2);
    }
}

/// <summary>A page tab of the left rail: glyph and name, only the glyph when compact.</summary>
internal sealed class NavItem : Pressable
{
    readonly Glyph _glyph;
    bool _selected, _compact;

    public NavItem(Glyph glyph, string text)
    {
        _glyph = glyph;
        Text = text;
        AccessibleName = text;
        AccessibleRole = AccessibleRole.PageTab;
    }

    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }
    public bool Compact { get => _compact; set { _compact = value; Invalidate(); } }

    protected override void PaintContent(Graphics g)
    {
        var box = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        if (_selected || Hover)
            using (var path = Ui.Round(box, S(8)))
            using (var b = new SolidBrush(_selected ? P.AccentSoft : P.Hover))
                g.FillPath(b, path);
        var ink = _selected ? P.Accent : P.Text;
        float s = S(18);
        float x = _compact ? (Width - s) / 2 : S(12);
        Icons.Draw(g, _glyph, new RectangleF(x, (Height - s) / 2, s, s), _selected ? P.Accent : P.Muted);
        if (!_compact)
            Ui.Text(g, Text, _selected ? Ui.Semibold(10f) : Ui.Font(10f), new Rectangle((int)(x + s + S(12)), 0, Width - (int)(x + s + S(12)), Height),
                ink, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        FocusRing(g, box, S(8));
    }
}

/// <summary>The name in the header: the shield mark and "MiveNix", only the mark when compact.</summary>
internal sealed class BrandHeader : Painted
{
    bool _compact;

    public bool Compact { get => _compact; set { _compact = value; Invalidate(); } }

    static Font Face => Ui.Semibold(13f);

    public override Size GetPreferredSize(Size proposed)
        => new(S(28) + (_compact ? 0 : S(10) + Ui.Measure("MiveNix", Face).Width), S(32));

    protected override void PaintContent(Graphics g)
    {
        var mark = new RectangleF(0, (Height - S(28)) / 2f, S(28), S(28));
        using (var path = Theme.ShieldPath(mark))
        using (var b = new SolidBrush(P.AccentFill))
            g.FillPath(b, path);
        Icons.Draw(g, Glyph.Check, new RectangleF(mark.X + mark.Width * .25f, mark.Y + mark.Height * .2f, mark.Width * .5f, mark.Height * .5f), Color.White);
        if (!_compact)
            Ui.Text(g, "MiveNix", Face, new Rectangle(S(38), 0, Width - S(38), Height), P.Text, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>The session state in the header: a dot and a word on a faint wash of the state's colour.</summary>
internal sealed class StatusPill : Painted
{
    Color _color = Color.Gray;

    public Color Color { get => _color; set { _color = value; Invalidate(); } }

    static Font Face => Ui.Semibold(9f);

    public override Size GetPreferredSize(Size proposed) => new(Ui.Measure(Text, Face).Width + S(34), S(28));

    protected override void PaintContent(Graphics g)
    {
        var box = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        using (var path = Ui.Round(box, box.Height / 2))
        using (var b = new SolidBrush(Ui.Alpha(_color, P.IsDark ? 0.2 : 0.12)))
            g.FillPath(b, path);
        using (var dot = new SolidBrush(_color))
            g.FillEllipse(dot, S(12), (Height - S(8)) / 2f, S(8), S(8));
        Ui.Text(g, Text, Face, new Rectangle(S(24), 0, Width - S(24), Height), _color, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>The large shield of the first-run page; DrawOn lets it write itself in, then its check.</summary>
internal sealed class ShieldView : Painted
{
    readonly int _size;
    readonly Tween _grow;

    public ShieldView(int size)
    {
        _size = size;
        _grow = new Tween(this, 1f);
    }

    public void DrawOn()
    {
        _grow.To(0, 0, false);
        _grow.To(1, 900);
    }

    public override Size GetPreferredSize(Size proposed) => new(proposed.Width > 0 ? proposed.Width : _size, _size);

    protected override void PaintContent(Graphics g)
    {
        var box = new RectangleF((Width - _size) / 2f, 0, _size, _size);
        float k = _grow.Value;
        using (var path = Theme.ShieldPath(box))
        using (var b = new SolidBrush(Ui.Alpha(P.Accent, (P.IsDark ? 0.16 : 0.1) * k)))
            g.FillPath(b, path);
        // The outline takes the first 70% of the way, the check the rest.
        Theme.DrawShield(g, RectangleF.Inflate(box, -S(4), -S(4)), P.Accent, Math.Min(1, k / .7f));
        float mark = Math.Max(0, (k - .7f) / .3f);
        if (mark > 0)
            Icons.Draw(g, Glyph.Check, new RectangleF(box.X + box.Width * .3f, box.Y + box.Height * .26f, box.Width * .4f, box.Height * .4f),
                Ui.Alpha(P.Accent, mark));
    }
}

/// <summary>A row of mutually exclusive segments. Changed reports the index the user picked (by mouse or
/// arrow keys); setting Selected from code reports nothing.</summary>
internal sealed class Segmented : Pressable
{
    readonly (string Text, Glyph Glyph)[] _segments;
    int _selected;
    readonly Tween _slide;

    public event Action<int>? Changed;

    public Segmented(params (string, Glyph)[] segments)
    {
        _segments = segments;
        _slide = new Tween(this, 0);
        AccessibleRole = AccessibleRole.PageTabList;
    }

    public int Selected
    {
        get => _selected;
        set
        {
            if (value == _selected) return;
            _selected = value;
            _slide.To(value, Motion.Normal);
            AccessibleName = _segments[value].Text;
        }
    }

    void Pick(int i)
    {
        if (i < 0 || i >= _segments.Length || i == _selected) return;
        Selected = i;
        Changed?.Invoke(i);
    }

    static Font Face => Ui.Semibold(9.5f);

    float Cell => (Width - S(8)) / (float)_segments.Length;

    public override Size GetPreferredSize(Size proposed)
    {
        int natural = S(8);
        foreach (var (text, glyph) in _segments)
            natural += Ui.Measure(text, Face, 10000, false).Width + (glyph == Glyph.None ? 0 : S(22)) + S(24);
        return new Size(proposed.Width > 0 ? proposed.Width : natural, S(38));
    }

    protected override void OnPress(MouseEventArgs e) => Pick((int)((e.X - S(4)) / Math.Max(1, Cell)));

    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Left) Pick(_selected - 1);
        else if (e.KeyCode == Keys.Right) Pick(_selected + 1);
    }

    protected override void PaintContent(Graphics g)
    {
        var track = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        using (var path = Ui.Round(track, S(10)))
        {
            using (var b = new SolidBrush(P.SegmentBg)) g.FillPath(b, path);
            using (var pen = new Pen(P.Border)) g.DrawPath(pen, path);
        }
        var knob = new RectangleF(S(4) + Cell * _slide.Value, S(4), Cell, Height - S(8));
        using (var path = Ui.Round(knob, S(7)))
        using (var b = new SolidBrush(P.AccentFill))
            g.FillPath(b, path);
        for (int i = 0; i < _segments.Length; i++)
        {
            var (text, glyph) = _segments[i];
            // The ink follows the sliding knob: the more of it under a segment, the more it reads "on accent".
            float on = Math.Max(0, 1 - Math.Abs(_slide.Value - i));
            var ink = Theme.Mix(P.Text, P.OnAccent, on);
            int textW = Ui.Measure(g, text, Face).Width, icon = glyph == Glyph.None ? 0 : S(22);
            float x = S(4) + Cell * i + (Cell - textW - icon) / 2;
            if (icon > 0) Icons.Draw(g, glyph, new RectangleF(x, (Height - S(16)) / 2f, S(16), S(16)), ink);
            Ui.Text(g, text, Face, new Rectangle((int)(x + icon), 0, (int)Cell, Height), ink, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
        FocusRing(g, track, S(10));
    }
}
