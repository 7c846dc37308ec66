using System.IO;
using System.Text.Json;

namespace MiveNix.Core;

/// <summary>
/// Адреса, к которым обращается программа; лежат в sources.json рядом с программой.
/// Пустой адрес — в этой сборке не настроено.
/// </summary>
public sealed class Sources
{
    /// <summary>Куда уходят отчёты диагностики (HTTP POST).</summary>
    public string ReportUrl { get; set; } = "";

    /// <summary>Где ищутся обновления.</summary>
    public string UpdateUrl { get; set; } = "";

    /// <summary>
    /// Куда на деле ведут адреса, которые программа называет сама (публичные DNS разведки):
    /// «8.8.8.8» → «127.0.0.1» направляет их на эту машину. Адреса вне списка — как есть.
    /// </summary>
    public Dictionary<string, string> AddressMap { get; set; } = new();

    /// <summary>A missing file means nothing is configured.</summary>
    public static Sources Load(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<Sources>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new Sources()
            : new Sources();
}
