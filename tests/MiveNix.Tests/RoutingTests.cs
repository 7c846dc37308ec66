using System.Text.Json.Nodes;
using MiveNix.Core;
using MiveNix.Core.Model;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;
using Xunit;

namespace MiveNix.Tests;

public class RoutingTests
{
    static ServiceItem Item(string id) => ServiceCatalog.Services.Single(s => s.Id == id);

    [Fact]
    public void ApplyPutsEachServiceInTheListOfItsRoute()
    {
        var choices = new Dictionary<string, string> { ["youtube"] = "Direct", ["yandex"] = "Vpn" };
        var (direct, proxy) = ServiceCatalog.Apply(["10.0.0.0/8"], ["youtube.com"], choices);

        Assert.Equal("10.0.0.0/8", direct[0]);
        Assert.Contains("googlevideo.com", direct);
        Assert.DoesNotContain("youtube.com", direct);   // своё правило сильнее каталога
        Assert.Contains("yandex.ru", proxy);
        Assert.Contains("gosuslugi.ru", direct);         // без выбора — по умолчанию каталога
    }

    [Fact]
    public void CompanionFollowsItsGameAndGoesDirectWhenGamesDisagree()
    {
        var steam = Item("steam");
        Assert.Contains(steam, ServiceCatalog.Companions(Item("cs2")));
        var one = new Dictionary<string, string> { ["cs2"] = "Vpn" };
        Assert.Equal(ServiceRoute.Vpn, ServiceCatalog.Effective(steam, one));
        Assert.Equal(ServiceRoute.FollowGame, ServiceCatalog.Chosen("steam", one));
        Assert.Equal("", ServiceLabels.CompanionCaption(steam, Item("cs2"), one));

        var split = new Dictionary<string, string> { ["cs2"] = "Vpn", ["dota2"] = "Direct" };
        Assert.Equal(ServiceRoute.Direct, ServiceCatalog.Effective(steam, split));
        Assert.StartsWith("Игры тянут в разные стороны", ServiceLabels.PulledText(steam, split));

        var own = new Dictionary<string, string> { ["cs2"] = "Direct", ["steam"] = "Vpn" };
        Assert.Equal(ServiceRoute.Vpn, ServiceCatalog.Effective(steam, own));
        Assert.True(ServiceLabels.HasOwnChoice(steam, own));
    }

    [Fact]
    public void DefaultsListsChangedChoicesAndResetsOnlyTheTickedOnes()
    {
        var s = new AppSettings { Theme = ThemeMode.Dark };
        s.ServiceChoices["youtube"] = "Direct";
        s.ServiceChoices["steam"] = "Vpn";
        s.ServiceChoices["discord"] = "Default";   // сброшенный выбор — не изменение

        var services = DefaultsReset.Changes(s, DefaultsReset.Scope.Services);
        Assert.Equal(["service:youtube", "service:steam"], services.Select(c => c.Id));
        Assert.Equal(("напрямую", "через VPN"), (services[0].From, services[0].To));
        Assert.Equal("следом за игрой", services[1].To);
        Assert.Contains(DefaultsReset.Changes(s, DefaultsReset.Scope.All), c => c.Id == "theme");

        DefaultsReset.Apply(s, [services[0]]);
        Assert.False(s.ServiceChoices.ContainsKey("youtube"));
        Assert.True(s.ServiceChoices.ContainsKey("steam"));
        Assert.Equal(ThemeMode.Dark, s.Theme);
    }

    [Fact]
    public void CustomRulesCountWhatTheConfigurationRoutes()
    {
        List<string> lines = ["10.20.0.0/16", "1.2.3.4 # офис", "MyCompany.ru", "госуслуги.рф", "10.20", "не адрес", "# всё"];
        var rules = CustomRules.Parse(lines);
        Assert.Equal(["10.20.0.0/16", "1.2.3.4/32"], rules.Ips);
        Assert.Equal(["mycompany.ru", "xn--c1aapkosapc.xn--p1ai"], rules.Domains);

        // The built configuration routes exactly what «Для разработчика» counts, and nothing it skips.
        var entry = new Entry.Trojan("t", "t.example", 443, "pw", Transport.Tcp.Instance);
        var dir = Path.GetTempPath();
        var config = new SingBoxEngine("sing-box", dir, null).Build([entry], new EngineSettings(RoutingMode.TunnelAll, false, 2080, 9090, "x",
            dir, dir, [entry.Tag], entry.Tag, "info", lines, [], "", 0, new Dictionary<string, ServiceRoute>(), new Dictionary<string, ServiceRoute>(), [], []));
        var rule = JsonNode.Parse(config.Text)!["route"]!["rules"]!.AsArray().Single(r => r!["ip_cidr"] != null)!;
        Assert.Equal(rules.Ips, rule["ip_cidr"]!.AsArray().Select(x => (string)x!));
        Assert.Equal(rules.Domains, rule["domain_suffix"]!.AsArray().Select(x => (string)x!));
    }

    [Fact]
    public void SearchNarrowsByTitleOrDomain()
    {
        Assert.True(ServiceLabels.Matches(Item("youtube"), "GOOGLEVIDEO"));
        Assert.False(ServiceLabels.Matches(Item("yandex"), "tube"));
    }
}
