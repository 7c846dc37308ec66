using System.Text.Json;
using System.Text.Json.Nodes;
using MiveNix.Core.Model;
using MiveNix.Core.Routing;

namespace MiveNix.Core.SingBox;

/// <summary>
/// Конфигурация sing-box 1.12 из входов: выход на каждый вход, который ядро умеет (XHTTP sing-box
/// не знает — такие входы пропускаются), группы «proxy» (выбор) и «auto» (замер), входящие
/// (локальный прокси, TUN, раздача по сети) и маршрутизация режима.
/// </summary>
internal static class SingBoxConfig
{
    public const string GroupTag = "proxy";
    public const string AutoGroupTag = "auto";
    public const string DirectTag = "direct";
    /// <summary>Набор правил «Россия напрямую» в папке наборов правил.</summary>
    public const string RuRuleSet = "geosite-ru";
    public const string TestUrl = "https://www.gstatic.com/generate_204";

    public static CoreConfig Build(IReadOnlyList<Entry> entries, EngineSettings s)
    {
        var rank = new Dictionary<string, int>();
        foreach (var tag in s.EntryOrder)
            if (!rank.ContainsKey(tag)) rank[tag] = rank.Count;
        var tags = new List<string>();
        var entryOutbounds = new List<JsonObject>();
        foreach (var entry in entries.OrderBy(e => rank.TryGetValue(e.Tag, out var i) ? i : int.MaxValue))
        {
            if (tags.Contains(entry.Tag) || Outbound(entry) is not { } outbound) continue;
            tags.Add(entry.Tag);
            entryOutbounds.Add(outbound);
        }

        var outbounds = new JsonArray
        {
            new JsonObject
            {
                ["type"] = "selector",
                ["tag"] = GroupTag,
                ["outbounds"] = Array(tags),
                ["default"] = tags.Contains(s.Chosen) ? s.Chosen : tags.FirstOrDefault() ?? "",
                ["interrupt_exist_connections"] = true,
            },
            new JsonObject
            {
                ["type"] = "urltest",
                ["tag"] = AutoGroupTag,
                ["outbounds"] = Array(tags),
                ["url"] = TestUrl,
                ["interval"] = "3m",
                ["tolerance"] = 50,
            },
        };
        foreach (var o in entryOutbounds) outbounds.Add(o);
        outbounds.Add(new JsonObject { ["type"] = "direct", ["tag"] = DirectTag });

        var inbounds = new JsonArray
        {
            new JsonObject { ["type"] = "mixed", ["tag"] = "mixed-in", ["listen"] = "127.0.0.1", ["listen_port"] = s.MixedPort },
        };
        if (s.LanPort > 0)
            inbounds.Add(new JsonObject { ["type"] = "mixed", ["tag"] = "lan-in", ["listen"] = "0.0.0.0", ["listen_port"] = s.LanPort });
        if (s.TunMode)
            inbounds.Add(new JsonObject
            {
                ["type"] = "tun",
                ["tag"] = "tun-in",
                // Имя и адреса — те, что ищет защита от утечек (LeakGuardController, LeakGuardPlan).
                ["interface_name"] = "MiveNix",
                ["address"] = new JsonArray("172.19.0.1/30", "fdfe:dcba:9876::1/126"),
                ["auto_route"] = true,
                ["strict_route"] = true,
                ["stack"] = "gvisor",
            });

        var ru = s.Mode == RoutingMode.RuDirectRest;
        var rules = new JsonArray { new JsonObject { ["action"] = "sniff" } };
        if (s.TunMode)
            rules.Add(new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" });
        rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = DirectTag });
        foreach (var d in s.Dpi)
        {
            if (d.BlockQuic)
                rules.Add(new JsonObject { ["domain_suffix"] = Array(d.Domains), ["network"] = "udp", ["port"] = 443, ["action"] = "reject" });
            if (d.QuicDirect)
                rules.Add(new JsonObject { ["domain_suffix"] = Array(d.Domains), ["network"] = "udp", ["port"] = 443, ["outbound"] = DirectTag });
            if (d.SingBox is null) continue;
            // Напрямую по TCP с дроблением TLS по приёму сервиса (поля tls_fragment… правила).
            var rule = new JsonObject { ["domain_suffix"] = Array(d.Domains), ["network"] = "tcp", ["action"] = "route", ["outbound"] = DirectTag };
            foreach (var option in d.SingBox) rule[option.Key] = option.Value?.DeepClone();
            rules.Add(rule);
        }
        // В «Всё через VPN» выбор сервисов сохранён, но не действует — и для процессов тоже.
        if (ru)
        {
            AddProcessRoutes(rules, s.TcpRoutes, "tcp");
            AddProcessRoutes(rules, s.UdpRoutes, "udp");
        }
        if (ListRule(s.Direct, DirectTag) is { } direct) rules.Add(direct);
        if (ListRule(s.Proxy, GroupTag) is { } proxy) rules.Add(proxy);

        var route = new JsonObject();
        if (ru)
        {
            rules.Add(new JsonObject { ["rule_set"] = new JsonArray(RuRuleSet), ["outbound"] = DirectTag });
            route["rule_set"] = new JsonArray(new JsonObject
            {
                ["type"] = "local",
                ["tag"] = RuRuleSet,
                ["format"] = "source",
                ["path"] = Path.Combine(s.RuleSetDir, RuRuleSet + ".json"),
            });
        }
        route["rules"] = rules;
        route["final"] = GroupTag;
        if (s.TunMode)
        {
            route["auto_detect_interface"] = true;
            // Имена серверов входов — системным DNS: DNS за туннелем сам идёт через вход.
            route["default_domain_resolver"] = "local";
        }

        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = s.LogLevel, ["timestamp"] = true },
        };
        if (s.TunMode) config["dns"] = Dns(s, ru);
        config["inbounds"] = inbounds;
        config["outbounds"] = outbounds;
        config["route"] = route;
        config["experimental"] = new JsonObject
        {
            ["clash_api"] = new JsonObject { ["external_controller"] = $"127.0.0.1:{s.ApiPort}", ["secret"] = s.ApiSecret },
        };
        var text = config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        return new CoreConfig(text, tags, GroupTag, AutoGroupTag);
    }

    /// <summary>DNS для TUN: за туннелем (DNS мимо туннеля закрыт), российское и своё «напрямую» — системным.</summary>
    static JsonObject Dns(EngineSettings s, bool ru)
    {
        var servers = new JsonArray { new JsonObject { ["type"] = "local", ["tag"] = "local" } };
        if (s.RemoteDns.Length > 0)
            servers.Add(new JsonObject { ["type"] = "tcp", ["tag"] = "remote", ["server"] = s.RemoteDns, ["detour"] = GroupTag });
        var rules = new JsonArray();
        if (ru) rules.Add(new JsonObject { ["rule_set"] = new JsonArray(RuRuleSet), ["server"] = "local" });
        var domains = CustomRules.Parse(s.Direct).Domains;
        if (domains.Count > 0) rules.Add(new JsonObject { ["domain_suffix"] = Array(domains), ["server"] = "local" });
        return new JsonObject
        {
            ["servers"] = servers,
            ["rules"] = rules,
            ["final"] = s.RemoteDns.Length > 0 ? "remote" : "local",
            ["strategy"] = "ipv4_only",
        };
    }

    /// <summary>
    /// Маршруты программ: имя процесса — process_name, папка игры («C:/Games/Game/») — всё, что
    /// запущено из неё (process_path_regex).
    /// </summary>
    static void AddProcessRoutes(JsonArray rules, IReadOnlyDictionary<string, ServiceRoute> routes, string network)
    {
        foreach (var (route, outbound) in new[] { (ServiceRoute.Direct, DirectTag), (ServiceRoute.Vpn, GroupTag) })
        {
            var keys = routes.Where(r => r.Value == route).Select(r => r.Key).ToList();
            var names = keys.Where(k => !k.Contains('/')).ToList();
            var folders = keys.Where(k => k.Contains('/')).Select(FolderRegex).ToList();
            if (names.Count > 0)
                rules.Add(new JsonObject { ["process_name"] = Array(names), ["network"] = network, ["outbound"] = outbound });
            if (folders.Count > 0)
                rules.Add(new JsonObject { ["process_path_regex"] = Array(folders), ["network"] = network, ["outbound"] = outbound });
        }
    }

    /// <summary>Начало пути процесса в Windows-виде, без учёта регистра (синтаксис RE2).</summary>
    static string FolderRegex(string folder)
        => "(?i)^" + string.Concat(folder.Replace('/', '\\').Select(c => @"\.+*?()|[]{}^$".IndexOf(c) >= 0 ? "\\" + c : c.ToString()));

    /// <summary>Правило из списка строк, как их читает CustomRules (и «Для разработчика»): адреса и сети — ip_cidr, домены — с поддоменами.</summary>
    static JsonObject? ListRule(IReadOnlyList<string> lines, string outbound)
    {
        var parsed = CustomRules.Parse(lines);
        var (cidrs, domains) = (parsed.Ips, parsed.Domains);
        if (cidrs.Count == 0 && domains.Count == 0) return null;
        var rule = new JsonObject();
        if (domains.Count > 0) rule["domain_suffix"] = Array(domains);
        if (cidrs.Count > 0) rule["ip_cidr"] = Array(cidrs);
        rule["outbound"] = outbound;
        return rule;
    }

    static JsonArray Array(IEnumerable<string> items) => new([.. items.Select(i => JsonValue.Create(i))]);

    /// <summary>Выход sing-box для входа; null — ядро такой вход не везёт.</summary>
    static JsonObject? Outbound(Entry entry)
    {
        var o = new JsonObject { ["tag"] = entry.Tag, ["server"] = entry.Server, ["server_port"] = entry.Port };
        switch (entry)
        {
            case Entry.Vless v:
                // sing-box знает из потоков VLESS только Vision.
                if (v.Flow.Length > 0 && v.Flow != "xtls-rprx-vision") return null;
                o["type"] = "vless";
                o["uuid"] = v.Uuid;
                if (v.Flow.Length > 0) o["flow"] = v.Flow;
                if (v.Tls is { } tls) o["tls"] = Tls(tls, entry.Server);
                return Transport(o, v.Transport);
            case Entry.Trojan t:
                o["type"] = "trojan";
                o["password"] = t.Password;
                o["tls"] = Tls(t.Tls!, entry.Server);
                return Transport(o, t.Transport);
            case Entry.Shadowsocks ss:
                o["type"] = "shadowsocks";
                o["method"] = ss.Method;
                o["password"] = ss.Password;
                return o;
            case Entry.Hysteria2 h:
                o["type"] = "hysteria2";
                o["password"] = h.Password;
                if (h.PortRange.Length > 0) o["server_ports"] = new JsonArray(h.PortRange.Replace('-', ':'));
                if (h.UpMbps > 0) o["up_mbps"] = h.UpMbps;
                if (h.DownMbps > 0) o["down_mbps"] = h.DownMbps;
                if (h.ObfsPassword.Length > 0)
                    o["obfs"] = new JsonObject { ["type"] = "salamander", ["password"] = h.ObfsPassword };
                o["tls"] = Tls(h.Tls!, entry.Server);
                return o;
            case Entry.Tuic u:
                o["type"] = "tuic";
                o["uuid"] = u.Uuid;
                o["password"] = u.Password;
                o["congestion_control"] = u.CongestionControl;
                o["udp_relay_mode"] = u.UdpRelayMode;
                var tuicTls = Tls(u.Tls!, entry.Server);
                if (u.Tls!.Alpn.Count == 0) tuicTls["alpn"] = new JsonArray("h3");
                o["tls"] = tuicTls;
                return o;
            default:
                return null;
        }
    }

    static JsonObject Tls(TlsSettings tls, string server)
    {
        var o = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = tls.ServerName.Length > 0 ? tls.ServerName : server,
        };
        if (tls.Insecure) o["insecure"] = true;
        if (tls.Alpn.Count > 0) o["alpn"] = Array(tls.Alpn);
        // REALITY в sing-box работает только поверх uTLS.
        var fingerprint = tls.Fingerprint.Length > 0 ? tls.Fingerprint : tls.Reality is not null ? "chrome" : "";
        if (fingerprint.Length > 0) o["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = fingerprint };
        if (tls.Reality is { } reality)
            o["reality"] = new JsonObject { ["enabled"] = true, ["public_key"] = reality.PublicKey, ["short_id"] = reality.ShortId };
        return o;
    }

    /// <summary>Транспорт VLESS/Trojan; XHTTP — null (sing-box его не знает).</summary>
    static JsonObject? Transport(JsonObject o, Transport transport)
    {
        switch (transport)
        {
            case Model.Transport.XHttp:
                return null;
            case Model.Transport.WebSocket ws:
                var w = new JsonObject { ["type"] = "ws", ["path"] = ws.Path };
                if (ws.Host.Length > 0) w["headers"] = new JsonObject { ["Host"] = ws.Host };
                if (ws.EarlyDataSize > 0)
                {
                    w["max_early_data"] = ws.EarlyDataSize;
                    w["early_data_header_name"] = ws.EarlyDataHeader;
                }
                o["transport"] = w;
                break;
            case Model.Transport.Grpc grpc:
                o["transport"] = new JsonObject { ["type"] = "grpc", ["service_name"] = grpc.ServiceName };
                break;
            case Model.Transport.HttpUpgrade hu:
                var h = new JsonObject { ["type"] = "httpupgrade", ["path"] = hu.Path };
                if (hu.Host.Length > 0) h["host"] = hu.Host;
                o["transport"] = h;
                break;
        }
        return o;
    }
}
