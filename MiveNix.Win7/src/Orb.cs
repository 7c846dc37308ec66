using System;

namespace MiveNix.Ui;

/// <summary>A colour as three 0..1 channels, for blending without rounding on every step.</summary>
internal struct Rgb
{
    public float R, G, B;

    public static Rgb FromBytes(byte r, byte g, byte b) => new() { R = r / 255f, G = g / 255f, B = b / 255f };

    public static Rgb Lerp(Rgb a, Rgb b, float t)
        => new() { R = a.R + (b.R - a.R) * t, G = a.G + (b.G - a.G) * t, B = a.B + (b.B - a.B) * t };
}

/// <summary>One frame of the glow around the power button's ball, in its 240-unit design space (the ball's
/// radius is 75).</summary>
internal sealed class OrbFrame
{
    /// <summary>The glow's colour far from the ball, and the ball's own colour the glow starts from.</summary>
    public Rgb Aura, Fill;
    /// <summary>The glow's strongest opacity, at the ball's edge.</summary>
    public float Peak;
    /// <summary>The ball's radius factor (about 1).</summary>
    public float Breath;
    /// <summary>Brightness factor of the whole glow.</summary>
    public float Bright;
    /// <summary>Phases of the two slow ripples that run round the glow.</summary>
    public float PhaseA, PhaseB;
    /// <summary>Strength (0..1) and head angle (radians) of the light that circles the ball while working.</summary>
    public float Comet, CometAngle;
    /// <summary>Progress (0..1) of the two rings spreading out on connect; negative when not playing.</summary>
    public float Wave1, Wave2;
}

/// <summary>Renders an OrbFrame into premultiplied ARGB pixels, one int per pixel, row by row.</summary>
internal sealed class OrbRaster
{
    const float Ball = 75, Edge = 119;
    readonly float _scale;

    public OrbRaster(float scale)
    {
        _scale = scale;
        Size = Math.Max(1, (int)Math.Round(240 * scale));
        Pixels = new int[Size * Size];
    }

    public int Size { get; }
    public int[] Pixels { get; }

    public void Render(OrbFrame f)
    {
        float centre = Size / 2f, ball = Ball * f.Breath, reach = Edge - ball;
        for (int y = 0; y < Size; y++)
        {
            float dy = (y + .5f - centre) / _scale;
            for (int x = 0; x < Size; x++)
            {
                float dx = (x + .5f - centre) / _scale;
                float d = (float)Math.Sqrt(dx * dx + dy * dy);
                if (d >= Edge) { Pixels[y * Size + x] = 0; continue; }
                float t = Math.Max(0, (d - ball) / reach);
                double angle = Math.Atan2(dy, dx);
                double shimmer = 1 + .18 * Math.Sin(2 * angle + f.PhaseA) + .12 * Math.Sin(3 * angle + f.PhaseB);
                double a = f.Peak * f.Bright * (1 - t) * (1 - t) * shimmer;
                if (f.Comet > 0)
                {
                    // The head leads, the tail fades behind it round the ball's edge.
                    double behind = (f.CometAngle - angle) % (2 * Math.PI);
                    if (behind < 0) behind += 2 * Math.PI;
                    double ring = (d - ball - 6) / 7;
                    a += f.Comet * .55 * Math.Exp(-behind * 1.6) * Math.Exp(-ring * ring);
                }
                a += Wave(f.Wave1, d - ball, reach) + Wave(f.Wave2, d - ball, reach);
                a = Math.Max(0, Math.Min(1, a));
                var c = Rgb.Lerp(f.Fill, f.Aura, Math.Min(1, t * 2));
                int alpha = (int)(a * 255);
                Pixels[y * Size + x] = alpha << 24 | (int)(c.R * alpha) << 16 | (int)(c.G * alpha) << 8 | (int)(c.B * alpha);
            }
        }
    }

    /// <summary>A ring spreading from the ball's edge out to the glow's end, fading as it goes.</summary>
    static double Wave(float w, float fromBall, float reach)
    {
        if (w < 0 || w > 1) return 0;
        double ring = (fromBall - w * reach) / 5;
        return (1 - w) * .45 * Math.Exp(-ring * ring);
    }
}
