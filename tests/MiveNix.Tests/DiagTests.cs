using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Storage;
using Xunit;
using static MiveNix.Tests.SubscriptionStandIn;

namespace MiveNix.Tests;

/// <summary>
/// DiagCenter reads sources.json beside the program, here the test's own folder, so the tests that
/// write it live in this one class and run one after another; they run alone (the window's collection), as the
/// supervisor's tests switch the shared AppLog to their own folder. The test project's own copy (the recon tests' address
/// map) is put back after each test.
/// </summary>
[Collection(nameof(MainFormTests))]
public sealed class DiagTests : IDisposable
{
    static readonly string Own = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sources.json"));
    readonly string _data = Path.Combine(Path.GetTempPath(), "mivenix-diag-" + Guid.NewGuid().ToString("N"));
    readonly string _sources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sources.json");
    Process? _standIn;

    public void Dispose()
    {
        if (_standIn is { HasExited: false }) _standIn.Kill();
        File.WriteAllText(_sources, Own);
        Directory.Delete(_data, true);
    }

    [Fact]
    public void SubscriptionLinksAndKeysDoNotReachTheBundle()
    {
        const string sub = "https://sub.example.net/s/Tok3nSecret";
        const string uuid = "0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0";
        var store = new SettingsStore(_data);
        store.Update(s => s.SubscriptionUrl = sub);
        File.WriteAllText(_sources, "{\"reportUrl\": \"\"}");
        var diag = new DiagCenter(_data, store, "test", "1.0", _ => { });
        AppLog.Init(Path.Combine(_data, "logs"));
        AppLog.I("test", $"подписка {sub} загружена, вход vless://{uuid}@1.2.3.4:443?pbk=PubKeyAbc#x");

        var zip = DiagnosticsBundle.Create(Path.Combine(_data, "diagnostics"), "текст отчёта для " + sub,
            Directory.GetFiles(Path.Combine(_data, "logs")), "T", diag.Redact);

        using var archive = ZipFile.OpenRead(zip);
        var texts = archive.Entries.ToDictionary(e => e.Name, e => new StreamReader(e.Open()).ReadToEnd());
        Assert.Contains("текст отчёта для", texts["diagnostics.txt"]);
        Assert.Contains("загружена", texts["app.log"]);
        foreach (var text in texts.Values)
        {
            Assert.DoesNotContain("Tok3nSecret", text);
            Assert.DoesNotContain(uuid, text);
            Assert.DoesNotContain("PubKeyAbc", text);
        }
        // Without a report endpoint nothing is sent or queued.
        Assert.False(diag.Enabled);
        Assert.False(diag.Report(DiagKind.User, "текст", true));
    }

    [Fact]
    public void QueuedReportsReachTheEndpointAndLeaveTheQueue()
    {
        var server = Path.Combine(_data, "server");
        int port = FreePort();
        _standIn = Start(server, port, FreePort());
        File.WriteAllText(_sources, $"{{\"reportUrl\": \"http://127.0.0.1:{port}/report\"}}");
        var diag = new DiagCenter(_data, new SettingsStore(_data), "test", "1.0", _ => { });
        var zip = DiagnosticsBundle.Create(Path.Combine(_data, "diagnostics"), "архив", [], "T", diag.Redact);

        Assert.True(diag.Report(DiagKind.Broken, "у меня не работает", true));
        Assert.True(diag.ReportArchive(zip));

        var queue = new DiagQueue(Path.Combine(_data, "diag-queue"));
        var reports = Path.Combine(server, "reports");
        for (var i = 0; i < 300 && (queue.Pending().Count > 0 || !Directory.Exists(reports) || Directory.GetFiles(reports).Length < 2); i++)
        {
            Thread.Sleep(100);
            // The stand-in may still be starting when the first round goes; a failed round keeps the files.
            if (i % 30 == 29) diag.FlushSoon();
        }
        Assert.Empty(queue.Pending());
        var stored = Directory.GetFiles(reports);
        Assert.Contains(stored, f => Path.GetFileName(f).StartsWith("broken_") && File.ReadAllText(f).Contains("у меня не работает"));
        Assert.Contains(stored, f => Path.GetFileName(f).StartsWith("user_") && File.ReadAllBytes(f).SequenceEqual(File.ReadAllBytes(zip)));
    }

}
