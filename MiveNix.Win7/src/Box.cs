using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MiveNix.Win7;

/// <summary>
/// The layout container every page is made of. Stack puts its shown children one under another; Row puts
/// them side by side, children anchored left and right sharing what the others leave; Wrap puts them side
/// by side at their own width and starts a new line when one does not fit; Columns makes a grid of equal
/// columns. Gap separates children, Padding and each child's Margin are honoured. In a Stack a child
/// anchored left and right (or asking for the full width) takes the whole width, one anchored to neither
/// side is centred. The box is as tall as its content, and tells its parent when that changes.
/// With a Fill it draws itself as a rounded card.
/// </summary>
internal class Box : Panel, IBackground
{
    Flow _flow;
    Fill _fill;
    Edge _edge;
    int _gap, _columns = 2;

    public Box()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        Margin = Padding.Empty;
        Radius = Ui.S(12);
    }

    /// <summary>How far a child is held off its place while it slides in; see ScrollHost.Cascade.</summary>
    static readonly Dictionary<Control, int> Lifts = new();

    internal static int LiftOf(Control c) => Lifts.TryGetValue(c, out var dy) ? dy : 0;

    /// <summary>Holds the control <paramref name="dy"/> pixels below its place (0 puts it back) and lets
    /// its parent place it again. Moving it directly would be undone by the parent's next layout.</summary>
    internal static void Lift(Control c, int dy)
    {
        if (dy == 0) Lifts.Remove(c); else Lifts[c] = dy;
        c.Parent?.PerformLayout();
    }

    /// <summary>A surface card: filled, edged, rounded, with room inside.</summary>
    public static Box Card(Fill fill, Edge edge) => new()
    {
        Fill = fill, Edge = edge, Padding = new Padding(Ui.S(16)), Gap = Ui.S(10),
        Anchor = AnchorStyles.Left | AnchorStyles.Right,
    };

    public Flow Flow { get => _flow; set { _flow = value; PerformLayout(); } }
    public int Gap { get => _gap; set { _gap = value; PerformLayout(); } }
    public int Columns { get => _columns; set { _columns = Math.Max(1, value); PerformLayout(); } }
    public Fill Fill { get => _fill; set { _fill = value; Invalidate(); } }
    public Edge Edge { get => _edge; set { _edge = value; Invalidate(); } }
    public int Radius { get; set; }

    public Color Background => _fill switch
    {
        Fill.Surface => Theme.Current.Surface,
        Fill.AccentSoft => Theme.Current.AccentSoft,
        Fill.BadSoft => Theme.Current.BadSoft,
        _ => Color.Empty,
    };

    Color EdgeColor => _edge switch
    {
        Edge.Border => Theme.Current.Border,
        Edge.Accent => Theme.Current.Accent,
        Edge.Bad => Theme.Current.Bad,
        _ => Color.Empty,
    };

    public override Size GetPreferredSize(Size proposed)
    {
        int width = proposed.Width > 0 ? proposed.Width : NaturalWidth();
        return new Size(width, Place(width, false));
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        int need = Place(Width, true);
        if (need == Height) return;
        // A docked box sizes itself; any other tells its parent, which gives it the new height.
        if (Dock is DockStyle.Top or DockStyle.Bottom) Height = need;
        else
        {
            // The parent may give a new width too; this box's layout is still running then, so a resize
            // would not lay it out again (Mono lays a box shown after being hidden out before its parent).
            int width = Width;
            Parent?.PerformLayout();
            if (Width != width) Place(Width, true);
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Ui.BackOf(this));
        if (_fill == Fill.None && _edge == Edge.None) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Ui.Round(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Radius);
        if (_fill != Fill.None)
            using (var brush = new SolidBrush(Background)) g.FillPath(brush, path);
        if (_edge != Edge.None)
            using (var pen = new Pen(EdgeColor)) g.DrawPath(pen, path);
    }

    List<Control> Shown()
    {
        var list = new List<Control>();
        foreach (Control c in Controls)
            if (Ui.IsShown(c)) list.Add(c);
        return list;
    }

    static bool Stretches(Control c) => (c.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == (AnchorStyles.Left | AnchorStyles.Right);

    int NaturalWidth()
    {
        var items = Shown();
        int sum = 0, max = 0;
        foreach (var c in items)
        {
            int w = c.GetPreferredSize(Size.Empty).Width + c.Margin.Horizontal;
            sum += w;
            max = Math.Max(max, w);
        }
        int gaps = Math.Max(0, items.Count - 1) * _gap;
        int inner = _flow switch
        {
            Flow.Row or Flow.Wrap => sum + gaps,
            Flow.Columns => max * _columns + (_columns - 1) * _gap,
            _ => max,
        };
        return inner + Padding.Horizontal;
    }

    /// <summary>Places the shown children into the given width (or only measures, when apply is false) and
    /// returns the height the box needs.</summary>
    int Place(int width, bool apply)
    {
        var items = Shown();
        var pad = Padding;
        int inner = Math.Max(0, width - pad.Horizontal);
        int left = pad.Left, y = pad.Top;
        if (items.Count == 0) return pad.Vertical;

        void Put(Control c, int x, int top, int w, int h)
        {
            if (apply) c.SetBounds(x + c.Margin.Left, top + c.Margin.Top + LiftOf(c), Math.Max(0, w), Math.Max(0, h));
        }

        switch (_flow)
        {
            case Flow.Row:
            {
                var widths = new int[items.Count];
                int used = 0, stretch = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    var c = items[i];
                    if (Stretches(c)) { stretch++; continue; }
                    widths[i] = Math.Min(inner, c.GetPreferredSize(Size.Empty).Width);
                    used += widths[i] + c.Margin.Horizontal;
                }
                int spare = Math.Max(0, inner - used - (items.Count - 1) * _gap);
                for (int i = 0; i < items.Count; i++)
                    if (Stretches(items[i])) widths[i] = Math.Max(0, spare / stretch - items[i].Margin.Horizontal);
                var heights = new int[items.Count];
                int line = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    heights[i] = items[i].GetPreferredSize(new Size(Math.Max(1, widths[i]), 0)).Height;
                    line = Math.Max(line, heights[i] + items[i].Margin.Vertical);
                }
                int x = left;
                for (int i = 0; i < items.Count; i++)
                {
                    // Children of a row are centred on its height.
                    Put(items[i], x, y + (line - heights[i] - items[i].Margin.Vertical) / 2, widths[i], heights[i]);
                    x += widths[i] + items[i].Margin.Horizontal + _gap;
                }
                y += line;
                break;
            }
            case Flow.Wrap:
            {
                int x = left, line = 0;
                foreach (var c in items)
                {
                    var size = c.GetPreferredSize(Size.Empty);
                    int w = Math.Min(size.Width, inner - c.Margin.Horizontal);
                    if (w != size.Width) size = c.GetPreferredSize(new Size(w, 0));
                    if (x > left && x + w + c.Margin.Horizontal > left + inner)
                    {
                        x = left;
                        y += line + _gap;
                        line = 0;
                    }
                    Put(c, x, y, w, size.Height);
                    x += w + c.Margin.Horizontal + _gap;
                    line = Math.Max(line, size.Height + c.Margin.Vertical);
                }
                y += line;
                break;
            }
            case Flow.Columns:
            {
                int cell = Math.Max(0, (inner - (_columns - 1) * _gap) / _columns);
                for (int i = 0; i < items.Count; i += _columns)
                {
                    int line = 0;
                    for (int k = 0; k < _columns && i + k < items.Count; k++)
                    {
                        var c = items[i + k];
                        int w = cell - c.Margin.Horizontal;
                        int h = c.GetPreferredSize(new Size(Math.Max(1, w), 0)).Height;
                        Put(c, left + k * (cell + _gap), y, w, h);
                        line = Math.Max(line, h + c.Margin.Vertical);
                    }
                    y += line + _gap;
                }
                y -= _gap;
                break;
            }
            default:
            {
                for (int i = 0; i < items.Count; i++)
                {
                    var c = items[i];
                    int room = inner - c.Margin.Horizontal;
                    int w = Stretches(c) ? room : Math.Min(room, c.GetPreferredSize(new Size(Math.Max(1, room), 0)).Width);
                    int h = c.GetPreferredSize(new Size(Math.Max(1, w), 0)).Height;
                    int x = (c.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) switch
                    {
                        AnchorStyles.Right => left + room - w,
                        0 => left + (room - w) / 2,
                        _ => left,
                    };
                    Put(c, x, y, w, h);
                    y += h + c.Margin.Vertical + (i < items.Count - 1 ? _gap : 0);
                }
                break;
            }
        }
        return y + pad.Bottom;
    }
}
