using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Recon;
using Xunit;
using static MiveNix.Tests.SubscriptionStandIn;

namespace MiveNix.Tests;

/// <summary>
/// Recon runs on the stand-in server (stubs/server/standin.py): the "Russian" sites, the foreign
/// sites, our server and its ports are all 127.0.0.1 ports that the test opens or leaves closed.
/// </summary>
public sealed class ReconTests : IDisposable
{
    readonly string _data = Path.Combine(Path.GetTempPath(), "mivenix-recon-" + Guid.NewGuid().ToString("N"));
    readonly int _https = FreePort();
    readonly Process _standIn;

    public ReconTests()
    {
        var server = Path.Combine(_data, "server");
        Directory.CreateDirectory(Path.Combine(server, "update"));
        File.WriteAllBytes(Path.Combine(server, "update", "blob"), new byte[ReconPlan.DataBytes]);
        _standIn = Start(server, FreePort(), _https);
        for (var i = 0; i < 100 && !Accepts(_https); i++) Thread.Sleep(100);
    }

    public void Dispose()
    {
        if (!_standIn.HasExited) _standIn.Kill();
        Directory.Delete(_data, true);
    }

    [Fact]
    public void EverythingAnsweringIsNormalAndTheRunIsRemembered()
    {
        var progress = new List<ReconProgress>();
        IReadOnlyList<IPAddress>? icmpOpened = null;
        var outcome = ReconRunner.Run(Input(_https), progress.Add, default, false,
            to => { icmpOpened = to; return null; }, _data);

        Assert.Equal(NetMode.Normal, outcome.Verdict.Mode);
        // Every group ends filled in, and the last progress counts every probe as done.
        Assert.DoesNotContain(outcome.Groups, g => g.State is CheckState.Waiting or CheckState.Running);
        Assert.Equal(progress[progress.Count - 1].Total, progress[progress.Count - 1].Done);
        Assert.Contains("Данные после рукопожатия: идут — наш сервер в РФ", outcome.Verdict.Lines);
        Assert.Contains("Пинг наш сервер в РФ, ICMP: ~", outcome.Report);
        Assert.Contains("Пинг DNS Google 8.8.8.8, ICMP: ~", outcome.Report);   // answered here, through sources.json
        Assert.Equal(new[] { IPAddress.Loopback }, icmpOpened);

        Assert.Empty(ReconRunner.History(_data));
        ReconRunner.Remember(_data, outcome);
        var run = Assert.Single(ReconRunner.History(_data));
        Assert.Contains("Чебоксары, Ростелеком: обычный интернет", run.Summary);
    }

    [Fact]
    public void OnlyRussianSitesAnsweringIsWhitelist()
    {
        var outcome = ReconRunner.Run(Input(FreePort()), _ => { }, default, false, _ => null, _data);

        Assert.Equal(NetMode.Whitelist, outcome.Verdict.Mode);
        Assert.Contains(outcome.Groups, g => g.Id == nameof(ReconGroup.Foreign) && g.State == CheckState.Failed);
        // A port that answers with a reset shows the server is there, it is not silence.
        var closed = outcome.Verdict.Lines.Single(l => l.StartsWith("Порты нашего сервера"));
        Assert.Contains("отказ (сервер виден)", closed);
        Assert.DoesNotContain(outcome.Verdict.Lines, l => l.Contains("отрезан по адресу"));
    }

    ReconInput Input(int foreignPort)
    {
        // The address the plan names goes to this machine (the test's sources.json), never out.
        Assert.Equal(IPAddress.Loopback, DirectNet.Find().Map(IPAddress.Parse("8.8.8.8")));
        var closed = FreePort();
        return new ReconInput("Чебоксары, Ростелеком", false, "тест", [
            new(ReconGroup.Ru, "ya.ru", "127.0.0.1", _https, "ya.ru"),
            new(ReconGroup.Ru, "vk.com", "127.0.0.1", _https, "vk.com"),
            new(ReconGroup.Foreign, "google.com", "127.0.0.1", foreignPort, "google.com"),
            new(ReconGroup.Foreign, "github.com", "127.0.0.1", foreignPort, "github.com"),
            new(ReconGroup.Ping, "наш сервер в РФ, ICMP", "127.0.0.1", _https, null, ProbeKind.PingIcmp, Samples: 3),
            new(ReconGroup.Ping, "DNS Google 8.8.8.8, ICMP", "8.8.8.8", 443, null, ProbeKind.PingIcmp, Samples: 3),
            new(ReconGroup.Data, "наш сервер в РФ", "127.0.0.1", _https, null, ProbeKind.Download, "/update/blob", ReconPlan.DataBytes),
            new(ReconGroup.Ports, $"порт {_https}", "127.0.0.1", _https, null, ProbeKind.Tcp),
            new(ReconGroup.Ports, $"порт {closed}", "127.0.0.1", closed, null, ProbeKind.Tcp),
        ]);
    }

    static bool Accepts(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException) { return false; }
    }

}
