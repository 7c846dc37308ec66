/*
 * Loads a signed set of DPI-bypass settings. Parse reads a JSON envelope holding a base64 payload
 * and signature, checks the signature against a public key, then hands the decoded UTF-8 text to
 * FromPayload. FromPayload walks the payload's strategies and services arrays, keeps only entries
 * with valid ids and hosts, skips duplicates, caps each list at the limits declared at the top,
 * and copies only whitelisted scalar fields. The Strategy and Service lookups then search these
 * filtered lists by id.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MiveNix.Core.Dpi;

/// <summary>
/// Обновляемые варианты обхода блокировок: каждый — блок параметров для Xray и
/// параметры для sing-box. Модуль подписан, поэтому его можно заменить без смены exe.
///
/// Объект стратегии — это не фрагмент, который приложение подставит в конфиг,
/// а исчерпывающий перечень полей, которые оно туда переносит само.
/// Всё остальное из файла теряется.
/// </summary>
public sealed class DpiModule
{
    /// <summary>
    /// Caps used while parsing: entries past these counts are ignored rather than rejected, so
    /// their order in the file decides which ones survive.
    /// </summary>
    public const int MaxStrategies = 8;
    public const int MaxServices = 8;
    public const int MaxDomains = 64;
    /// <summary>Контрольные проверки на сервис.</summary>
    public const int MaxChecks = 4;
    /// <summary>Сколько байт самое большее качается при проверке.</summary>
    public const int MaxCheckBytes = 4 * 1024 * 1024;

    /// <summary>Какие поля из файла переносятся. Остальное отбрасывается без ошибки.</summary>
    public static readonly string[] XrayKeys =
        ["packets", "length", "interval", "maxSplit"];
    public static readonly string[] SingBoxKeys =
        ["tls_fragment", "tls_record_fragment", "tls_fragment_fallback_delay"];

    /// <summary>Номер формата (пока 1).</summary>
    public int Schema { get; set; } = 1;
    /// <summary>Дата-версия модуля.</summary>
    public string Version { get; set; } = "";
    /// <summary>Когда выпущен, как есть.</summary>
    public string Issued { get; set; } = "";
    public List<DpiStrategy> Strategies { get; set; } = [];
    public List<DpiService> Services { get; set; } = [];

    /// <summary>Парсит и проверяет подпись.</summary>
    public static DpiModule Parse(string text, string publicKey = "BHlrx24bboeG9LmKdjhKclumknsMRQdn2TMeuVwkgJjj752UmIKjO31REMNMFER09aZp2Mdob/NQx4ckfmds/Ss=")
    {
        // Deserialization yields null only for a JSON null document; malformed text throws from
        // the serializer itself.
        var index = JsonSerializer.Deserialize<Update.SignedIndex>(text)
            ?? throw new InvalidDataException("пустой модуль DPI");
        // A missing payload or signature decodes to an empty array instead of throwing here, so it
        // still reaches Verify.
        var payload = Convert.FromBase64String((index.Payload ?? "").Trim());
        var signature = Convert.FromBase64String((index.Signature ?? "").Trim());
        if (!Update.Releases.Verify(payload, signature, publicKey))
            throw new CryptographicException("подпись модуля DPI не сходится");
        return FromPayload(Encoding.UTF8.GetString(payload));
    }

    /// <summary>
    /// Чистая часть: из json без подписи. Стратегии, у которых нет ни параметров Xray,
    /// ни sing-box, выбрасываются — они бы ничего не меняли.
    /// </summary>
    public static DpiModule FromPayload(string json)
    {
        var root = JsonNode.Parse(json) as JsonObject
            ?? throw new InvalidDataException("модуль DPI не объект");
        // A missing or non-integer schema counts as 0 and is rejected, so only a numeric 1 passes;
        // the string "1" fails.
        var schema = root["schema"] is JsonValue schemaValue && schemaValue.TryGetValue<int>(out var n) ? n : 0;
        if (schema != 1)
            throw new InvalidDataException($"модуль DPI схемы {schema}, клиент понимает только 1");

        var module = new DpiModule
        {
            Schema = schema,
            Version = (Str(root["version"]) ?? "").Trim(),
            Issued = (Str(root["issued"]) ?? "").Trim(),
        };
        // The version must be 1 to 64 characters after trimming; MaxDomains serves as the length
        // limit here.
        if (module.Version.Length == 0 || module.Version.Length > MaxDomains)
            throw new InvalidDataException("у модуля DPI нет версии");

        foreach (var s in (root["strategies"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (module.Strategies.Count >= MaxStrategies) break;
            var id = (Str(s["id"]) ?? "").Trim();
            // Ids must be lowercase, start with a letter or digit and have at most 32 characters;
            // the first entry with an id wins, and later duplicates are skipped without using up a
            // slot.
            if (!Id.IsMatch(id) || module.Strategies.Any(x => x.Id == id)) continue;
            var label = (Str(s["label"]) ?? "").Trim();
            // A blank label falls back to the id, and a 50-character label keeps only its first
            // 40.
            var strategy = new DpiStrategy
            {
                Id = id,
                Label = label.Length == 0 ? id : label.Length > 40 ? label[..40] : label,
                Xray = Pick(s["xray"] as JsonObject, XrayKeys),
                SingBox = Pick(s["singbox"] as JsonObject, SingBoxKeys),
            };
            // A strategy whose xray and singbox sections both yield nothing is dropped, so it
            // neither counts toward MaxStrategies nor blocks a later strategy with the same id.
            if (strategy.Xray is not null || strategy.SingBox is not null)
                module.Strategies.Add(strategy);
        }

        foreach (var sv in (root["services"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (module.Services.Count >= MaxServices) break;
            var id = (Str(sv["id"]) ?? "").Trim();
            if (!Id.IsMatch(id) || module.Services.Any(x => x.Id == id)) continue;
            var source = sv["domains"] as JsonArray ?? new JsonArray();
            // Domains are trimmed, lose their leading dots and are lowercased, so " .Example.COM"
            // becomes "example.com"; names without a dot, with other characters or over 253
            // characters are dropped, then duplicates are removed and at most 64 are kept.
            var doms = source.Select(v => (Str(v) ?? "").Trim().TrimStart('.').ToLowerInvariant())
                .Where(d => d.Length <= 253 && Host.IsMatch(d)).Distinct().Take(MaxDomains).ToList();
            var checks = new List<DpiCheck>();
            var cs = sv["checks"] as JsonArray ?? new JsonArray();
            foreach (var c in cs.OfType<JsonObject>())
            {
                if (checks.Count >= MaxChecks) break;
                var host = (Str(c["host"]) ?? "").Trim().ToLowerInvariant();
                if (!Host.IsMatch(host)) continue;
                // A quic check needs only a host; any path and bytes given for it are ignored.
                if ((Str(c["kind"]) ?? "").Trim().ToLowerInvariant() == "quic")
                {
                    checks.Add(new DpiCheck { Host = host, Kind = "quic" });
                    continue;
                }
                var path = (Str(c["path"]) ?? "").Trim();
                if (path.Length == 0) path = "/";
                // An empty path means "/"; a path must start with a slash, stay within 512
                // characters and contain only printable ASCII with no spaces.
                if (!path.StartsWith("/", StringComparison.Ordinal) || path.Length > 512) continue;
                if (path.Any(ch => ch <= ' ' || ch > '~')) continue;
                // A missing or non-integer bytes value becomes 0.
                var bytes = c["bytes"] is JsonValue bv && bv.TryGetValue<int>(out var b) ? b : 0;
                checks.Add(new DpiCheck { Host = host, Path = path, Bytes = bytes.Clamp(0, MaxCheckBytes) });
            }
            // A service is kept only with at least one valid domain and one valid check; otherwise
            // its id is never recorded, so a later entry with that id can still be added.
            if (doms.Count == 0 || checks.Count == 0) continue;
            // A missing, NaN or negative speed becomes 0, and larger values are capped, so 2500
            // gives 1000.
            var mb = sv["minMbps"] is JsonValue mv && mv.TryGetValue<double>(out var m) ? m : 0;
            module.Services.Add(new DpiService
            {
                Id = id,
                Domains = doms,
                PreferQuic = Bool(sv["preferQuic"]),
                BlockQuic = Bool(sv["blockQuic"]),
                Checks = checks,
                MinMbps = double.IsNaN(mb) || mb < 0 ? 0 : Math.Min(mb, 1000),
            });
        }
        return module;
    }

    private static readonly Regex Id = new("^[a-z0-9][a-z0-9_-]{0,31}$", RegexOptions.Compiled);
    /// <summary>
    /// Each label may hold only lowercase letters, digits and hyphens, and at least one dot is
    /// required, so names with ports, underscores or uppercase letters fail.
    /// </summary>
    private static readonly Regex Host = new(@"^[a-z0-9-]+(\.[a-z0-9-]+)+$", RegexOptions.Compiled);

    /// <summary>Только перечисленные ключи, и только с простыми короткими значениями.</summary>
    private static JsonObject? Pick(JsonObject? source, string[] keys)
    {
        if (source is null) return null;
        var result = new JsonObject();
        foreach (var key in keys)
        {
            // Only scalar values are copied; nested objects and arrays under a whitelisted key are
            // skipped, as are values whose JSON text exceeds 64 characters.
            if (source[key] is not JsonValue v) continue;
            var raw = v.ToJsonString();
            if (raw.Length > MaxDomains) continue;
            // Re-parsing the text gives a new node with no parent, because a JSON node cannot
            // belong to two trees.
            result[key] = JsonNode.Parse(raw);
        }
        // Returning null when no key survives is what lets FromPayload drop strategies that would
        // change nothing.
        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// Non-string values read as null, and Bool treats anything other than a JSON true as false.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Both lookups compare ids exactly and case-sensitively and return null when no entry matches.
    /// </summary>
    public DpiStrategy? Strategy(string id) => id is null ? null : Strategies.FirstOrDefault(s => s.Id == id);
    public DpiService? Service(string id) => Services.FirstOrDefault(s => s.Id == id);
}
