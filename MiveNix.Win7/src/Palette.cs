using System.Drawing;
using System.Windows.Forms;

namespace MiveNix.Win7;

/// A colour scheme. GitHub Primer — no colour on this screen is
/// brand; every one of them means something.
internal sealed class Palette
{
    public bool IsDark;

    public Color Bg, Surface, Surface2, Surface3, Hover, Border, BorderSoft;
    public Color Text, Muted;
    public Color Accent, AccentFill, AccentSoft, OnAccent;
    public Color Good, GoodFill, GoodSoft;
    public Color Warn, WarnFill, WarnSoft;
    public Color Bad, BadFill, BadSoft;
    public Color Scroll;           // the track and thumb read differently on the two schemes
    public Color SegmentBg;        // the segmented control's track is not `Bg`

    /// <summary>
    /// Parses "#RRGGBB" strings into opaque colours.
    /// </summary>
    static Color H(string hex) => ColorTranslator.FromHtml(hex);

    /// <summary>
    /// An unset Palette has Bg equal to Color.Empty, so this tells a filled scheme from a freshly
    /// constructed one.
    /// </summary>
    public bool IsFilled => !Bg.IsEmpty;

    /// Blends every colour field of two schemes; the dark flag is taken from the target.
    public static Palette Mix(Palette a, Palette b, float t)
    {
        // IsDark is not a Color, so it is never interpolated. It switches to the target scheme as
        // soon as a mix starts, whatever t is.
        var mixed = new Palette { IsDark = b.IsDark };
        // Reflection covers every public instance Color field. A new colour added to the class is
        // blended automatically, but only if it is declared as a public field, not as a property.
        foreach (var field in typeof(Palette).GetFields())
        {
            if (field.FieldType == typeof(Color) && !field.IsStatic)
                field.SetValue(mixed, Theme.Mix((Color)field.GetValue(a), (Color)field.GetValue(b), t));
        }
        return mixed;
    }

    public static readonly Palette Light = new Palette
    {
        Bg = H("#F6F8FA"), Surface = H("#FFFFFF"), Surface2 = H("#F6F8FA"), Surface3 = H("#EEF1F4"),
        Hover = H("#F3F4F6"), Border = H("#D0D7DE"), BorderSoft = H("#D8DEE4"),
        Text = H("#1F2328"), Muted = H("#57606A"),
        Accent = H("#0969DA"), AccentFill = H("#0969DA"), AccentSoft = H("#DDF4FF"), OnAccent = Color.White,
        Good = H("#1A7F37"), GoodFill = H("#1F883D"), GoodSoft = H("#DAFBE1"),
        Warn = H("#9A6700"), WarnFill = H("#BF8700"), WarnSoft = H("#FFF8C5"),
        Bad = H("#CF222E"), BadFill = H("#CF222E"), BadSoft = H("#FFEBE9"),
        Scroll = H("#C3CAD2"),
        SegmentBg = H("#FFFFFF"),
    };

    /// <summary>
    /// Field for field the same names as Light, so Mix always has a pair to blend.
    /// </summary>
    public static readonly Palette Dark = new Palette
    {
        IsDark = true,
        Bg = H("#0D1117"), Surface = H("#161B22"), Surface2 = H("#1C2128"), Surface3 = H("#21262D"),
        Hover = H("#1F242C"), Border = H("#30363D"), BorderSoft = H("#262C34"),
        Text = H("#E6EDF3"), Muted = H("#8B949E"),
        Accent = H("#58A6FF"), AccentFill = H("#1F6FEB"), AccentSoft = H("#132A4A"), OnAccent = Color.White,
        Good = H("#3FB950"), GoodFill = H("#238636"), GoodSoft = H("#12261E"),
        Warn = H("#D29922"), WarnFill = H("#9E6A03"), WarnSoft = H("#2B2111"),
        Bad = H("#F85149"), BadFill = H("#DA3633"), BadSoft = H("#3A1417"),
        Scroll = H("#3D444D"),
        SegmentBg = H("#30363D"),
    };
}
