using System.Globalization;



namespace MiveNix.Core.Links;



/// <summary>

/// Разбор URI share-ссылки вручную, без нормализации: схема, userinfo, host/port,

/// query и fragment — пароли/fragment с «мусором» не должны портиться.

/// </summary>

internal sealed class RawUri

{

    public required string Scheme { get; init; }



    /// <summary>Userinfo (percent-декодирован).</summary>

    public required string UserInfo { get; init; }



    public required string Host { get; init; }

    public required int Port { get; init; }



    /// <summary>Параметры query; при повторе ключа остаётся первое значение.</summary>

    public required IReadOnlyDictionary<string, string> Query { get; init; }

    public required string Fragment { get; init; }



    /// <summary>

    /// Всё между схемой и '?'/'#', включая path (share-ссылки shadowsocks

    /// бывают закодированы base64 целиком).

    /// </summary>

    public required string RawAuthority { get; init; }



    /// <summary>Порядок ключей ВНЕШНИЙ — первый ключ с непустым значением (регистр не важен).</summary>

    public string? Param(params string[] keys)

    {

        // Keys are tried in the given order, so the first key acts as the preferred name and the
        // rest as aliases.
        foreach (var key in keys)

        {

            foreach (var (k, v) in Query)

            {

                // Empty values count as absent, so "sni=" lets the next key or default apply.
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase) && v.Length > 0)

                    return v;

            }

        }

        return null;

    }



    public bool Bool(params string[] keys)

    {

        var v = Param(keys);

        // Only "1" or "true" in any case is true; anything else, including "yes", is false.
        return v is not null && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));

    }



    // ── Разбор ─────────────────────────────────────────────────────────────────────────────────



    public static RawUri? Parse(string value, int defaultPort = 443)

    {

        // schemeEnd of 0 means an empty scheme, which is rejected.
        var schemeEnd = value.IndexOf("://", StringComparison.Ordinal);

        if (schemeEnd <= 0) return null;



        var scheme = value[..schemeEnd].ToLowerInvariant();

        var rest = value[(schemeEnd + 3)..];



        // Fragment — после первого '#'.

        var fragment = "";

        // The fragment is cut first so a '?' or '@' in the name does not affect query or userinfo.
        var hash = rest.IndexOf('#');

        if (hash >= 0)

        {

            fragment = Decode(rest[(hash + 1)..]).Trim();

            rest = rest[..hash];

        }



        // Query — после первого '?' (уже без fragment).

        var queryRaw = "";

        var question = rest.IndexOf('?');

        if (question >= 0)

        {

            queryRaw = rest[(question + 1)..];

            rest = rest[..question];

        }



        var query = ParseQuery(queryRaw);



        // Сырой остаток сохраняется целиком; authority — до начала path.

        var authorityRaw = rest;

        // RawAuthority keeps the path because legacy Shadowsocks base64 may span it.
        var slash = rest.IndexOf('/');

        if (slash >= 0) rest = rest[..slash];



        // userinfo — до последнего '@' в authority ('@' в path не считается).

        var userInfoRaw = "";

        // The last '@' is used so an unencoded '@' in a password stays in userinfo.
        var at = rest.LastIndexOf('@');

        if (at >= 0)

        {

            userInfoRaw = Decode(rest[..at]);

            rest = rest[(at + 1)..];

        }



        // port — последний ':' в authority после userinfo; [ipv6] — в скобках.

        var endpoint = ParseHostPort(rest, defaultPort);

        if (endpoint is null) return null;



        return new RawUri

        {

            Scheme = scheme,

            UserInfo = userInfoRaw,

            Host = endpoint.Value.Host,

            Port = endpoint.Value.Port,

            Query = query,

            Fragment = fragment,

            RawAuthority = authorityRaw,

        };

    }



    /// <summary>host[:port]; IPv6 — в квадратных скобках.</summary>

    public static (string Host, int Port)? ParseHostPort(string value, int defaultPort)

    {

        if (value.Length == 0) return null;



        if (value.StartsWith("[", StringComparison.Ordinal))

        {

            var end = value.IndexOf(']');

            if (end < 0) return null;

            var host = value[1..end];

            var suffix = value[(end + 1)..];

            if (suffix.StartsWith(":", StringComparison.Ordinal))

            {

                // Bracketed IPv6 ports are not range-checked, unlike the plain host case below.
                if (!int.TryParse(suffix[1..], out var p)) return null;

                return (host, p);

            }

            return (host, defaultPort);

        }



        var colon = value.LastIndexOf(':');

        // Without ':' the default port applies, 443 unless the caller passes another.
        if (colon < 0) return (value, defaultPort);



        var h = value[..colon];

        if (!int.TryParse(value[(colon + 1)..], out var port)) return null;

        if (h.Length == 0 || port < 1 || port > 65535) return null;

        return (h, port);

    }



    /// <summary>Query: ключи/значения декодированы, пустые пары пропускаются, при повторе ключа остаётся первый.</summary>

    public static IReadOnlyDictionary<string, string> ParseQuery(string query)

    {

        var dict = new Dictionary<string, string>();

        if (query.Length == 0) return dict;



        foreach (var pair in query.Split('&'))

        {

            if (pair.Length == 0) continue;

            var eq = pair.IndexOf('=');

            var key = Decode(eq >= 0 ? pair[..eq] : pair);

            var value = Decode(eq >= 0 ? pair[(eq + 1)..] : "");

            // First occurrence of a key wins; later duplicates are ignored.
            if (key.Length == 0 || dict.ContainsKey(key)) continue;

            dict[key] = value;

        }

        return dict;

    }



    /// <summary>Мягкое percent-декодирование в UTF-8: неверные последовательности остаются как есть, '+' не трогается.</summary>

    public static string Decode(string value)

    {

        if (!value.Contains('%')) return value; // нечего декодировать



        var bytes = new List<byte>(value.Length);

        var i = 0;

        while (i < value.Length)

        {

            var c = value[i];

            // Both hex digits must be there; a cut "%X" at the end stays as it is.
            if (c == '%' && i + 2 < value.Length

                && byte.TryParse(value.Substring(i + 1, 2), NumberStyles.HexNumber, null, out var b))

            {

                bytes.Add(b);

                i += 3;

            }

            else

            {

                // Non-escape characters are re-encoded to UTF-8 so mixed literal and escaped text
                // decodes as one byte sequence; a surrogate pair (an emoji) is encoded whole.
                var n = char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]) ? 2 : 1;

                bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(value.Substring(i, n)));

                i += n;

            }

        }

        // Escaped bytes that are not valid UTF-8 become replacement characters here.
        return System.Text.Encoding.UTF8.GetString(bytes.ToArray());

    }

}
