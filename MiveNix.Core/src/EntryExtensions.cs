using MiveNix.Core.Diagnostics;
using MiveNix.Core.Model;

namespace MiveNix.Core;

public static class EntryExtensions
{
    /// <summary>Короткая подпись входа для журнала: имя и чем он идёт.</summary>
    public static string ShortDescription(this Entry e) => $"{e.DisplayName} ({EntryText.Describe(e)})";

    public static int Clamp(this int value, int min, int max) => value < min ? min : value > max ? max : value;
}
