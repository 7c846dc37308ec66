using System.Text.Json.Serialization;



namespace MiveNix.Core.Dpi;



/// <summary>

/// Сохранённые вердикты обхода по сервисам.

/// </summary>

public sealed class DpiVerdictFile

{

    /// <summary>
    /// Keyed by network and core, as "network|core".
    /// </summary>
    public Dictionary<string, DpiVerdict> Verdicts { get; set; } = new();

}



public sealed class DpiVerdict

{

    public string Module { get; set; } = "";

    /// <summary>Тип сети, для которой выполнена проверка.</summary>

    public string Network { get; set; } = "";

    /// <summary>Движок обхода, которым выполнена проверка.</summary>

    public string Engine { get; set; } = "";

    /// <summary>
    /// Time of the check, in Unix milliseconds (UTC).
    /// </summary>
    public long CheckedAt { get; set; }

    /// <summary>Длительность прогона, мс.</summary>

    public long Millis { get; set; }

    public List<DpiServiceVerdict> Services { get; set; } = new();

}



public sealed class DpiServiceVerdict

{

    /// <summary>Идентификатор сервиса.</summary>

    public string Id { get; set; } = "";

    /// <summary>
    /// True when the service was reachable over QUIC.
    /// </summary>
    public bool Quic { get; set; }



    /// <summary>null = обходного пути нет (прямой доступ или недоступно).</summary>

    public string? Strategy { get; set; }



    /// <summary>Подпись стратегии для показа.</summary>

    public string Label { get; set; } = "";



    /// <summary>
    /// TCP passes without fragmentation too; a strategy is recorded all the same.
    /// Direct below does not read it.
    /// </summary>
    public bool Plain { get; set; }



    /// <summary>Пояснение к результату проверки.</summary>

    public string Detail { get; set; } = "";



    /// <summary>Есть рабочий путь: QUIC или найденная стратегия.</summary>

    [JsonIgnore]

    public bool Direct => Quic || Strategy is not null;

}
