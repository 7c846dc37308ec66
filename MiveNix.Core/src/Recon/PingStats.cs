using System.Collections.Generic;
using System.Linq;

namespace MiveNix.Core.Recon;

/// <summary>Сводка серии пингов одной строкой: медиана, разброс и потери.</summary>
public sealed class PingStats
{
    PingStats(string text) => Text = text;

    public string Text { get; }

    /// <summary>
    /// Замеры в мс, 0 — ответа не было. null, если не ответил ни один: тогда на экране
    /// остаётся стадия проверки.
    /// </summary>
    public static PingStats? Of(IReadOnlyList<int>? samples)
    {
        if (samples is null) return null;
        var ok = samples.Where(m => m > 0).OrderBy(m => m).ToList();
        if (ok.Count == 0) return null;
        // Медиана берётся так же, как у рукопожатий: при чётном числе — верхняя из двух средних.
        var median = ok[ok.Count / 2];
        return new PingStats($"~{median} мс (от {ok[0]} до {ok[ok.Count - 1]}), потери {samples.Count - ok.Count} из {samples.Count}");
    }
}
