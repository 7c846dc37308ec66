using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MiveNix.Core.Recon;

/// <summary>Подписанная часть файла целей разведки (recon.json): схема, дата выпуска и цели.</summary>
public sealed class ReconTargetsFile
{
    [JsonPropertyName("schema")] public int Schema { get; set; }
    [JsonPropertyName("issued")] public string? Issued { get; set; }
    [JsonPropertyName("targets")] public List<ReconTargetEntry>? Targets { get; set; }
}

/// <summary>
/// Цель в файле с сервера. Group и Kind — строки: неизвестное значение не ломает разбор,
/// ReconTargets.ToTargets сводит его к Candidates и Tls.
/// </summary>
public sealed class ReconTargetEntry
{
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("bytes")] public int Bytes { get; set; }
    [JsonPropertyName("group")] public string? Group { get; set; }
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("sni")] public string? Sni { get; set; }
    [JsonPropertyName("path")] public string? Path { get; set; }
}
