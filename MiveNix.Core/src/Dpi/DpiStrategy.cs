using System.Globalization;
using System.Text.Json.Nodes;

namespace MiveNix.Core.Dpi;

/// <summary>Чем приём дробит TLS ClientHello.</summary>
public enum DpiTechnique
{
    /// <summary>Это ядро приём применить не может.</summary>
    None,
    /// <summary>ClientHello режется на несколько TLS-записей.</summary>
    Record,
    /// <summary>ClientHello режется на несколько TCP-сегментов, запись остаётся одна.</summary>
    Segment,
}

/// <summary>Приём обхода из модуля: параметры дробления для Xray и для sing-box.</summary>
public sealed class DpiStrategy
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>Поля fragment для freedom-выхода Xray (packets, length, interval, maxSplit).</summary>
    public JsonObject? Xray { get; set; }
    /// <summary>Поля выхода sing-box (tls_fragment, tls_record_fragment, tls_fragment_fallback_delay).</summary>
    public JsonObject? SingBox { get; set; }

    /// <summary>
    /// Xray с packets «tlshello» режет ClientHello на TLS-записи, с пустым или числовым packets —
    /// на TCP-сегменты; без length Xray фрагмент не принимает. sing-box: tls_record_fragment —
    /// записи, tls_fragment — сегменты.
    /// </summary>
    public DpiTechnique Technique(CoreKind kind)
    {
        if (kind == CoreKind.Xray)
        {
            if (Xray is null || string.IsNullOrWhiteSpace(Text(Xray["length"]))) return DpiTechnique.None;
            return string.Equals(Text(Xray["packets"]), "tlshello", StringComparison.OrdinalIgnoreCase)
                ? DpiTechnique.Record : DpiTechnique.Segment;
        }
        if (SingBox is null) return DpiTechnique.None;
        if (Flag(SingBox["tls_record_fragment"])) return DpiTechnique.Record;
        return Flag(SingBox["tls_fragment"]) ? DpiTechnique.Segment : DpiTechnique.None;
    }

    /// <summary>Блок параметров для ядра; null, если это ядро приём применить не может.</summary>
    public JsonObject? For(CoreKind kind) =>
        Technique(kind) == DpiTechnique.None ? null : kind == CoreKind.Xray ? Xray : SingBox;

    internal static string? Text(JsonNode? node) => node is JsonValue v
        ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString()
        : null;

    private static bool Flag(JsonNode? node) => node is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}

/// <summary>
/// Дробление, которое проверка применяет к своему ClientHello, — то же, что ядро применит по приёму.
/// </summary>
public sealed class DpiFragment
{
    /// <summary>Без дробления.</summary>
    public static readonly DpiFragment None = new(DpiTechnique.None, 0, 0, 0, 0, 0);

    internal DpiTechnique Technique { get; }
    /// <summary>Длина куска, байт (от, до). 0 — резать по меткам имени в SNI, как sing-box.</summary>
    internal int LengthMin { get; }
    internal int LengthMax { get; }
    /// <summary>Пауза между кусками, мс (от, до). 0 у записей — все записи уходят одной отправкой.</summary>
    internal int IntervalMin { get; }
    internal int IntervalMax { get; }
    /// <summary>Сколько кусков самое большее; 0 — без предела.</summary>
    internal int MaxSplit { get; }

    private DpiFragment(DpiTechnique technique, int lengthMin, int lengthMax, int intervalMin, int intervalMax, int maxSplit)
    {
        Technique = technique;
        LengthMin = lengthMin;
        LengthMax = Math.Max(lengthMin, lengthMax);
        IntervalMin = intervalMin;
        IntervalMax = Math.Max(intervalMin, intervalMax);
        MaxSplit = maxSplit;
    }

    public static DpiFragment Of(DpiStrategy strategy, CoreKind kind)
    {
        var technique = strategy.Technique(kind);
        if (technique == DpiTechnique.None) return None;
        if (kind == CoreKind.SingBox)
            return new DpiFragment(technique, 0, 0, 0, 0, 0);
        var (lengthMin, lengthMax) = Range(strategy.Xray!["length"]);
        var (intervalMin, intervalMax) = Range(strategy.Xray["interval"]);
        var (splitMin, splitMax) = Range(strategy.Xray["maxSplit"]);
        return new DpiFragment(technique, Math.Max(1, lengthMin), lengthMax, intervalMin, intervalMax,
            Random(splitMin, splitMax));
    }

    /// <summary>Случайное число от min до max включительно.</summary>
    internal static int Random(int min, int max)
    {
        lock (Rng) return max <= min ? min : Rng.Next(min, max + 1);
    }

    private static readonly Random Rng = new();

    /// <summary>«10-20», «15» или число → (от, до).</summary>
    private static (int min, int max) Range(JsonNode? node)
    {
        var text = DpiStrategy.Text(node)?.Trim() ?? "";
        var parts = text.Split('-');
        int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var min);
        var max = min;
        if (parts.Length > 1) int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out max);
        return (Math.Max(0, min), Math.Max(0, max));
    }
}
