using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiveNix.Core.Update;

/// <summary>Одна версия из подписанного списка: для какой платформы, что нового и где лежит пакет.</summary>
public sealed class Release
{
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    /// <summary>Адрес пакета (установщика); относительный считается от адреса списка.</summary>
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    /// <summary>SHA-256 пакета, hex: скачанный пакет обязан совпасть с ним.</summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

/// <summary>Полезная нагрузка подписанного списка версий.</summary>
public sealed class ReleaseIndex
{
    [JsonPropertyName("schema")] public int Schema { get; set; }
    [JsonPropertyName("releases")] public List<Release>? Releases { get; set; }
}

public static partial class Releases
{
    /// <summary>
    /// Проверяет подпись списка версий и читает его; адреса пакетов становятся полными.
    /// Ничего внутри не читается, пока подпись не сошлась.
    /// </summary>
    public static List<Release> Parse(string text, Uri from, string publicKey)
    {
        var index = JsonSerializer.Deserialize<SignedIndex>(text) ?? throw new InvalidDataException("пустой список версий");
        var payload = Convert.FromBase64String((index.Payload ?? "").Trim());
        var signature = Convert.FromBase64String((index.Signature ?? "").Trim());
        if (!Verify(payload, signature, publicKey))
            throw new CryptographicException("подпись списка версий не сходится");
        var file = JsonSerializer.Deserialize<ReleaseIndex>(Encoding.UTF8.GetString(payload))
                   ?? throw new InvalidDataException("пустой список версий");
        if (file.Schema != 1) throw new InvalidDataException($"список версий схемы {file.Schema}, клиент понимает только 1");
        var releases = (file.Releases ?? new List<Release>()).Where(r => r is not null).ToList();
        foreach (var r in releases) r.Url = new Uri(from, r.Url).AbsoluteUri;
        return releases;
    }

    /// <summary>Версия как число для сравнения; «v1.2.3+abc» читается как 1.2.3, непонятная — null.</summary>
    public static System.Version? Number(string version) =>
        System.Version.TryParse(VersionHistory.BareVersion(version ?? ""), out var v) ? v : null;
}
