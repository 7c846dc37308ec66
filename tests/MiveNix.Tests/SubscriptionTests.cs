using System.Diagnostics;
using System.Net.Sockets;
using MiveNix.Core;
using MiveNix.Core.Storage;
using MiveNix.Core.Subscription;
using Xunit;

namespace MiveNix.Tests;

/// <summary>The subscription server stand-in (stubs/server/standin.py) on free local ports, serving a temp folder.</summary>
public sealed class SubscriptionStandIn : IDisposable
{
    public readonly string Data = Path.Combine(Path.GetTempPath(), "mivenix-sub-" + Guid.NewGuid().ToString("N"));
    readonly Process _process;
    readonly int _port = FreePort(), _httpsPort = FreePort();

    public SubscriptionStandIn()
    {
        _process = Start(Data, _port, _httpsPort);
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", _port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("stand-in did not start");
    }

    /// <summary>Puts a subscription at /sub/name and returns its link.</summary>
    public string Serve(string name, string body, params string[] headers)
    {
        File.WriteAllText(Path.Combine(Data, "sub", name), body);
        File.WriteAllLines(Path.Combine(Data, "sub", name + ".headers"), headers);
        return $"http://127.0.0.1:{_port}/sub/{name}";
    }

    public string Https(string name) => $"https://127.0.0.1:{_httpsPort}/sub/{name}";

    /// <summary>Starts stubs/server/standin.py serving <paramref name="data"/> on the two ports.</summary>
    public static Process Start(string data, int httpPort, int httpsPort)
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MiveNix.sln"))) root = Path.GetDirectoryName(root)!;
        return Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(root, "stubs", "server", "standin.py")}\" --data \"{data}\" --http-port {httpPort} --https-port {httpsPort}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
    }

    public static int FreePort()
    {
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        try { _process.Kill(); } catch (InvalidOperationException) { }
        Directory.Delete(Data, true);
    }
}

public class SubscriptionTests(SubscriptionStandIn server) : IClassFixture<SubscriptionStandIn>
{
    const string Links = "vless://11c98341-5dce-4352-ae53-d7e592bba624@127.0.0.1:10443?security=reality&pbk=KEY&sni=ya.ru#A\n"
                       + "trojan://pw@127.0.0.1:10444?sni=localhost#B\n";

    static (SettingsStore, SubscriptionRepository) Repository(bool allowInsecure = false)
    {
        var store = new SettingsStore(Path.Combine(Path.GetTempPath(), "mivenix-store-" + Guid.NewGuid().ToString("N")));
        return (store, new SubscriptionRepository(store, new Sources(), "1.0-test", allowInsecure));
    }

    [Fact]
    public async Task AllowInsecureAcceptsAnUntrustedCertificate()
    {
        // The stand-in's https port carries a certificate from its own test authority, which nothing here trusts.
        server.Serve("tls", Links);
        var url = server.Https("tls");
        await Assert.ThrowsAsync<SubscriptionFetchException>(() => Repository().Item2.RefreshAsync(url, CancellationToken.None, true));
        Assert.Equal(2, (await Repository(true).Item2.RefreshAsync(url, CancellationToken.None, true)).Entries.Count);
    }

    [Fact]
    public async Task ImportKeepsFirstActiveAndFailuresLeaveProfilesAsTheyWere()
    {
        var (store, repo) = Repository();
        var first = server.Serve("first", Links,
            "profile-title: Моя подписка",
            "subscription-userinfo: upload=0; download=0; total=0; expire=1000000000");
        var second = server.Serve("second", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Links)));

        var profile = await repo.RefreshAsync(first, CancellationToken.None, false);
        Assert.Equal(2, profile.Entries.Count);
        await repo.RefreshAsync(second, CancellationToken.None, false);

        var s = store.Current;
        var active = SubscriptionProfiles.Active(s)!;
        Assert.Equal((first, "Моя подписка"), (active.Url, active.DisplayName));
        Assert.Equal((first, 2), (repo.Current.SubUrl, s.Profile!.Entries.Count));
        Assert.True(active.Parse()!.Info!.IsExpired(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        Assert.Equal("127.0.0.1", s.Profiles[1].DisplayName);
        // Rounds with no entry answering outlive a refresh that brings the same entries.
        store.Update(x => x.EditHealth(active.Id, h => h.FailedRounds = SubscriptionHealth.DeadAfterRounds));
        await repo.RefreshAsync(first, CancellationToken.None, false);
        Assert.True(store.Current.IsDead(active));

        var missing = await Assert.ThrowsAsync<SubscriptionFetchException>(() =>
            repo.RefreshAsync(first.Replace("first", "nothing"), CancellationToken.None, true));
        Assert.Contains("404", missing.Message);

        server.Serve("first", "");
        var empty = await Assert.ThrowsAsync<SubscriptionFetchException>(() => repo.RefreshAsync(first, CancellationToken.None, false));
        s = store.Current;
        Assert.Equal(2, s.Profiles.Count);
        Assert.Equal(2, s.Profile!.Entries.Count);
        Assert.Equal((1, empty.Message), (s.HealthOf(active.Id).FetchFailures, s.LastError));
    }

    [Fact]
    public async Task FourthSubscriptionIsRefused()
    {
        var (store, repo) = Repository();
        for (var i = 1; i <= 3; i++)
            await repo.RefreshAsync(server.Serve("n" + i, Links), CancellationToken.None, true);

        var fourth = server.Serve("n4", Links);
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => repo.RefreshAsync(fourth, CancellationToken.None, true));
        Assert.Contains("не больше трёх", e.Message);
        Assert.Equal(3, store.Current.Profiles.Count);
        Assert.Null(SubscriptionProfiles.ByUrl(store.Current, fourth));
        Assert.EndsWith("/sub/n3", store.Current.SubscriptionUrl);
    }

    [Fact]
    public void RemoveAndActivateMoveTheActiveProfile()
    {
        var s = new AppSettings();
        foreach (var id in new[] { "a", "b", "c" })
            s.Profiles.Add(new SubscriptionProfileRecord { Id = id, Url = "http://x/" + id, Body = Links });
        SubscriptionProfiles.Activate(s, "b");
        Assert.Equal(("b", "http://x/b"), (SubscriptionProfiles.Active(s)!.Id, s.SubscriptionUrl));

        SubscriptionProfiles.Remove(s, "b");
        Assert.Equal(("a", "http://x/a", 2), (SubscriptionProfiles.Active(s)!.Id, s.SubscriptionUrl, s.Profile!.Entries.Count));
        SubscriptionProfiles.Remove(s, "a");
        SubscriptionProfiles.Remove(s, "c");
        Assert.Null(SubscriptionProfiles.Active(s));
        Assert.False(s.HasSubscription);
    }

    [Fact]
    public void ParserReadsTrafficAndExpiryHeaders()
    {
        const long now = 1_700_000_000;
        var p = SubscriptionParser.Parse(Links, new()
        {
            ["Subscription-Userinfo"] = "upload=1073741824; download=4294967296; total=10737418240; expire=" + (now + 36 * 3600),
            ["content-disposition"] = "attachment; filename=\"ivan\"",
            ["profile-title"] = "base64:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Моя подписка")),
        }, 0)!;
        var info = p.Info!;
        Assert.Equal(("ivan", "Моя подписка"), (p.Login, p.Title));
        Assert.Equal((false, 5368709120L), (info.IsUnlimited, info.RemainingBytes));
        Assert.Equal((false, 2L), (info.IsExpired(now), info.DaysLeft(now)));
        Assert.Equal((true, 0L), (info.IsExpired(now + 36 * 3600), info.DaysLeft(now + 36 * 3600)));

        var unlimited = SubscriptionParser.Parse(Links, new() { ["subscription-userinfo"] = "upload=5; download=5; total=0; expire=0" }, 0)!.Info!;
        Assert.Equal((true, false, (long?)null), (unlimited.IsUnlimited, unlimited.HasExpiry, unlimited.DaysLeft(now)));
    }
}
