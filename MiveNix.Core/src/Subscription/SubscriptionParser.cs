using System.Text;
using MiveNix.Core.Links;

namespace MiveNix.Core.Subscription;

/// <summary>
/// Тело подписки — список share-ссылок, открытым текстом или в base64; заголовки панели
/// несут название (profile-title, бывает «base64:…»), трафик и срок (subscription-userinfo)
/// и логин (content-disposition: attachment; filename="…").
/// </summary>
public static class SubscriptionParser
{
    public static Profile? Parse(string body, Dictionary<string, string> headers, long fetchedAtEpochMillis)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;

        // Ссылки открытым текстом содержат «://»; иначе тело целиком — base64 от списка.
        var text = body.Contains("://") ? body : Base64Util.DecodeToString(body) ?? "";

        return new Profile
        {
            Entries = ShareLinkParser.ParseAll(text),
            Info = ParseUserInfo(Header(headers, "subscription-userinfo")),
            Title = DecodeTitle(Header(headers, "profile-title")),
            Login = ParseLogin(Header(headers, "content-disposition")),
            FetchedAtEpochMillis = fetchedAtEpochMillis,
        };
    }

    static string? Header(Dictionary<string, string>? headers, string name)
    {
        if (headers is null) return null;
        foreach (var (key, value) in headers)
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return value;
        return null;
    }

    /// <summary>«upload=1; download=2; total=3; expire=4»; без ни одного из четырёх полей — null.</summary>
    static SubscriptionInfo? ParseUserInfo(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var fields = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in value!.Split(';'))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) continue;
            // Панели пишут и дробные числа («1.5e9»): берём целую часть.
            if (double.TryParse(part[(eq + 1)..].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var number))
                fields[part[..eq].Trim()] = (long)number;
        }
        if (fields.Count == 0) return null;

        return new SubscriptionInfo
        {
            UploadBytes = fields.TryGetValue("upload", out var up) ? up : 0,
            DownloadBytes = fields.TryGetValue("download", out var down) ? down : 0,
            TotalBytes = fields.TryGetValue("total", out var total) ? total : 0,
            ExpireEpochSeconds = fields.TryGetValue("expire", out var expire) ? expire : 0,
        };
    }

    static string DecodeTitle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var title = value!.Trim();
        if (title.StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
            return (Base64Util.DecodeToString(title["base64:".Length..]) ?? "").Trim();
        return title;
    }

    static string? ParseLogin(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        const string key = "filename=";
        var at = value!.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;
        var name = value[(at + key.Length)..];
        var semicolon = name.IndexOf(';');
        if (semicolon >= 0) name = name[..semicolon];
        name = name.Trim().Trim('"');
        return name.Length > 0 ? name : null;
    }
}
