using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace MiveNix.Win7;

internal enum Glyph
{
    None, Apps, Archive, Back, Bolt, Book, Check, Chevron, Close, Code, Contrast, Copy, Down, Download, Folder, Gear,
    Globe, Help, History, Home, Info, Key, Lock, Moon, Paste, Plus, Power, Qr, Refresh, Send, Server, Speed, Sun,
    Trash, Undo, Up, Warning,
}

/// <summary>What a line of text or a mark says by its colour; see Ui.ColorOf.</summary>
internal enum Tone { Text, Muted, Accent, Good, Warn, Bad }

/// <summary>A box's own surface; None leaves the parent's showing through.</summary>
internal enum Fill { None, Surface, AccentSoft, BadSoft }

internal enum Edge { None, Border, Accent, Bad }

/// <summary>How a Box places its children: one under another, side by side, side by side wrapping onto new
/// lines, or in a grid of equal columns.</summary>
internal enum Flow { Stack, Row, Wrap, Columns }

internal enum ButtonKind { Default, Primary, Ghost, Accent, Danger }

/// <summary>What a stock control (Label, Button) stands for when Theme paints it.</summary>
internal enum Role { Muted, Primary }

internal enum OrbState { Off, Connecting, Reconnecting, Waiting, Connected, Failed, Exiting }

/// <summary>A control that paints its own surface; children take this colour as their background.
/// Color.Empty means "see through to the parent".</summary>
internal interface IBackground
{
    Color Background { get; }
}

/// <summary>A control that restyles itself when the theme changes (Ui.ApplyTheme).</summary>
internal interface IThemed
{
    void ApplyTheme();
}

internal static class NativeMethods
{
    public const int WS_EX_COMPOSITED = 0x02000000;
}

/// <summary>Scaling, fonts, text and small drawing helpers shared by every control.</summary>
internal static class Ui
{
    static readonly float Scale = ReadScale();
    static readonly Dictionary<(float, FontStyle, string), Font> Fonts = new();
    static readonly ConditionalWeakTable<Control, object> Hidden = new();

    static float ReadScale()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX / 96f;
        }
        catch { return 1f; }
    }

    /// <summary>Design pixels (96 dpi) to screen pixels.</summary>
    public static int S(float value) => (int)Math.Round(value * Scale);

    public static Font Font(float size) => Font(size, FontStyle.Regular);

    public static Font Font(float size, FontStyle style, string family = "Segoe UI")
    {
        // Fonts are shared and never disposed: the controls ask for them on every paint.
        var key = (size, style, family);
        if (!Fonts.TryGetValue(key, out var font)) Fonts[key] = font = new Font(family, size, style);
        return font;
    }

    public static Font Semibold(float size) => Font(size, FontStyle.Regular, "Segoe UI Semibold");

    public static Size Measure(string text, Font font) => TextRenderer.MeasureText(text, font);

    /// <summary>The size of the text laid into the given width: wrapped onto lines when multiline, one line
    /// otherwise.</summary>
    public static Size Measure(string text, Font font, int width, bool multiline = true)
        => TextRenderer.MeasureText(text, font, new Size(Math.Max(1, width), int.MaxValue),
            multiline ? TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl : TextFormatFlags.SingleLine);

    public static Size Measure(Graphics g, string text, Font font) => TextRenderer.MeasureText(g, text, font);

    public static void Text(Graphics g, string text, Font font, Rectangle bounds, Color color, TextFormatFlags flags)
        => TextRenderer.DrawText(g, text, font, bounds, color, flags);

    /// <summary>A rectangle with rounded corners; the radius is held to half the shorter side.</summary>
    public static GraphicsPath Round(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (d < 1)
        {
            path.AddRectangle(r);
            return path;
        }
        path.AddArc(r.X, r.Y, d, d, 180, 90);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    public static Color Alpha(Color color, double alpha)
        => Color.FromArgb((int)Math.Round(255 * Math.Max(0, Math.Min(1, alpha))), color);

    public static void OpenUrl(string url)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>The colour behind a control: the nearest parent that paints a surface, the form, or the
    /// theme's page colour.</summary>
    public static Color BackOf(Control control)
    {
        for (var p = control.Parent; p != null; p = p.Parent)
        {
            if (p is IBackground b && !b.Background.IsEmpty) return b.Background;
            if (p is Form f) return f.BackColor;
        }
        return Theme.Current.Bg;
    }

    public static Color ColorOf(Tone tone)
    {
        var p = Theme.Current;
        return tone switch
        {
            Tone.Muted => p.Muted,
            Tone.Accent => p.Accent,
            Tone.Good => p.Good,
            Tone.Warn => p.Warn,
            Tone.Bad => p.Bad,
            _ => p.Text,
        };
    }

    /// <summary>Whether the control is meant to be shown, whatever its parents: Visible reads false for
    /// every child of a hidden page, this does not. Box layouts skip controls hidden here.</summary>
    public static bool IsShown(Control control) => !Hidden.TryGetValue(control, out _);

    public static void SetShown(Control control, bool shown)
    {
        Hidden.Remove(control);
        if (!shown) Hidden.Add(control, control);
        control.Visible = shown;
    }

    /// <summary>Lets every IThemed control in the tree restyle itself.</summary>
    public static void ApplyTheme(Control root)
    {
        if (root is IThemed themed) themed.ApplyTheme();
        foreach (Control c in root.Controls) ApplyTheme(c);
        root.Invalidate();
    }

    /// <summary>Context menus are windows of their own: they take the theme's colours here.</summary>
    public static void StyleMenu(ContextMenuStrip menu)
    {
        var p = Theme.Current;
        menu.Renderer = new ToolStripProfessionalRenderer(new MenuColors(p)) { RoundedEdges = false };
        menu.BackColor = p.Surface;
        menu.ForeColor = p.Text;
        menu.Font = Font(9.5f);
        foreach (ToolStripItem item in menu.Items) item.ForeColor = p.Text;
    }

    sealed class MenuColors : ProfessionalColorTable
    {
        readonly Palette _p;
        public MenuColors(Palette p) { _p = p; UseSystemColors = false; }
        public override Color ToolStripDropDownBackground => _p.Surface;
        public override Color ImageMarginGradientBegin => _p.Surface;
        public override Color ImageMarginGradientMiddle => _p.Surface;
        public override Color ImageMarginGradientEnd => _p.Surface;
        public override Color MenuBorder => _p.Border;
        public override Color MenuItemBorder => _p.Hover;
        public override Color MenuItemSelected => _p.Hover;
        public override Color MenuItemSelectedGradientBegin => _p.Hover;
        public override Color MenuItemSelectedGradientEnd => _p.Hover;
        public override Color SeparatorDark => _p.BorderSoft;
        public override Color SeparatorLight => _p.Surface;
        public override Color CheckBackground => _p.AccentSoft;
        public override Color CheckSelectedBackground => _p.AccentSoft;
        public override Color CheckPressedBackground => _p.AccentSoft;
    }
}

/// <summary>A small rounded tag: the text in its colour on a faint wash of the same colour.</summary>
internal static class Chip
{
    static Font Font => Ui.Semibold(8f);

    public static Size Measure(string text) => new(Ui.Measure(text, Font, 1000, false).Width + Ui.S(12), Ui.S(20));

    public static void Draw(Graphics g, string text, Color color, float x, float y)
    {
        var size = Measure(text);
        var box = new RectangleF(x, y, size.Width, size.Height);
        using (var path = Ui.Round(box, size.Height / 2f))
        using (var wash = new SolidBrush(Ui.Alpha(color, Theme.Current.IsDark ? 0.2 : 0.12)))
            g.FillPath(wash, path);
        Ui.Text(g, text, Font, Rectangle.Round(box), color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// <summary>The busy spinner: one shared timer repaints every control that has asked for it, the arc's
/// angle comes from the clock.</summary>
internal static class Spin
{
    static readonly HashSet<Control> Spinning = new();
    static Timer? _timer;

    public static void Use(Control control, bool on)
    {
        if (on) Spinning.Add(control); else Spinning.Remove(control);
        if (Spinning.Count > 0 && _timer == null)
        {
            _timer = new Timer { Interval = 33 };
            _timer.Tick += delegate
            {
                Spinning.RemoveWhere(c => c.IsDisposed);
                foreach (var c in Spinning) c.Invalidate();
            };
            _timer.Start();
        }
        else if (Spinning.Count == 0 && _timer != null)
        {
            _timer.Dispose();
            _timer = null;
        }
    }

    public static void Draw(Graphics g, RectangleF box, Color color, float width)
    {
        // One turn a second.
        float angle = Environment.TickCount % 1000 * 0.36f;
        var ring = RectangleF.Inflate(box, -width / 2, -width / 2);
        using (var track = new Pen(Ui.Alpha(color, 0.2), width)) g.DrawEllipse(track, ring);
        using var arc = new Pen(color, width) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawArc(arc, ring, angle, 100);
    }
}
