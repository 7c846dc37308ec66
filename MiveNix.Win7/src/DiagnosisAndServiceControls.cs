/*
 * Painted WinForms controls for a diagnostics wizard and a per-service VPN list: step rows, a
 * verdict card, note lines, service switches and section headers. Each control's GetPreferredSize
 * and PaintContent use the same widths, gaps and fonts, and share TextWidth helpers, so a change
 * to one must be mirrored in the other. Setters that can change text height call
 * Parent?.PerformLayout so the container asks for the size again, then Invalidate to repaint.
 * Controls that draw a spinner call Spin.Use with whether one is showing whenever state or
 * visibility changes, and with false on dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MiveNix.Core.Diagnostics;
using CheckState = MiveNix.Core.Diagnostics.CheckState;

namespace MiveNix.Win7;

/// <summary>A diagnostics step: a quiet dot while it waits, a spinner while it runs and a glyph once
/// it is done, with the title and an optional detail line under it.</summary>
internal sealed class CheckRow : Painted
{
    /// <summary>
    /// Starts as Waiting, so a first Set(Waiting, …) does not count as a change of state.
    /// </summary>
    private CheckState _state = CheckState.Waiting;
    private Tween _pop;
    private string _detail = "";

    public CheckRow(string title) : base() { Text = title; }

    public void Set(CheckState state, string detail)
    {
        // Computed before the fields are overwritten, so the pop plays only when the state changes
        // into a finished one; repeating the same finished state just updates the detail.
        var arrived = state != _state;
        _detail = detail; _state = state;
        // Re-evaluated on every Set so that leaving Running (or being hidden) stops the spinner.
        Spin.Use(this, state == CheckState.Running && Visible);
        if (arrived && state is not (CheckState.Waiting or CheckState.Running) && Motion.Enabled)
            Pop();
        // A new detail line can change the row's height, so the parent is asked to lay out again.
        Parent?.PerformLayout();
        Invalidate();
    }

    /// <summary>
    /// Hidden rows drop the spinner and shown Running rows take it back, independent of Set calls.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    { base.OnVisibleChanged(e); Spin.Use(this, _state == CheckState.Running && Visible); }

    /// <summary>The arriving glyph grows from a smaller size to its own — one short ease-out.</summary>
    private void Pop()
    {
        (_pop ??= new Tween(this, 1)).To(0.4f, 0, false, Motion.Frame);
        _pop.To(1f, 240, true, Motion.Frame);
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the spinner on dispose as well, in case the row was still Running.
        if (disposing) Spin.Use(this, false);
        base.Dispose(disposing);
    }

    /// <summary>
    /// Leaves 34 for the 22 icon area plus the 12 gap used as `left` in PaintContent, with a floor
    /// of 60; at width 360 the text gets 326.
    /// </summary>
    private int TextWidth(int width) => Math.Max(S(60), width - S(34));

    public override Size GetPreferredSize(Size proposed)
    {
        // A proposed width of zero or less means no constraint, so 360 is used.
        var width = proposed.Width > 0 ? proposed.Width : S(360);
        var textW = TextWidth(width);
        // Title plus, when present, a 2 gap and the wrapped detail, both wrapped to the same width
        // PaintContent draws with.
        var height = Ui.Measure(Text, Ui.Font(9.75f), textW, true).Height
            + (_detail.Length > 0 ? S(2) + Ui.Measure(_detail, Ui.Font(8.75f), textW, true).Height : 0);
        // At least 24 so the 22 icon area fits, plus 9 above and 9 below; a 17-high title with no
        // detail gives max(24, 17) + 18 = 42.
        return new Size(width, Math.Max(S(24), height) + S(18));
    }

    protected override void PaintContent(Graphics g)
    {
        var size = S(22);
        // The 22 square icon area sits 9 below the top, matching the top padding in
        // GetPreferredSize.
        var box = new RectangleF(0, S(9), size, size);
        switch (_state)
        {
            case CheckState.Waiting:
                // a quiet 8px dot inside the 22px area
                using (var dot = new SolidBrush(Painted.P.Border))
                    g.FillEllipse(dot, box.X + size / 2f - S(4), box.Y + size / 2f - S(4), S(8), S(8));
                break;
            case CheckState.Running:
                // Inset by 2 on each side, so the spinner fills an 18 square.
                Spin.Draw(g, RectangleF.Inflate(box, -S(2), -S(2)), Painted.P.Accent, S(2.2f));
                break;
            default:
            {
                // Any state outside Ok, Warning and Failed draws a muted disc with a horizontal
                // dash instead of a glyph.
                var (color, glyph) = _state switch {
                    CheckState.Ok => (Painted.P.Good, Glyph.Check),
                    CheckState.Warning => (Painted.P.Warn, Glyph.Warning),
                    CheckState.Failed => (Painted.P.Bad, Glyph.Close),
                    _ => (Painted.P.Muted, Glyph.None),
                };
                // Without a pop yet the disc is drawn at full size.
                var k = _pop?.Value ?? 1f;
                // Capped at 1.12 so a value above 1 cannot grow the disc further; k = 0.5 turns
                // the 22 area into an 11 disc centred 5.5 in.
                var disc = Scale(box, Math.Min(1.12f, k));
                using (var fill = new SolidBrush(Ui.Alpha(color, Painted.P.IsDark ? 0.22 : 0.14))) g.FillEllipse(fill, disc);
                // The dash covers the middle 36% of the disc, 32% in from each side.
                if (glyph == Glyph.None)
                    using (var pen = new Pen(color, S(1.6f)))
                        g.DrawLine(pen, disc.X + disc.Width * 0.32f, disc.Y + disc.Height / 2f, disc.Right - disc.Width * 0.32f, disc.Y + disc.Height / 2f);
                else Icons.Draw(g, glyph, Scale(disc, 0.62f), color);
                break;
            }
        }

        var left = size + S(12);
        var textWidth = TextWidth(Width);
        var titleH = Ui.Measure(Text, Ui.Font(9.75f), textWidth, true).Height;
        var flags = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
        // With no detail the title is centred against the 22 icon area: a 16-high title starts at
        // 9 + 3 = 12; a title taller than 22 starts at 9.
        var top = S(9) + Math.Max(0, (size - titleH) / 2);
        // With a detail line the title aligns with the top of the icon area so the two lines read
        // as one block.
        if (_detail.Length > 0) top = S(9);
        Ui.Text(g, Text, Ui.Font(9.75f), new Rectangle(left, top, textWidth, titleH), Painted.P.Text, flags);
        if (_detail.Length > 0)
            Ui.Text(g, _detail, Ui.Font(8.75f), new Rectangle(left, top + titleH + S(2), textWidth, Height - top - titleH), Painted.P.Muted, flags);
    }

    /// <summary>Scales a rectangle about its centre, so it grows in place rather than sliding.</summary>
    private static RectangleF Scale(RectangleF r, float k)
    {
        // Width and height are scaled and the leftover split on both sides, so the centre stays
        // fixed.
        var width = r.Width * k;
        var height = r.Height * k;
        return new RectangleF(r.X + (r.Width - width) / 2, r.Y + (r.Height - height) / 2, width, height);
    }
}

/// <summary>The wizard's outcome: a soft round mark and two lines of prose, on the surface card.</summary>
internal sealed class VerdictCard : Painted
{
    /// <summary>
    /// Null selects the running look: accent colour and a spinner in the badge.
    /// </summary>
    private DiagnosisSeverity? _severity;   // null while it runs
    private string _headline = "Проверяю";
    private string _text = "";
    /// <summary>
    /// Negative hides the bar and removes its 14 from the height; Result always sets -1.
    /// </summary>
    private double _progress = -1;           // 0…1, below zero hides the bar

    /// <summary>
    /// Resets severity and headline so a card that showed a result goes back to the running look.
    /// </summary>
    public void Running(string step, double progress)
    { _severity = null; _headline = "Проверяю"; _text = step; _progress = progress; Spin.Use(this, Visible); Parent?.PerformLayout(); Invalidate(); }

    /// <summary>
    /// Result clears the bar and releases the spinner in one step.
    /// </summary>
    public void Result(DiagnosisSeverity severity, string headline, string text)
    { _severity = severity; _headline = headline; _text = text; _progress = -1; Spin.Use(this, false); Parent?.PerformLayout(); Invalidate(); }

    protected override void OnVisibleChanged(EventArgs e)
    { base.OnVisibleChanged(e); Spin.Use(this, _severity is null && Visible); }

    protected override void Dispose(bool disposing)
    { if (disposing) Spin.Use(this, false); base.Dispose(disposing); }

    private Color Color => _severity switch {
        DiagnosisSeverity.Ok => Painted.P.Good,
        DiagnosisSeverity.Warning => Painted.P.Warn,
        DiagnosisSeverity.Fail => Painted.P.Bad,
        _ => Painted.P.Accent,
    };

    /// <summary>
    /// Subtracts 18 padding on each side, the 44 badge and the 14 gap after it; at 480 the text
    /// gets 480 − 36 − 44 − 14 = 386, with a floor of 80.
    /// </summary>
    private int TextWidth(int width) => Math.Max(S(80), width - S(18) * 2 - S(44) - S(14));

    public override Size GetPreferredSize(Size proposed)
    {
        var width = proposed.Width > 0 ? proposed.Width : S(480);
        var textW = TextWidth(width);
        var height = Ui.Measure(_headline, Ui.Semibold(12.5f), textW, true).Height
            + (_text.Length > 0 ? S(4) + Ui.Measure(_text, Ui.Font(9.5f), textW, true).Height : 0)
            + (_progress >= 0 ? S(14) : 0);
        // At least the 44 badge height, plus 16 above and below.
        return new Size(width, Math.Max(S(44), height) + S(16) * 2);
    }

    protected override void PaintContent(Graphics g)
    {
        var accent = Color;
        // Offsetting by half a pixel and shrinking by 1.5 keeps the 1-wide border on whole pixels
        // and inside the control.
        using (var path = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), S(12)))
        {
            using (var card = new SolidBrush(Theme.Mix(Painted.P.Surface, accent, Painted.P.IsDark ? 0.12f : 0.08f))) g.FillPath(card, path);
            using (var edge = new Pen(Ui.Alpha(accent, 0.45))) g.DrawPath(edge, path);
        }

        var badge = new RectangleF(S(18), S(16), S(44), S(44));
        using (var soft = new SolidBrush(Ui.Alpha(accent, Painted.P.IsDark ? 0.24 : 0.16))) g.FillEllipse(soft, badge);
        // Shrinks the 44 badge by 10 on each side to a 24 square for the spinner or glyph.
        var inner = RectangleF.Inflate(badge, -S(10), -S(10));
        // Fail and any unlisted severity draw the Close glyph.
        if (_severity is null) Spin.Draw(g, inner, accent, S(2.4f));
        else Icons.Draw(g, _severity switch { DiagnosisSeverity.Ok => Glyph.Check, DiagnosisSeverity.Warning => Glyph.Warning, _ => Glyph.Close }, inner, accent);

        var left = (int)badge.Right + S(14);
        var width = TextWidth(Width);
        var flags = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
        var headlineH = Ui.Measure(_headline, Ui.Semibold(12.5f), width, true).Height;
        var textH = _text.Length > 0 ? Ui.Measure(_text, Ui.Font(9.5f), width, true).Height : 0;
        var block = headlineH + (_text.Length > 0 ? S(4) + textH : 0) + (_progress >= 0 ? S(14) : 0);
        // A text block shorter than the badge is centred against its 44 height: a 30-high block
        // starts at 16 + 7 = 23.
        var top = S(16) + (Math.Max(S(44), block) - block) / 2;
        Ui.Text(g, _headline, Ui.Semibold(12.5f), new Rectangle(left, top, width, headlineH), Painted.P.Text, flags);
        top += headlineH;
        if (_text.Length > 0)
        {
            // Detail text is muted while running and in full text colour once a result is shown.
            Ui.Text(g, _text, Ui.Font(9.5f), new Rectangle(left, top + S(4), width, textH), _severity is null ? Painted.P.Muted : Painted.P.Text, flags);
            top += S(4) + textH;
        }
        if (_progress >= 0)
        {
            // The 4-high track sits 9 below the text; with 1 to spare this fills the 14 reserved
            // in the size.
            var track = new RectangleF(left, top + S(9), width, S(4));
            using (var path = Ui.Round(track, track.Height / 2)) using (var bg = new SolidBrush(Painted.P.Surface3)) g.FillPath(bg, path);
            // Progress above 1 is clamped, and the fill is never narrower than the track height,
            // so 0 still shows a round dot; 0.5 of a 386 track fills 193.
            var w = Math.Max(track.Height, (float)(track.Width * Math.Min(1, _progress)));
            using (var path = Ui.Round(new RectangleF(track.X, track.Y, w, track.Height), track.Height / 2)) using (var fg = new SolidBrush(accent)) g.FillPath(fg, path);
        }
    }
}

/// <summary>A plain explanatory line in a wizard: an inline icon and the text to the right.</summary>
internal sealed class NoteLine : Painted
{
    private readonly Glyph _glyph;
    private readonly Tone _tone;

    public NoteLine(Glyph glyph, Tone tone, string text) : base()
    { _glyph = glyph; _tone = tone; Text = text; Anchor = AnchorStyles.Left | AnchorStyles.Right; }

    public override Size GetPreferredSize(Size proposed)
    {
        var width = proposed.Width > 0 ? proposed.Width : S(360);
        // 24 covers the 14 icon and a 10 gap; the text keeps at least 40.
        var textW = Math.Max(S(40), width - S(24));
        var height = Ui.Measure(Text, Ui.Font(9.5f), textW, true).Height;
        // Never shorter than 20, plus 4 for the 2 offsets above and below.
        return new Size(width, Math.Max(S(20), height) + S(4));
    }

    protected override void PaintContent(Graphics g)
    {
        var cap = S(14);
        Icons.Draw(g, _glyph, new RectangleF(0, S(3), cap, cap), Ui.ColorOf(_tone));
        Ui.Text(g, Text, Ui.Font(9.5f), new Rectangle(S(24), S(2), Width - S(24), Height), Painted.P.Text, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
    }
}

/// <summary>A per-service toggle face: a quiet colored avatar carrying the first letter of the brand,
/// the name plus a state line, and a switch at the far right.</summary>
internal sealed class ServiceToggle : Pressable
{
    private readonly Color _brand;
    private bool _checked;

    /// <summary>
    /// Not read or written by this class; only the owner uses it.
    /// </summary>
    public bool Changed { get; set; }
    /// <summary>
    /// Muted text drawn on the state line, directly after the state word.
    /// </summary>
    public string Sub { get; set; } = "";
    /// <summary>
    /// Wrapped text under the state line; a non-empty value adds to the height and pins the avatar
    /// and text to the top.
    /// </summary>
    public string Extra { get; set; } = "";

    public ServiceToggle(string title, Color brand) : base()
    {
        Text = title;
        _brand = brand;
        AccessibleRole = AccessibleRole.CheckButton;
        AccessibleName = title + ": через VPN";
        Anchor = AnchorStyles.Left | AnchorStyles.Right;
    }

    public bool Checked
    {
        get => _checked;
        // Setting Checked in code repaints but does not raise CheckedChanged; only OnClick does.
        set { _checked = value; Invalidate(); }
    }

    /// <summary>
    /// 36 avatar plus 14 gap.
    /// </summary>
    private static int TextLeft => S(36) + S(14);
    /// <summary>
    /// Also reserves the 42 switch and a 16 gap before it.
    /// </summary>
    private static int TextWidth(int width) => Math.Max(S(40), width - TextLeft - S(42) - S(16));

    /// <summary>
    /// Zero when Extra is empty; otherwise a 2 gap plus Extra wrapped to the text width.
    /// </summary>
    private int ExtraHeight(int width)
        => Extra.Length <= 0 ? 0 : S(2) + Ui.Measure(Extra, Ui.Font(8.5f), TextWidth(width), true).Height;

    public override Size GetPreferredSize(Size proposed)
    {
        var width = proposed.Width > 0 ? proposed.Width : S(360);
        // Single-line "Ag" heights are used because the title and state line are ellipsized, never
        // wrapped, so their text does not affect the height.
        var titleH = Ui.Measure("Ag", Ui.Semibold(10), 1000, false).Height;
        var subH = Ui.Measure("Ag", Ui.Font(8.75f), 1000, false).Height;
        var natural = titleH + S(2) + subH + ExtraHeight(width);
        // Never shorter than 58; otherwise the text stack plus 10 above and below.
        return new Size(width, Math.Max(S(58), natural + S(20)));
    }

    protected override void OnClick(EventArgs e)
    {
        // Disabled rows ignore clicks. The value flips before CheckedChanged so handlers see the
        // new state, and base.OnClick runs after them.
        if (!Enabled) return;
        _checked = !_checked;
        Invalidate();
        CheckedChanged?.Invoke(_checked);
        base.OnClick(e);
    }

    public event Action<bool> CheckedChanged;

    protected override void PaintContent(Graphics g)
    {
        var dim = !Enabled;
        var extra = ExtraHeight(Width);

        // avatar
        var avatar = new RectangleF(0, extra > 0 ? S(11) : (Height - S(36)) / 2f, S(36), S(36));
        // Without Extra the avatar is centred vertically; with it, it is pinned 11 from the top
        // beside the first lines.
        using (var soft = new SolidBrush(Ui.Alpha(_brand, Painted.P.IsDark ? 0.26 : 0.16))) g.FillEllipse(soft, avatar);
        // Needs a non-empty title, since Substring(0, 1) throws on an empty string.
        var letter = Text.Substring(0, 1).ToUpperInvariant();
        Ui.Text(g, letter, Ui.Font(11, FontStyle.Bold), Rectangle.Round(avatar),
            Painted.P.IsDark ? Theme.Mix(_brand, Color.White, 0.25f) : Theme.Mix(_brand, Color.Black, 0.10f),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

        // texts
        var tx = TextLeft;
        var widthSwitch = S(42);
        var textW = TextWidth(Width);
        var titleF = Ui.Semibold(10f);
        var subF = Ui.Font(8.75f);
        var titleH = Ui.Measure("Ag", titleF, 1000, false).Height;
        var subH = Ui.Measure("Ag", subF, 1000, false).Height;
        // Without Extra, title, 2 gap and state line are centred as one block; with it they start
        // 10 from the top.
        var ty = extra > 0 ? S(10) : (Height - titleH - subH - S(2)) / 2;
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        Ui.Text(g, Text, titleF, new Rectangle(tx, ty, textW, titleH), dim ? Painted.P.Muted : Painted.P.Text, flags);
        var state = _checked ? "Через VPN" : "Напрямую";
        // The state word is measured so Sub can start right after it; its rectangle gets 2 extra
        // so it is not ellipsized.
        var stateW = Ui.Measure(g, state, subF).Width;
        Ui.Text(g, state, subF, new Rectangle(tx, ty + titleH + S(2), Math.Min(textW, stateW + 2), subH), dim ? Painted.P.Muted : _checked ? Painted.P.Accent : Painted.P.Text, flags);
        if (Sub.Length > 0)
            Ui.Text(g, Sub, subF, new Rectangle(tx + stateW, ty + titleH + S(2), Math.Max(0, textW - stateW), subH), Painted.P.Muted, flags);
        if (extra > 0)
            Ui.Text(g, Extra, Ui.Font(8.5f), new Rectangle(tx, ty + titleH + S(2) + subH + S(2), textW, extra - S(2)),
                Painted.P.Muted, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);

        // switch
        var h = S(24);
        // The switch is 1 inside the right edge and always vertically centred, even when Extra
        // makes the row taller.
        var track = new RectangleF(Width - widthSwitch - 1, (Height - h) / 2f, widthSwitch, h);
        using (var path = Ui.Round(track, h / 2f)) using (var brush = new SolidBrush(_checked ? (dim ? Ui.Alpha(Painted.P.AccentFill, 0.45) : Painted.P.AccentFill) : Painted.P.IsDark ? Painted.P.Surface3 : Painted.P.Border))
            g.FillPath(brush, path);
        // The knob is 18 across (24 − 6), 3 in from the track's top and its left or right end
        // depending on Checked.
        var knobD = h - S(6);
        var x = _checked ? track.Right - knobD - S(3) : track.X + S(3);
        using (var knob = new SolidBrush(_checked ? Color.White : Painted.P.IsDark ? Painted.P.Muted : Color.White))
            g.FillEllipse(knob, x, track.Y + S(3), knobD, knobD);

        FocusRing(g, track, h / 2f);
    }
}

/// <summary>A section divider: optional chevron + small uppercase caption + count, with an optional
/// ``changed: N`` mark.</summary>
internal sealed class GroupHeader : Pressable
{
    private readonly string _title;
    private bool _toggleable = true;
    /// <summary>
    /// Open state; _turn carries the chevron rotation between 0 (shut) and 1 (open).
    /// </summary>
    private bool _open;
    private Tween _turn;

    public int Count { get; set; }
    public int Changed { get; set; }

    public GroupHeader(string title) : base()
    {
        _title = title;
        // The uppercase form is painted; the original title is kept for the accessible name.
        Text = title.ToUpperInvariant();
        Margin = new Padding(0, Ui.S(6), 0, 0);
        Anchor = AnchorStyles.Left | AnchorStyles.Right;
    }

    public bool Open
    {
        get => _open;
        // On first assignment the Tween is created already at the target, so it does not animate;
        // later changes turn the chevron over Motion.Normal.
        set { _open = value; (_turn ??= new Tween(this, value ? 1 : 0)).To(value ? 1 : 0, Motion.Normal, true, Motion.Frame); Sync(); }
    }

    public bool Toggleable
    {
        get => _toggleable;
        // A header that cannot toggle leaves the tab order and drops the hand cursor.
        set { _toggleable = value; TabStop = value; Cursor = value ? Cursors.Hand : Cursors.Default; Sync(); }
    }

    private void Sync()
    {
        // The expanded or collapsed suffix is added only when the header can toggle.
        AccessibleName = _title + (_toggleable ? _open ? ", развёрнуто" : ", свёрнуто" : "");
        Invalidate();
    }

    public override Size GetPreferredSize(Size proposed)
        => new(proposed.Width > 0 ? proposed.Width : S(300), S(34));

    protected override void OnClick(EventArgs e)
    {
        // Skipping base.OnClick means Click subscribers never hear about clicks on a
        // non-toggleable header.
        if (!_toggleable) return;
        base.OnClick(e);
    }

    protected override void PaintContent(Graphics g)
    {
        var f = Ui.Semibold(8.25f);
        var h = Ui.Measure("Ag", f, 1000, false).Height;
        var y = (Height - h) / 2;
        var x = S(4);
        // Caption, count and change mark run left to right: x moves by each measured width plus a
        // gap of 8, then 10, and each rectangle gets 2 extra against clipping.
        var cw = Ui.Measure(g, Text, f).Width; Ui.Text(g, Text, f, new Rectangle(x, y, cw + 2, h), Painted.P.Muted, TextFormatFlags.SingleLine); x += cw + S(8);
        var countW = Ui.Measure(g, Count.ToString(), f).Width; Ui.Text(g, Count.ToString(), f, new Rectangle(x, y, countW + 2, h), Painted.P.Muted, TextFormatFlags.SingleLine); x += countW + S(10);
        // The change mark is ellipsized in the remaining width, leaving 30 at the right for the
        // chevron area.
        if (Changed > 0)
        { Ui.Text(g, "изменено: " + Changed, f, new Rectangle(x, y, Math.Max(0, Width - x - S(30)), h), Painted.P.Accent, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine); }

        if (_toggleable)
        {
            // the chevron turns rather than snapping
            var box = S(16);
            var rect = new RectangleF(Width - box - S(6), (Height - box) / 2f, box, box);
            // Without a Tween, Open has never been set, and the chevron reflects _open directly.
            Chevron(g, rect, _turn?.Value ?? (_open ? 1f : 0f), Painted.P.Muted);
        }
        FocusRing(g, new RectangleF(0, 0, Width - 1, Height - 1), S(8));
    }

    /// <summary>The standard expand marker, turned down when open.</summary>
    public static void Chevron(Graphics g, RectangleF box, bool down, Color color) => Chevron(g, box, down ? 1 : 0, color);

    /// <summary>The chevron at any turn between shut (0) and open (1), rotated about the centre of its
    /// box.</summary>
    public static void Chevron(Graphics g, RectangleF box, float turn, Color color)
    {
        // Save and Restore keep the rotation from leaking into later drawing on the same Graphics.
        var state = g.Save();
        // Near-zero turns skip the transform and draw the chevron unrotated.
        if (turn > 0.001f)
        {
            g.TranslateTransform(box.X + box.Width / 2, box.Y + box.Height / 2);
            // Translating to the centre, rotating and translating back turns it about its own
            // centre, by up to 90 degrees when fully open.
            g.RotateTransform(90 * turn);
            g.TranslateTransform(-(box.X + box.Width / 2), -(box.Y + box.Height / 2));
        }
        Icons.Draw(g, Glyph.Chevron, box, color);
        g.Restore(state);
    }
}
