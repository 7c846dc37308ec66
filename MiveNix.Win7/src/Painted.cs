using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MiveNix.Win7;

/// <summary>A control that draws itself with GDI+ on its parent's background, in the current scheme.</summary>
internal abstract class Painted : Control
{
    protected Painted()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
    }

    public static int S(float value) => Ui.S(value);

    public static Palette P => Theme.Current;

    /// <summary>Layout boxes honour margins; ours start at none rather than WinForms' 3 px.</summary>
    protected override Padding DefaultMargin => Padding.Empty;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Ui.BackOf(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        PaintContent(g);
    }

    protected virtual void PaintContent(Graphics g) { }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }
}

/// <summary>A Painted control that can be pressed: by the mouse (OnPress, with where it was pressed) or by
/// Enter and Space when focused (OnClick). It tracks hover and press for the drawing and rings itself
/// when focused from the keyboard.</summary>
internal abstract class Pressable : Painted
{
    protected Pressable()
    {
        SetStyle(ControlStyles.Selectable, true);
        // Mouse clicks come through OnPress; WinForms' own click would report them a second time.
        SetStyle(ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, false);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    public bool Hover { get; private set; }
    public bool Pressed { get; private set; }

    /// <summary>A mouse press released over the control. Pressing the whole control is a click.</summary>
    protected virtual void OnPress(MouseEventArgs e) => OnClick(e);

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        Hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        Hover = Pressed = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        Pressed = true;
        if (TabStop) Focus();
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || !Pressed) return;
        Pressed = false;
        Invalidate();
        if (Enabled && ClientRectangle.Contains(e.Location)) OnPress(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    /// <summary>The dotted accent ring of keyboard focus around the given shape.</summary>
    protected void FocusRing(Graphics g, RectangleF bounds, float radius)
    {
        if (!Focused || !ShowFocusCues) return;
        using var ring = Ui.Round(bounds, radius);
        using var pen = new Pen(P.Accent, 1.5f) { DashStyle = DashStyle.Dot };
        g.DrawPath(pen, ring);
    }
}
