using System.Globalization;
using System.Text.RegularExpressions;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Приводит строки журнала ядер к единому виду: дата, время, миллисекунды и смещение часового пояса.
/// </summary>
public static class LogFormat
{
    /// <summary>
    /// Matches a core's own prefix: an optional "+hhmm " offset, a date with "/" or "-" separators,
    /// the time with optional fractional seconds, and the whitespace after it.
    /// </summary>
    private static readonly Regex Raw = new(@"^(?:[+-]\d{4} )?\d{4}[/-]\d{2}[/-]\d{2} \d{2}:\d{2}:\d{2}(?:\.\d+)?\s+");

    /// <summary>Отметка времени момента записи в строке.</summary>
    public static string Stamp(DateTimeOffset? time = null) =>
        (time ?? DateTimeOffset.Now).ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);

    /// <summary>Срезает с разобранной строки родную отметку времени ядра, чтобы записать обобщённую.</summary>
    public static string CoreLine(string raw) => Raw.Replace(raw.TrimEnd(), "");
}
