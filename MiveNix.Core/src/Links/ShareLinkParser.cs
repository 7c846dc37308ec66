using System.Text.RegularExpressions;

using MiveNix.Core.Model;



namespace MiveNix.Core.Links;



/// <summary>

/// Разбирает share-ссылки на серверы из подписки:

/// <c>vless://…</c>, <c>trojan://…</c>, <c>hysteria2://…</c> (<c>hy2://…</c>), <c>tuic://…</c>, <c>ss://…</c>.

/// </summary>

public static class ShareLinkParser

{

    /// <summary>Неизвестные/битые строки молча пропускаются.</summary>

    public static IReadOnlyList<Entry> ParseAll(string text)

    {

        var entries = new List<Entry>();



        // Only '\n' splits lines; a trailing '\r' from CRLF text is removed by the Trim below.
        foreach (var raw in text.Split('\n'))

        {

            var line = raw.Trim();

            // Lines starting with '#' or '//' are treated as comments, so a link must not start
            // with either.
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith("//", StringComparison.Ordinal))

                continue;



            // Any exception from one link is swallowed here, so a single malformed line never
            // aborts the whole subscription.
            try

            {

                var entry = Parse(line);

                if (entry is not null) entries.Add(entry);

            }

            catch

            {

                // битая строка не прерывает разбор остальных

            }

        }



        return entries;

    }



    /// <summary>Одна ссылка → запись, либо <c>null</c>, если схема неизвестна/невалидна.</summary>

    public static Entry? Parse(string link)

    {

        // Returns null when there is no "://" or the host/port cannot be read; the scheme comes
        // back lower-cased.
        var u = RawUri.Parse(link.Trim());

        if (u is null) return null;



        return u.Scheme switch

        {

            "vless" => ParseVless(u),

            "trojan" => ParseTrojan(u),

            "hysteria2" or "hy2" => ParseHysteria2(u),

            "tuic" => ParseTuic(u),

            "ss" => ParseShadowsocks(u),

            _ => null,

        };

    }



    // ── VLESS ─────────────────────────────────────────────────────────────



    private static Entry? ParseVless(RawUri u)

    {

        // For VLESS the userinfo is the UUID; only emptiness is checked, not its format.
        var uuid = u.UserInfo.Trim();

        if (uuid.Length == 0) return null;



        var transport = ReadTransport(u);

        if (transport is null) return null;



        // VLESS without a security parameter means plain, no TLS.
        if (!ReadTls(u, defaultTls: false, transport, out var tls)) return null;



        return new Entry.Vless(

            u.Fragment, u.Host, u.Port,

            uuid,

            u.Param("flow") ?? "",

            transport,

            tls);

    }



    // ── Trojan ────────────────────────────────────────────────────────────



    private static Entry? ParseTrojan(RawUri u)

    {

        if (u.UserInfo.Length == 0) return null;



        var transport = ReadTransport(u);

        if (transport is null) return null;



        // Trojan defaults to TLS when security is absent, unlike VLESS.
        if (!ReadTls(u, defaultTls: true, transport, out var tls)) return null;



        return new Entry.Trojan(u.Fragment, u.Host, u.Port, u.UserInfo, transport, tls);

    }



    // ── Hysteria2 ─────────────────────────────────────────────────────────



    private static Entry? ParseHysteria2(RawUri u)

    {

        if (u.UserInfo.Length == 0) return null;



        var obfsType = u.Param("obfs");

        // The obfs password is kept only for salamander; any other obfs type yields an empty
        // password.
        var obfsPassword = string.Equals(obfsType, "salamander", StringComparison.OrdinalIgnoreCase)

            ? u.Param("obfs-password") ?? ""

            : "";



        // A port range like "20000-30000" is stored as "20000:30000" by the Replace below.
        var ports = u.Param("mport") ?? "";



        var up = SpeedMbps(u.Param("up", "upmbps"));

        var down = SpeedMbps(u.Param("down", "downmbps"));



        // Hysteria2 always gets TLS settings; the security parameter is not read for this scheme.
        var tls = new TlsSettings(

            ServerName: u.Param("sni", "peer") ?? "",

            Insecure: u.Bool("insecure", "allowInsecure"),

            Alpn: Alpns(u));



        return new Entry.Hysteria2(

            u.Fragment, u.Host, u.Port,

            u.UserInfo,

            obfsPassword,

            ports.Replace('-', ':'),

            up, down,

            tls);

    }



    // ── TUIC ──────────────────────────────────────────────────────────────



    private static Entry? ParseTuic(RawUri u)

    {

        if (u.UserInfo.Length == 0) return null;



        var colon = u.UserInfo.IndexOf(':');

        // "uuid:password" splits at the first ':', so the password may itself contain colons.
        var uuid = colon >= 0 ? u.UserInfo[..colon] : u.UserInfo;

        var password = colon >= 0 ? u.UserInfo[(colon + 1)..] : "";

        if (uuid.Length == 0) return null;



        // With no alpn given, "h3" is used as the only ALPN.
        var alpns = Alpns(u);



        return new Entry.Tuic(

            u.Fragment, u.Host, u.Port,

            uuid,

            password,

            u.Param("congestion_control", "congestion") ?? "bbr",

            u.Param("udp_relay_mode") ?? "native",

            new TlsSettings(

                ServerName: u.Param("sni") ?? "",

                Insecure: u.Bool("allow_insecure", "insecure"),

                Alpn: alpns.Count != 0 ? alpns : new[] { "h3" }));

    }



    // ── Shadowsocks ───────────────────────────────────────────────────────



    /// <summary>

    /// Shadowsocks: в SIP002 userinfo — base64 от <c>method:password</c> либо literal

    /// <c>method:password</c>; в старом виде base64 кодирует <c>method:password@host:port</c> целиком.

    /// Ссылки с plugin не поддерживаются и пропускаются (<c>null</c>).

    /// </summary>

    private static Entry? ParseShadowsocks(RawUri u)

    {

        // Any non-empty plugin parameter rejects the link; an empty one is ignored, since Param
        // counts empty values as absent.
        if (u.Param("plugin") is not null) return null;



        string method, password;

        var host = u.Host;

        var port = u.Port;



        // Userinfo containing ':' is taken as literal method:password, otherwise as base64 of it.
        if (u.UserInfo.Length > 0)

        {

            // SIP002: userinfo — base64(method:password) или уже literal method:password

            var userInfo = u.UserInfo.Contains(":") ? u.UserInfo : Base64Util.DecodeToString(u.UserInfo);

            if (userInfo is null) return null;

            var colon = userInfo.IndexOf(':');
            // colon at 0 would mean an empty method, so it is rejected too.
            if (colon <= 0) return null;
            method = userInfo[..colon];
            password = userInfo[(colon + 1)..];
        }

        else

        { // старый вид: base64(method:pass@host:port) целиком, без '/' в конце

            // In the legacy form the whole authority is base64, so RawUri's host is not used; host
            // and port come from the decoded text.
            // Only a trailing '/' is a path: standard base64 holds '/' itself.
            var remainder = u.RawAuthority.TrimEnd('/');

            var decoded = Base64Util.DecodeToString(remainder);

            if (decoded is null) return null;

            // The last '@' separates credentials from address, so a password may contain '@'.
            var at = decoded.LastIndexOf('@');

            if (at <= 0) return null;

            var methodPassword = decoded[..at];

            var colon = methodPassword.IndexOf(':');
            if (colon <= 0) return null;
            method = methodPassword[..colon];
            password = methodPassword[(colon + 1)..];

            var address = decoded[(at + 1)..];

            // Legacy links without a port fall back to 8388.
            var hostPort = RawUri.ParseHostPort(address, 8388);

            if (hostPort is null) return null;

            host = hostPort.Value.Host;

            port = hostPort.Value.Port;

        }



        return new Entry.Shadowsocks(u.Fragment, host, port, method, password);

    }



    // ── transport + TLS (один раз на все схемы) ───────────────────────────



    /// <summary>

    /// Хвост path <c>?ed=N</c> у ws: размер early-data выносится из path в отдельное поле.

    /// </summary>

    private static readonly Regex WsEarlyData = new(@"[?&]ed=(\d+)", RegexOptions.Compiled);



    private static Transport? ReadTransport(RawUri u)

    {

        var host = u.Param("host") ?? "";



        switch ((u.Param("type") ?? "tcp").ToLowerInvariant())

        {

            case "tcp" or "raw" or "":

                return Transport.Tcp.Instance;



            case "ws":
                { var path = u.Param("path") ?? "/";
                    // ed may come as its own parameter; a "?ed=N" tail inside path overrides it.
                    var earlyDataSize = int.TryParse(u.Param("ed"), out var ed) ? ed : 0;

                var match = WsEarlyData.Match(path);
                if (match.Success)
                {
                    earlyDataSize = int.Parse(match.Groups[1].Value);
                    // The "?ed=2048" tail is cut from path, e.g. "/ws?ed=2048" becomes "/ws" with
                    // size 2048.
                    path = path[..match.Index];
                }

                return new Transport.WebSocket(
                    Path: path.Length == 0 ? "/" : path,
                    Host: host,
                    EarlyDataSize: earlyDataSize,
                    // заголовок early-data нужен только при ненулевом размере.
                    EarlyDataHeader: earlyDataSize > 0 ? "Sec-WebSocket-Protocol" : "");
                }

            case "grpc":
                // serviceName, а также path; пусто = "".

                return new Transport.Grpc(u.Param("serviceName", "servicename", "path") ?? "");



            case "httpupgrade":

                return new Transport.HttpUpgrade(u.Param("path") ?? "/", host);



            case "xhttp" or "splithttp":

                return new Transport.XHttp(u.Param("path") ?? "/", host, u.Param("mode") ?? "", u.Param("extra") ?? "");



            // Returning null makes the whole link be skipped.
            default:

                // прочие транспорты не поддерживаются: null.

                return null;

        }

    }



    /// <summary>

    /// TLS/reality. Без параметра <c>security</c> VLESS считается без TLS, Trojan — с TLS.

    /// <c>reality</c> без <c>pbk</c> и неизвестный <c>security</c> делают ссылку невалидной.

    /// </summary>

    private static bool ReadTls(RawUri u, bool defaultTls, Transport transport, out TlsSettings? tls)

    {

        tls = null;

        var security = (u.Param("security") ?? (defaultTls ? "tls" : "none")).ToLowerInvariant();

        var sni = u.Param("sni") ?? u.Param("peer");

        // When sni is missing, TLS falls back to the ws or httpupgrade Host header; other
        // transports give "".
        var hostHeader = transport is Transport.WebSocket ws ? ws.Host

            : transport is Transport.HttpUpgrade upgrade ? upgrade.Host

            : "";

        switch (security)

        {

            case "none" or "":

                return true;



            case "tls" or "xtls":

                tls = new TlsSettings(

                    ServerName: sni ?? hostHeader,

                    Insecure: u.Bool("allowInsecure", "insecure"),

                    Alpn: Alpns(u),

                    Fingerprint: u.Param("fp") ?? "");

                return true;



            case "reality":

                var publicKey = u.Param("pbk");

                // Reality without a public key cannot connect, so the link is rejected.
                if (publicKey is null) return false;

                // Reality never allows insecure and uses "chrome" as the default fingerprint.
                tls = new TlsSettings(

                    ServerName: sni ?? "",

                    Insecure: false,

                    Fingerprint: u.Param("fp") ?? "chrome",

                    Reality: new RealitySettings(

                        PublicKey: publicKey,

                        ShortId: u.Param("sid") ?? "",

                        SpiderX: u.Param("spx") ?? ""));

                return true;



            default:

                return false;

        }

    }



    /// <summary>
    /// "h2, http/1.1," gives ["h2","http/1.1"]; empty items are dropped.
    /// </summary>
    private static IReadOnlyList<string> Alpns(RawUri u) =>

        (u.Param("alpn") ?? "").Split(',')

            .Select(a => a.Trim())

            .Where(a => a.Length > 0)

            .ToArray();



    /// <summary>

    /// <c>up</c>/<c>down</c>: <c>500mbps</c>/<c>100</c>/<c>100 mbps</c> → число из одних цифр

    /// (все нецифры отбрасываются; не число — 0).

    /// </summary>

    private static int SpeedMbps(string? value)

    {

        if (value is null) return 0;

        // "100 mbps" gives 100; digits are concatenated, so "1.5" gives 15, and an overflowing
        // value gives 0.
        if (!int.TryParse(new string(value.Where(char.IsDigit).ToArray()), out var mbps)) return 0;

        return mbps;

    }

}
