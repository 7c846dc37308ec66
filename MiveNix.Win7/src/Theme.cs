using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;
using MiveNix.Core.Storage;

namespace MiveNix.Win7;

/// <summary>The colour scheme in force. "Как в системе" follows Windows' app mode (AppsUseLightTheme)
/// where the system reports one and is light where it does not (Windows 7).</summary>
internal static class Theme
{
    const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    static ThemeMode _mode = ThemeMode.Light;
    static bool _following, _started;
    static Timer? _blend;
    static readonly ConditionalWeakTable<Control, object> Roles = new();

    /// <summary>The scheme to paint with right now; mid-blend it is a mix of the old and the new one.</summary>
    public static Palette Current { get; private set; } = Palette.Light;

    /// <summary>Fired once the new scheme is in place.</summary>
    public static event Action? Changed;

    /// <summary>Fired on every step of the blend between two schemes.</summary>
    public static event Action? Blending;

    /// <summary>The shield of the window icon and of the tray while the VPN is off, and the tray colours
    /// of the other states. Icons do not follow the window's scheme.</summary>
    public static readonly Color Shield = Palette.Light.Accent;
    public static readonly Color TrayGood = Palette.Light.GoodFill;
    public static readonly Color TrayWarn = Palette.Light.WarnFill;
    public static readonly Color TrayBad = Palette.Light.BadFill;

    /// <summary>Whether Windows has an app mode to follow (Windows 10 and later).</summary>
    public static bool SystemReportsTheme => SystemLight() != null;

    static bool? SystemLight()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("AppsUseLightTheme") is int v ? v != 0 : null;
        }
        catch { return null; }
    }

    public static void Set(ThemeMode mode)
    {
        _mode = mode;
        // "Как в системе" switches along with Windows while it is chosen.
        if (mode == ThemeMode.System && !_following)
        {
            _following = true;
            try { SystemEvents.UserPreferenceChanged += (_, _) => { if (_mode == ThemeMode.System) Go(Target()); }; }
            catch { }
        }
        Go(Target());
    }

    static Palette Target() => _mode switch
    {
        ThemeMode.Dark => Palette.Dark,
        ThemeMode.Light => Palette.Light,
        _ => SystemLight() == false ? Palette.Dark : Palette.Light,
    };

    static void Go(Palette target)
    {
        _blend?.Dispose();
        _blend = null;
        // The first choice (at start, before the window shows) is taken at once, with nothing to blend from.
        bool blend = _started;
        _started = true;
        if (ReferenceEquals(Current, target)) return;
        var from = Current;
        _blend = Motion.Run(blend ? Motion.Slow : 0, t =>
        {
            Current = t >= 1 ? target : Palette.Mix(from, target, t);
            Blending?.Invoke();
        }, () =>
        {
            _blend = null;
            Current = target;
            Changed?.Invoke();
        });
    }

    public static Color Mix(Color a, Color b, float t)
    {
        t = Math.Max(0, Math.Min(1, t));
        return Color.FromArgb(
            (int)Math.Round(a.A + (b.A - a.A) * t), (int)Math.Round(a.R + (b.R - a.R) * t),
            (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
    }

    /// <summary>Marks a stock control with what it stands for, so Paint gives it the right colours.</summary>
    public static T Mark<T>(T control, Role role) where T : Control
    {
        Roles.Remove(control);
        Roles.Add(control, role);
        PaintOne(control, Current);
        return control;
    }

    /// <summary>Gives the stock controls of a tree (form, labels, buttons, text boxes) the scheme's colours
    /// and repaints the rest, which read Theme.Current themselves.</summary>
    public static void Paint(Control root)
    {
        var p = Current;
        var stack = new Stack<Control>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var c = stack.Pop();
            PaintOne(c, p);
            c.Invalidate();
            foreach (Control child in c.Controls) stack.Push(child);
        }
    }

    static void PaintOne(Control c, Palette p)
    {
        var role = Roles.TryGetValue(c, out var r) ? (Role?)r : null;
        switch (c)
        {
            case Form f:
                f.BackColor = p.Bg;
                f.ForeColor = p.Text;
                break;
            case Button b:
                var primary = role == Role.Primary;
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = primary ? p.AccentFill : p.Surface2;
                b.ForeColor = primary ? p.OnAccent : p.Text;
                b.FlatAppearance.BorderColor = primary ? p.AccentFill : p.Border;
                break;
            case TextBox t when t.Parent is not IThemed:
                t.BackColor = p.Surface2;
                t.ForeColor = p.Text;
                break;
            case Label or CheckBox when role == Role.Muted:
                c.ForeColor = p.Muted;
                break;
        }
    }

    /// <summary>The shield outline, drawn along its path up to <paramref name="grow"/> (0..1) of its length,
    /// so it can write itself in.</summary>
    public static void DrawShield(Graphics g, RectangleF box, Color color, float grow)
    {
        if (grow <= 0) return;
        using var path = ShieldPath(box);
        path.Flatten();
        var points = path.PathPoints;
        var lengths = new float[points.Length];
        float total = 0;
        for (int i = 1; i < points.Length; i++)
            lengths[i] = total += Distance(points[i - 1], points[i]);
        total += Distance(points[points.Length - 1], points[0]);
        float want = total * Math.Min(1, grow);
        var drawn = new List<PointF> { points[0] };
        for (int i = 1; i <= points.Length && want > 0; i++)
        {
            var a = points[i - 1];
            var b = points[i % points.Length];
            float step = Distance(a, b);
            if (step >= want)
            {
                drawn.Add(new PointF(a.X + (b.X - a.X) * want / step, a.Y + (b.Y - a.Y) * want / step));
                break;
            }
            drawn.Add(b);
            want -= step;
        }
        using var pen = new Pen(color, Math.Max(1.5f, box.Width * 0.08f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        if (drawn.Count > 1) g.DrawLines(pen, drawn.ToArray());
    }

    static float Distance(PointF a, PointF b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>A shield in a box: flat top with rounded shoulders, sides curving to a point.</summary>
    internal static GraphicsPath ShieldPath(RectangleF box)
    {
        float w = box.Width, h = box.Height, x = box.X, y = box.Y;
        var path = new GraphicsPath();
        path.AddLine(x + w * 0.5f, y + h * 0.04f, x + w * 0.86f, y + h * 0.17f);
        path.AddBezier(x + w * 0.86f, y + h * 0.17f, x + w * 0.9f, y + h * 0.6f, x + w * 0.72f, y + h * 0.82f, x + w * 0.5f, y + h * 0.96f);
        path.AddBezier(x + w * 0.5f, y + h * 0.96f, x + w * 0.28f, y + h * 0.82f, x + w * 0.1f, y + h * 0.6f, x + w * 0.14f, y + h * 0.17f);
        path.CloseFigure();
        return path;
    }

    /// <summary>A filled shield with a white check, as the window and tray icon.</summary>
    public static Icon ShieldIcon(int size, Color color)
    {
        using var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            var box = new RectangleF(0, 0, size, size);
            using (var path = ShieldPath(box))
            using (var fill = new SolidBrush(color))
                g.FillPath(fill, path);
            Icons.Draw(g, Glyph.Check, new RectangleF(size * 0.25f, size * 0.2f, size * 0.5f, size * 0.5f), Color.White);
        }
        // An .ico of one 32-bit entry, built by hand so it loads the same everywhere.
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        int mask = (size + 31) / 32 * 4 * size;
        int bytes = 40 + size * size * 4 + mask;
        w.Write((short)0); w.Write((short)1); w.Write((short)1);
        w.Write((byte)(size >= 256 ? 0 : size)); w.Write((byte)(size >= 256 ? 0 : size)); w.Write((byte)0); w.Write((byte)0);
        w.Write((short)1); w.Write((short)32); w.Write(bytes); w.Write(22);
        w.Write(40); w.Write(size); w.Write(size * 2); w.Write((short)1); w.Write((short)32);
        w.Write(0); w.Write(size * size * 4 + mask); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        for (int y = size - 1; y >= 0; y--)
            for (int x = 0; x < size; x++)
                w.Write(bitmap.GetPixel(x, y).ToArgb());
        w.Write(new byte[mask]);
        w.Flush();
        ms.Position = 0;
        return new Icon(ms);
    }
}
