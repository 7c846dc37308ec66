using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MiveNix.Win7;

/// <summary>The line icons, drawn on a 24-unit grid scaled into the given box with a 2-unit round pen.</summary>
internal static class Icons
{
    public static void Draw(Graphics g, Glyph glyph, RectangleF box, Color color)
    {
        if (glyph == Glyph.None || box.Width <= 0) return;
        float u = Math.Min(box.Width, box.Height) / 24f;
        float ox = box.X + (box.Width - 24 * u) / 2, oy = box.Y + (box.Height - 24 * u) / 2;
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, Math.Max(1f, 2 * u)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(color);

        PointF P(float x, float y) => new(ox + x * u, oy + y * u);
        RectangleF R(float x, float y, float w, float h) => new(ox + x * u, oy + y * u, w * u, h * u);
        void Line(params float[] xy)
        {
            var points = new PointF[xy.Length / 2];
            for (int i = 0; i < points.Length; i++) points[i] = P(xy[i * 2], xy[i * 2 + 1]);
            g.DrawLines(pen, points);
        }
        void Shape(params float[] xy)
        {
            var points = new PointF[xy.Length / 2];
            for (int i = 0; i < points.Length; i++) points[i] = P(xy[i * 2], xy[i * 2 + 1]);
            g.DrawPolygon(pen, points);
        }
        void Rect(float x, float y, float w, float h, float r)
        {
            using var path = Ui.Round(R(x, y, w, h), r * u);
            g.DrawPath(pen, path);
        }
        void Circle(float cx, float cy, float r) => g.DrawEllipse(pen, R(cx - r, cy - r, r * 2, r * 2));
        void Dot(float cx, float cy, float r) => g.FillEllipse(brush, R(cx - r, cy - r, r * 2, r * 2));
        void Arc(float cx, float cy, float r, float start, float sweep) => g.DrawArc(pen, R(cx - r, cy - r, r * 2, r * 2), start, sweep);
        void Rays(float r0, float r1, float step)
        {
            for (float a = 0; a < 360; a += step)
            {
                double rad = a * Math.PI / 180;
                Line(12 + r0 * (float)Math.Cos(rad), 12 + r0 * (float)Math.Sin(rad), 12 + r1 * (float)Math.Cos(rad), 12 + r1 * (float)Math.Sin(rad));
            }
        }

        switch (glyph)
        {
            case Glyph.Apps:
                Rect(4, 4, 7, 7, 1.5f); Rect(13, 4, 7, 7, 1.5f); Rect(4, 13, 7, 7, 1.5f); Rect(13, 13, 7, 7, 1.5f);
                break;
            case Glyph.Archive:
                Rect(3, 4, 18, 5, 1); Line(5, 9, 5, 20, 19, 20, 19, 9); Line(10, 13, 14, 13);
                break;
            case Glyph.Back:
                Line(19, 12, 5, 12); Line(11, 6, 5, 12, 11, 18);
                break;
            case Glyph.Bolt:
                Shape(13, 2, 4, 14, 12, 14, 11, 22, 20, 10, 12, 10);
                break;
            case Glyph.Book:
                Line(12, 7, 12, 20); Line(12, 7, 9, 5, 3, 5, 3, 18, 9, 18, 12, 20); Line(12, 7, 15, 5, 21, 5, 21, 18, 15, 18, 12, 20);
                break;
            case Glyph.Check:
                Line(5, 12.5f, 10, 17.5f, 19, 7);
                break;
            case Glyph.Chevron:
                Line(9, 5, 16, 12, 9, 19);
                break;
            case Glyph.Close:
                Line(6, 6, 18, 18); Line(18, 6, 6, 18);
                break;
            case Glyph.Code:
                Line(8, 7, 3, 12, 8, 17); Line(16, 7, 21, 12, 16, 17); Line(14, 5, 10, 19);
                break;
            case Glyph.Contrast:
            {
                Circle(12, 12, 8.5f);
                var half = R(3.5f, 3.5f, 17, 17);
                g.FillPie(brush, half.X, half.Y, half.Width, half.Height, -90, 180);
                break;
            }
            case Glyph.Copy:
                Rect(8, 8, 12, 12, 2); Line(16, 8, 16, 4, 4, 4, 4, 16, 8, 16);
                break;
            case Glyph.Down:
                Line(12, 4, 12, 19); Line(6, 13, 12, 19, 18, 13);
                break;
            case Glyph.Up:
                Line(12, 20, 12, 5); Line(6, 11, 12, 5, 18, 11);
                break;
            case Glyph.Download:
                Line(12, 3, 12, 15); Line(7, 10, 12, 15, 17, 10); Line(4, 16, 4, 20, 20, 20, 20, 16);
                break;
            case Glyph.Folder:
                Shape(3, 6, 9, 6, 11, 8, 21, 8, 21, 19, 3, 19);
                break;
            case Glyph.Gear:
                Circle(12, 12, 3); Circle(12, 12, 7); Rays(7, 9.5f, 45);
                break;
            case Glyph.Globe:
                Circle(12, 12, 9); g.DrawEllipse(pen, R(8, 3, 8, 18)); Line(3, 12, 21, 12);
                break;
            case Glyph.Help:
                Circle(12, 12, 9); Arc(12, 9.5f, 3, 180, 270); Line(12, 12.5f, 12, 14); Dot(12, 17, 1.2f);
                break;
            case Glyph.History:
                Arc(12, 12, 9, 200, 300); Line(12, 7, 12, 12, 15.5f, 14); Line(3, 5, 3.5f, 9, 7.5f, 8.5f);
                break;
            case Glyph.Home:
                Line(3, 11, 12, 3.5f, 21, 11); Line(5.5f, 9.5f, 5.5f, 20, 18.5f, 20, 18.5f, 9.5f); Line(10, 20, 10, 14, 14, 14, 14, 20);
                break;
            case Glyph.Info:
                Circle(12, 12, 9); Line(12, 11, 12, 17); Dot(12, 7.5f, 1.2f);
                break;
            case Glyph.Key:
                Circle(8, 15, 4.5f); Line(11.2f, 11.8f, 20, 3); Line(17, 6, 19.5f, 8.5f); Line(14.5f, 8.5f, 16.5f, 10.5f);
                break;
            case Glyph.Lock:
                Rect(5, 11, 14, 10, 2); Arc(12, 7.5f, 4, 180, 180); Line(8, 7.5f, 8, 11); Line(16, 7.5f, 16, 11);
                break;
            case Glyph.Moon:
            {
                // The part of a circle left outside a second one, both arcs meeting where the circles cross.
                using var path = new GraphicsPath();
                path.AddArc(R(4, 4, 16, 16), 7.3f, 255.4f);
                path.AddArc(R(10, 1, 13, 13), 211.9f, -153.8f);
                path.CloseFigure();
                g.DrawPath(pen, path);
                break;
            }
            case Glyph.Paste:
                Rect(5, 5, 14, 16, 2); Rect(9, 3, 6, 4, 1);
                break;
            case Glyph.Plus:
                Line(12, 5, 12, 19); Line(5, 12, 19, 12);
                break;
            case Glyph.Power:
                Arc(12, 13, 8, 300, 300); Line(12, 3, 12, 12);
                break;
            case Glyph.Qr:
                Rect(3, 3, 7, 7, 1); Rect(14, 3, 7, 7, 1); Rect(3, 14, 7, 7, 1);
                Dot(6.5f, 6.5f, 1.2f); Dot(17.5f, 6.5f, 1.2f); Dot(6.5f, 17.5f, 1.2f);
                Dot(15, 15, 1.2f); Dot(19.5f, 15, 1.2f); Dot(15, 19.5f, 1.2f); Dot(19.5f, 19.5f, 1.2f);
                break;
            case Glyph.Refresh:
                Arc(12, 12, 7.5f, 40, 290); Line(19.5f, 3.5f, 19, 8.5f, 14, 8);
                break;
            case Glyph.Send:
                Shape(3, 11, 21, 3, 14, 21, 11, 13); Line(11, 13, 21, 3);
                break;
            case Glyph.Server:
                Rect(3, 4, 18, 7, 2); Rect(3, 13, 18, 7, 2); Dot(7, 7.5f, 1.2f); Dot(7, 16.5f, 1.2f);
                break;
            case Glyph.Speed:
                Arc(12, 14, 9, 150, 240); Line(12, 14, 16.5f, 9); Dot(12, 14, 1.5f);
                break;
            case Glyph.Sun:
                Circle(12, 12, 4); Rays(7, 9.5f, 45);
                break;
            case Glyph.Trash:
                Line(4, 6, 20, 6); Line(9, 6, 9, 3.5f, 15, 3.5f, 15, 6); Line(6, 6, 7, 21, 17, 21, 18, 6); Line(10, 10, 10, 17); Line(14, 10, 14, 17);
                break;
            case Glyph.Undo:
                Line(8, 4, 4, 8, 8, 12); Line(4, 8, 15, 8); Arc(15, 14, 6, 270, 180); Line(15, 20, 8, 20);
                break;
            case Glyph.Warning:
                Shape(12, 3, 22, 20, 2, 20); Line(12, 9.5f, 12, 14); Dot(12, 17, 1.2f);
                break;
        }
        g.SmoothingMode = smoothing;
    }
}
