using System.Net;
using System.Net.Sockets;
using MiveNix.Core;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;
using MiveNix.Core.Subscription;
using Xunit;

namespace MiveNix.Tests;

/// <summary>The diagnosis against the stand-ins: the internet and subscription server (standin.py), the sing-box core.</summary>
public class DiagnosisTests(SubscriptionStandIn server) : IClassFixture<SubscriptionStandIn>
{
    // "localhost" is a name, not a private address: through the core's proxy it goes by the selected entry.
    string Probe => server.Serve("probe", "ok").Replace("127.0.0.1", "localhost");

    /// <summary>Three distinct free ports: all are held until all are found.</summary>
    static int[] FreePorts()
    {
        var held = Enumerable.Range(0, 3).Select(_ => new TcpListener(IPAddress.Loopback, 0)).ToList();
        held.ForEach(l => l.Start());
        var ports = held.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
        held.ForEach(l => l.Stop());
        return ports;
    }

    /// <summary>Starts the sing-box stand-in on the entries (name, server port), the first selected, like a running VPN.</summary>
    async Task<(SingBoxEngine Core, DiagnosisDeps Deps)> VpnOn(string subState, string subUrl, int[] ports, params (string Name, int Port)[] entries)
    {
        var settings = new AppSettings
        {
            SensitiveAi = true,
            CachedBody = string.Join("\n", entries.Select(e => $"trojan://pw@127.0.0.1:{e.Port}?sni=localhost#{e.Name}")),
        };
        var list = settings.Profile!.Entries;
        var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mivenix-diag-" + Guid.NewGuid().ToString("N"))).FullName;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MiveNix.sln"))) root = Path.GetDirectoryName(root)!;
        var core = new SingBoxEngine(Path.Combine(root, "stubs", "singbox", "sing-box"), data, null);
        var mixed = ports[1];
        await core.StartAsync(core.Build(list, new EngineSettings(RoutingMode.TunnelAll, false, mixed, ports[2], "secret", data, "",
            [.. list.Select(e => e.Tag)], list[0].Tag, "info", [], [], "", 0,
            new Dictionary<string, ServiceRoute>(), new Dictionary<string, ServiceRoute>(), [], [])), CancellationToken.None);
        return (core, new DiagnosisDeps
        {
            DataDir = data, Port = mixed, IsRunning = true, Settings = settings, EffectiveKind = CoreKind.SingBox,
            SubState = subState, SubUrl = subUrl, ProbeUrl = Probe,
        });
    }

    [Fact]
    public async Task VpnOffSaysSoAndOffersToConnect()
    {
        var deps = new DiagnosisDeps { DataDir = Path.GetTempPath(), Port = FreePorts()[0], ProbeUrl = Probe };
        var reported = new List<DiagnosisCheck>();
        var d = await DiagnosisEngine.RunAsync(deps, new SyncProgress(reported.Add), CancellationToken.None);

        Assert.Equal(DiagnosisSeverity.Warning, d.Severity);
        Assert.StartsWith("VPN выключен", d.Headline);
        Assert.Contains(d.Todo, t => t.Action == DiagnosisAction.Reconnect);
        Assert.Equal(DiagnosisEngine.Plan.Select(c => c.Id), d.Checks.Select(c => c.Id));
        Assert.Equal(CheckState.Ok, d.Checks.Single(c => c.Id == "direct").State);
        Assert.Equal(CheckState.Waiting, d.Checks.Single(c => c.Id == "tunnel").State);
        Assert.Contains(reported, c => c.Id == "direct" && c.State == CheckState.Running);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DiagnosisEngine.RunAsync(deps, null, new CancellationToken(true)));
    }

    [Fact]
    public async Task FailedSubscriptionAdvisesRefreshing()
    {
        var ports = FreePorts();
        var (core, deps) = await VpnOn(SubState.Failed, server.Serve("sub", "x").Replace("/sub/sub", "/sub/missing"), ports, ("Мёртвый", ports[0]));
        try
        {
            var d = await DiagnosisEngine.RunAsync(deps, null, CancellationToken.None);

            Assert.Equal(DiagnosisSeverity.Fail, d.Severity);
            Assert.Equal(DiagnosisAction.RefreshSubscription, d.Todo[0].Action);
            Assert.Equal(CheckState.Failed, d.Checks.Single(c => c.Id == "subscription").State);
            Assert.Equal(CheckState.Failed, d.Checks.Single(c => c.Id == "entries").State);
        }
        finally { core.Stop(); }
    }

    sealed class SyncProgress(Action<DiagnosisCheck> report) : IProgress<DiagnosisCheck>
    {
        public void Report(DiagnosisCheck value) => report(value);
    }
}
