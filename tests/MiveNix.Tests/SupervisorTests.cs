using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using MiveNix.Core;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Platform;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;
using MiveNix.Core.Subscription;
using Xunit;

namespace MiveNix.Tests;

/// <summary>
/// The internet hosts the program probes (www.gstatic.com, api.ipify.org) answered by stubs/server/standin.py
/// on 127.0.0.1:443, the names and its test authority made to work by stubs/server/trust.sh (as its header says).
/// </summary>
public sealed class InternetStandIn : IDisposable
{
    readonly Process? _process;

    public InternetStandIn()
    {
        if (Answers()) return;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MiveNix.sln"))) root = Path.GetDirectoryName(root)!;
        var data = Path.Combine(Path.GetTempPath(), "mivenix-internet");
        using (var trust = Process.Start(new ProcessStartInfo("sh", $"\"{Path.Combine(root, "stubs", "server", "trust.sh")}\" \"{data}\"") { UseShellExecute = false })!)
            trust.WaitForExit();
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var http = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        _process = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(root, "stubs", "server", "standin.py")}\" --data \"{data}\" --http-port {http} --https-port 443")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        for (var i = 0; i < 50 && !Answers(); i++) Thread.Sleep(200);
    }

    static bool Answers()
    {
        try
        {
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };
            return http.GetAsync("https://www.gstatic.com/generate_204").Result.StatusCode == HttpStatusCode.NoContent;
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        try { _process?.Kill(); } catch (InvalidOperationException) { }
    }
}

public sealed class SupervisorTests(SubscriptionStandIn subs, InternetStandIn internet)
    : IClassFixture<SubscriptionStandIn>, IClassFixture<InternetStandIn>, IDisposable
{
    readonly List<TcpListener> _servers = [];
    readonly List<ServiceStatus> _seen = [];
    Supervisor? _supervisor;
    string _data = "";

    /// <summary>An entry's server: accepts and closes, which is all the core stand-in asks of it.</summary>
    TcpListener Server()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        _servers.Add(server);
        _ = Task.Run(async () =>
        {
            try { while (true) (await server.AcceptTcpClientAsync()).Close(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        });
        return server;
    }

    async Task<(Supervisor, SettingsStore)> Make(string subscription)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MiveNix.sln"))) root = Path.GetDirectoryName(root)!;
        var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mivenix-sup-" + Guid.NewGuid().ToString("N"))).FullName;
        _data = data;
        var store = new SettingsStore(data);
        store.Update(s => { s.TunMode = false; s.ManageSystemProxy = true; s.LeakGuard = false; s.Engine = CoreKind.SingBox; });
        var repository = new SubscriptionRepository(store, new Sources(), "1.0-test", false);
        var url = subs.Serve("s" + Guid.NewGuid().ToString("N"), subscription);
        if (subscription.Length > 0) await repository.RefreshAsync(url, CancellationToken.None, true);
        else store.Update(s => s.SubscriptionUrl = url);
        var supervisor = _supervisor = new Supervisor(store, repository, new Sources(),
            new SupervisorPaths(Path.Combine(root, "stubs", "singbox", "sing-box"), "", data, Path.Combine(root, "MiveNix.Win7", "rulesets")));
        supervisor.StatusChanged += s => { lock (_seen) _seen.Add(s); };
        return (supervisor, store);
    }

    static async Task Until(Func<bool> done, int seconds)
    {
        var waited = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(waited.Elapsed.TotalSeconds < seconds, "timed out");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task ConnectsOnThePlannersEntryThroughTheSystemProxyAndDisconnectRestoresIt()
    {
        var (a, b) = (Server(), Server());
        var (supervisor, store) = await Make($"trojan://pw@127.0.0.1:{((IPEndPoint)a.LocalEndpoint).Port}#A\ntrojan://pw@127.0.0.1:{((IPEndPoint)b.LocalEndpoint).Port}#B\n");
        // The user's own proxy is another local one, on a port of its own.
        var own = new SystemProxy.Snapshot(true, "127.0.0.1:3128", "intranet.local");
        SystemProxy.Restore(own);
        var traffic = new List<TrafficSample>();
        supervisor.TrafficChanged += t => { lock (traffic) traffic.Add(t); };

        supervisor.Start();
        await Until(() => supervisor.Status is ServiceStatus.Connected or ServiceStatus.Failed, 30);

        var planned = MiveNix.Core.Planner.EntryPlanner.Order(store.Current.Profile!.Entries, null, 0)[0].Tag;
        Assert.IsType<ServiceStatus.Connecting>(_seen[0]);
        Assert.Equal(new ServiceStatus.Connected(planned), supervisor.Status);
        Assert.Equal($"127.0.0.1:{supervisor.MixedPort}", SystemProxy.Read().Server);
        Assert.True(SystemProxy.PointsTo(supervisor.MixedPort));

        using (var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("127.0.0.1", supervisor.MixedPort) }))
            Assert.Equal("Яндекс", System.Text.RegularExpressions.Regex.Match(await http.GetStringAsync("https://ya.ru/"), "<title>(.*)</title>").Groups[1].Value);
        await Until(() => { lock (traffic) return traffic.Any(t => t.DownBps > 0); }, 5);

        await supervisor.DisconnectAsync();
        Assert.IsType<ServiceStatus.Off>(supervisor.Status);
        Assert.Equal(own, SystemProxy.Read());
        Assert.False(store.Current.IntendedOn);
    }

    [Fact]
    public async Task SwitchesAwayFromAPinnedEntryWhoseServerStopsAnsweringAndUnpinsIt()
    {
        var (a, b) = (Server(), Server());
        var (supervisor, store) = await Make($"trojan://pw@127.0.0.1:{((IPEndPoint)a.LocalEndpoint).Port}#A\ntrojan://pw@127.0.0.1:{((IPEndPoint)b.LocalEndpoint).Port}#B\n");
        var entries = store.Current.Profile!.Entries;
        supervisor.Start();
        await Until(() => supervisor.Status is ServiceStatus.Connected or ServiceStatus.Failed, 30);
        Assert.Equal(new ServiceStatus.Connected(entries[0].Tag), supervisor.Status);
        await supervisor.SelectEntryAsync(entries[0].Tag);
        Assert.Equal(entries[0].Tag, supervisor.PinnedEntryTag);

        a.Stop();
        await Until(() => supervisor.Status is ServiceStatus.Connected c && c.EntryTag == entries[1].Tag, 40);

        lock (_seen) Assert.Contains(_seen, s => s is ServiceStatus.Reconnecting);
        Assert.Null(supervisor.PinnedEntryTag);
        Assert.Equal(entries[1].Tag, supervisor.Groups.Single(g => g.IsPrimary).SelectedTag);
    }

    [Fact]
    public async Task ServiceChoicesRouteInRussiaDirectAndAreKeptButNotAppliedInTunnelAll()
    {
        var a = Server();
        var (supervisor, store) = await Make($"trojan://pw@127.0.0.1:{((IPEndPoint)a.LocalEndpoint).Port}#A\n");
        store.Update(s => { s.TunMode = true; s.CustomDirect = ["example.org"]; });
        JsonNode Config() => JsonNode.Parse(File.ReadAllText(Path.Combine(_data, SingBoxEngine.ConfigFile)))!;
        JsonArray Rules() => Config()["route"]!["rules"]!.AsArray();
        bool Has(JsonNode? rule, string domain) => rule?["domain_suffix"]?.AsArray().Any(d => (string?)d == domain) == true;
        string? To(string domain) => (string?)Rules().FirstOrDefault(r => Has(r, domain))?["outbound"];
        // TUN: names resolve at the remote server through the proxy group; what goes direct, at the system resolver.
        void DnsFollows(bool ru)
        {
            var dns = Config()["dns"]!;
            var remote = dns["servers"]!.AsArray().Single(x => (string?)x!["tag"] == "remote")!;
            Assert.Equal(("1.1.1.1", "proxy", "remote"), ((string?)remote["server"], (string?)remote["detour"], (string?)dns["final"]));
            var local = dns["rules"]!.AsArray().Where(r => (string?)r!["server"] == "local").ToList();
            Assert.Equal((ru, ru, true), (local.Any(r => r!["rule_set"] != null), local.Any(r => Has(r, "youtube.com")), local.Any(r => Has(r, "example.org"))));
        }
        supervisor.Start();
        await Until(() => supervisor.Status is ServiceStatus.Connected or ServiceStatus.Failed, 30);

        // As the Services page does: each choice is stored and the running core gets the new rules.
        await supervisor.SetServiceChoiceAsync("youtube", ServiceRoute.Direct);
        await supervisor.SetServiceChoiceAsync("yandex", ServiceRoute.Vpn);
        Assert.Equal(("direct", "proxy"), (To("youtube.com"), To("yandex.ru")));
        Assert.Contains(Rules(), r => r!["process_name"] != null);
        DnsFollows(ru: true);

        // As «Маршрутизация» does: the mode is stored, then the core restarts.
        store.Update(s => s.RoutingMode = RoutingMode.TunnelAll);
        await supervisor.StopAsync(userIntent: true);
        supervisor.Start();
        await Until(() => supervisor.Status is ServiceStatus.Connected or ServiceStatus.Failed, 30);
        Assert.Equal((null, null), (To("youtube.com"), To("yandex.ru")));
        Assert.DoesNotContain(Rules(), r => r!["process_name"] != null);
        DnsFollows(ru: false);
        Assert.Equal(2, store.Current.ServiceChoices.Count);
    }

    [Fact]
    public async Task TheDiagnosisSwitchOffADeadEntryBecomesTheSupervisorsEntry()
    {
        var (a, b) = (Server(), Server());
        var (supervisor, store) = await Make($"trojan://pw@127.0.0.1:{((IPEndPoint)a.LocalEndpoint).Port}#A\ntrojan://pw@127.0.0.1:{((IPEndPoint)b.LocalEndpoint).Port}#B\n");
        var entries = store.Current.Profile!.Entries;
        supervisor.Start();
        await Until(() => supervisor.Status is ServiceStatus.Connected or ServiceStatus.Failed, 30);
        Assert.Equal(entries[0].Tag, supervisor.CurrentEntryTag);

        a.Stop();
        var d = await supervisor.DiagnoseAsync(null, CancellationToken.None);

        Assert.Contains(d.Done, x => x.Contains("«B»"));
        Assert.Equal(entries[1].Tag, supervisor.CurrentEntryTag);
    }

    [Fact]
    public async Task ACancelledDiagnosisStopsCatchingTheCoresLog()
    {
        var (supervisor, _) = await Make("");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => supervisor.DiagnoseAsync(null, new CancellationToken(true)));
        Assert.Contains(AppLog.Tail(5), l => l.Contains("ядро за время диагностики"));
    }

    [Fact]
    public async Task MeasuringWhileTheVpnStartsLeavesTheSessionUp()
    {
        var (a, b) = (Server(), Server());
        var (supervisor, _) = await Make($"trojan://pw@127.0.0.1:{((IPEndPoint)a.LocalEndpoint).Port}#A\ntrojan://pw@127.0.0.1:{((IPEndPoint)b.LocalEndpoint).Port}#B\n");
        supervisor.Start();
        var pings = await supervisor.MeasureServersAsync();
        await Until(() => supervisor.Status is ServiceStatus.Connected or ServiceStatus.Failed, 30);

        Assert.IsType<ServiceStatus.Connected>(supervisor.Status);
        Assert.True(supervisor.CurrentEngine!.Process.IsRunning);
        Assert.All(pings.Values, ms => Assert.True(ms > 0));
    }

    [Fact]
    public void ALocalSystemProxyNothingListensOnIsNoOtherVpn()
    {
        var other = Server();
        SystemProxy.Restore(new SystemProxy.Snapshot(true, $"127.0.0.1:{((IPEndPoint)other.LocalEndpoint).Port}", ""));
        Assert.Contains(ForeignVpn.Scan(0, 0), f => f.Kind == ForeignKind.Proxy);

        other.Stop();
        Assert.DoesNotContain(ForeignVpn.Scan(0, 0), f => f.Kind == ForeignKind.Proxy);
    }

    [Fact]
    public async Task WithNoEntriesAtAllFailedSaysSo()
    {
        // The subscription server has nothing at this link and nothing is saved.
        var (supervisor, _) = await Make("");
        supervisor.Start();
        await Until(() => !supervisor.IsRunning, 30);
        Assert.Equal(new ServiceStatus.Failed("Нет ни одного входа"), supervisor.Status);
    }

    public void Dispose()
    {
        _supervisor?.StopAsync().Wait();
        foreach (var server in _servers) server.Stop();
    }
}
