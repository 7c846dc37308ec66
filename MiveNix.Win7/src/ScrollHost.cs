using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MiveNix.Win7;

/// <summary>
/// The scrolling page area. It holds one Content control, centred and no wider than MaxContentWidth, with
/// SidePadding on each side, as tall as the content asks; the view scrolls over it (wheel through
/// ScrollBy, the thin bar at the right edge can be dragged). Other children (the toast) float above.
/// </summary>
internal sealed class ScrollHost : Panel, IBackground
{
    Control? _content;
    int _offset, _height;
    Timer? _scroll;
    int _dragFrom = -1, _dragOffset;

    public ScrollHost()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
        SidePadding = Ui.S(10);
    }

    public Color Background => Theme.Current.Bg;

    public int SidePadding { get; set; }

    /// <summary>0 means no limit.</summary>
    public int MaxContentWidth { get; set; }

    public Control? Content
    {
        get => _content;
        set
        {
            if (ReferenceEquals(value, _content)) return;
            if (_content != null) Controls.Remove(_content);
            _content = value;
            _offset = 0;
            if (value != null)
            {
                Controls.Add(value);
                value.SendToBack();
            }
            Arrange();
        }
    }

    int Inset => Ui.S(16);
    int MaxOffset => Math.Max(0, _height + Inset * 2 - ClientSize.Height);

    /// <summary>Sizes and places the content for the current width and scroll position.</summary>
    public void Arrange()
    {
        if (_content == null) return;
        int room = ClientSize.Width - SidePadding * 2;
        int width = Math.Max(0, MaxContentWidth > 0 ? Math.Min(MaxContentWidth, room) : room);
        _height = _content.GetPreferredSize(new Size(Math.Max(1, width), 0)).Height;
        _offset = Math.Max(0, Math.Min(_offset, MaxOffset));
        _content.SetBounds((ClientSize.Width - width) / 2, Inset - _offset + Box.LiftOf(_content), width, _height);
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e) => Arrange();

    public void ScrollTo(int offset)
    {
        _scroll?.Dispose();
        _scroll = null;
        _offset = offset;
        Arrange();
    }

    public void ScrollBy(int delta) => ScrollTo(_offset + delta);

    /// <summary>Scrolls, gently, just enough to bring the control into view.</summary>
    public void Reveal(Control target)
    {
        if (_content == null) return;
        int top = 0;
        for (var c = target; c != null && !ReferenceEquals(c, _content); c = c.Parent) top += c.Top;
        top += Inset;
        int view = ClientSize.Height;
        int to = _offset;
        if (top + target.Height > _offset + view) to = top + target.Height - view + Inset;
        if (top < to) to = top - Inset;
        to = Math.Max(0, Math.Min(to, MaxOffset));
        if (to == _offset) return;
        int from = _offset;
        _scroll?.Dispose();
        _scroll = Motion.Run(Motion.Normal, t => { _offset = from + (int)Math.Round((to - from) * t); Arrange(); },
            () => _scroll = null);
    }

    /// <summary>The page arrives: the content rises a little into place.</summary>
    public void SlideIn()
    {
        if (_content == null) return;
        var content = _content;
        int rise = Ui.S(12);
        Motion.Run(Motion.Normal, t => Box.Lift(content, (int)Math.Round(rise * (1 - t))));
    }

    /// <summary>The page arrives, and the given parts of it follow one after another.</summary>
    public void SlideIn(IEnumerable<Control> parts)
    {
        SlideIn();
        Cascade(parts, false);
    }

    /// <summary>The controls settle into place one after another, each a short step later than the one
    /// before: risen from below, or dropped from above when <paramref name="down"/>.</summary>
    public void Cascade(IEnumerable<Control> controls, bool down)
    {
        int step = Ui.S(10) * (down ? -1 : 1), i = 0;
        foreach (var c in controls.Where(c => Ui.IsShown(c) && !c.IsDisposed).ToList())
        {
            Motion.Run(Motion.Normal, t => Box.Lift(c, c.IsDisposed ? 0 : (int)Math.Round(step * (1 - t))),
                null, Motion.Frame, Math.Min(i++, Motion.StaggerMax) * Motion.StaggerStep);
        }
    }

    RectangleF Thumb()
    {
        int view = ClientSize.Height, total = _height + Inset * 2;
        if (total <= view || view <= 0) return RectangleF.Empty;
        float h = Math.Max(Ui.S(32), view * (float)view / total);
        float y = (view - h) * _offset / Math.Max(1, MaxOffset);
        return new RectangleF(ClientSize.Width - Ui.S(8), y + Ui.S(2), Ui.S(5), h - Ui.S(4));
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Theme.Current.Bg);
        var thumb = Thumb();
        if (thumb.IsEmpty) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Ui.Round(thumb, thumb.Width / 2);
        using var brush = new SolidBrush(Theme.Current.Scroll);
        e.Graphics.FillPath(brush, path);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var thumb = Thumb();
        if (thumb.IsEmpty || e.X < thumb.X - Ui.S(4)) return;
        if (e.Y < thumb.Y || e.Y > thumb.Bottom) ScrollBy(e.Y < thumb.Y ? -ClientSize.Height : ClientSize.Height);
        else { _dragFrom = e.Y; _dragOffset = _offset; Capture = true; }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragFrom < 0) return;
        var thumb = Thumb();
        float travel = Math.Max(1, ClientSize.Height - thumb.Height - Ui.S(4));
        ScrollTo(_dragOffset + (int)Math.Round((e.Y - _dragFrom) * MaxOffset / travel));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragFrom = -1;
        Capture = false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _scroll?.Dispose();
        base.Dispose(disposing);
    }
}
