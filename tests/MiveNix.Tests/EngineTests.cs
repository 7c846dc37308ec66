using System.Text.Json.Nodes;
using MiveNix.Core;
using MiveNix.Core.Model;
using MiveNix.Core.Routing;
using Xunit;

namespace MiveNix.Tests;

public class EngineTests
{
    static string Repo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "MiveNix.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mivenix-engine-" + Guid.NewGuid().ToString("N"))).FullName;

    static EngineSettings Settings(RoutingMode mode, IReadOnlyList<Entry> entries) => new(
        mode, TunMode: mode == RoutingMode.RuDirectRest, 2080, 9090, "secret", Temp(),
        Path.Combine(Repo(), "MiveNix.Win7", "rulesets"), [.. entries.Select(e => e.Tag)], entries[0].Tag, "info",
        ["example.org", "10.1.0.0/16"], ["ya.ru"], "", 0,
        new Dictionary<string, ServiceRoute> { ["game.exe"] = ServiceRoute.Direct, ["C:/Games/Game (x)/"] = ServiceRoute.Vpn }, new Dictionary<string, ServiceRoute>(), ["game"], []);


    [Theory]
    [InlineData(RoutingMode.RuDirectRest)]
    [InlineData(RoutingMode.TunnelAll)]
    public void BuildCarriesEachEntryButXhttpAndRoutesByMode(RoutingMode mode)
    {
        List<Entry> entries =
        [
            new Entry.Vless("v", "v.example", 443, "11111111-1111-1111-1111-111111111111", "xtls-rprx-vision", null,
                new TlsSettings("sni.example", Reality: new RealitySettings("key", "ab"))),
            new Entry.Trojan("t", "t.example", 443, "pw", new Transport.WebSocket("/ws", "h.example", 0, "")),
            new Entry.Shadowsocks("s", "s.example", 8388, "aes-128-gcm", "pw"),
            new Entry.Hysteria2("h", "h.example", 443, "pw"),
            new Entry.Tuic("u", "u.example", 443, "22222222-2222-2222-2222-222222222222", "pw"),
            new Entry.Vless("x", "x.example", 443, "33333333-3333-3333-3333-333333333333", "", new Transport.XHttp("/x", "", "auto", ""), new TlsSettings()),
        ];
        var config = new SingBoxEngine("sing-box", Temp(), null).Build(entries, Settings(mode, entries));
        var json = JsonNode.Parse(config.Text)!;

        Assert.Equal(entries.Take(5).Select(e => e.Tag), config.EntryTags);
        var outbounds = json["outbounds"]!.AsArray();
        Assert.Equal(["vless", "trojan", "shadowsocks", "hysteria2", "tuic"],
            outbounds.Where(o => o!["server"] is not null).Select(o => (string)o!["type"]!));
        Assert.DoesNotContain(entries[5].Tag, config.Text);
        var selector = outbounds.Single(o => (string)o!["tag"]! == config.GroupTag)!;
        Assert.Equal(config.EntryTags, selector["outbounds"]!.AsArray().Select(t => (string)t!));
        Assert.Contains(outbounds, o => (string)o!["tag"]! == config.AutoGroupTag && (string)o["type"]! == "urltest");

        var rules = json["route"]!["rules"]!.AsArray();
        var ru = mode == RoutingMode.RuDirectRest;
        Assert.Equal("proxy", (string)json["route"]!["final"]!);
        Assert.Equal(ru, rules.Any(r => r!["rule_set"]?[0]?.ToString() == "geosite-ru" && (string)r["outbound"]! == "direct"));
        Assert.Equal(ru, rules.Any(r => r!["process_name"]?[0]?.ToString() == "game.exe" && (string)r["outbound"]! == "direct"));
        Assert.Equal(ru, rules.Any(r => r!["process_path_regex"]?[0]?.ToString() == @"(?i)^C:\\Games\\Game \(x\)\\" && (string)r["outbound"]! == "proxy"));
        Assert.Equal(ru, json["inbounds"]!.AsArray().Any(i => (string)i!["type"]! == "tun"));
        if (ru) Assert.True(File.Exists((string)json["route"]!["rule_set"]![0]!["path"]!));
        Assert.Contains(rules, r => r!["ip_cidr"]?[0]?.ToString() == "10.1.0.0/16" && r["domain_suffix"]?[0]?.ToString() == "example.org"
                                    && (string)r["outbound"]! == "direct");
    }
}
