using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Forms;
using MiveNix.Core.Storage;
using MiveNix.Core.Subscription;
using MiveNix.Win7;
using Xunit;

namespace MiveNix.Tests;

// The window sets the shared theme: it runs alone, not beside the toolkit's theme test.
[CollectionDefinition(nameof(MainFormTests), DisableParallelization = true)]
public class MainFormCollection { }

[Collection(nameof(MainFormTests))]
public class MainFormTests(SubscriptionStandIn subs, InternetStandIn internet) : IClassFixture<SubscriptionStandIn>, IClassFixture<InternetStandIn>
{
    // Program.DataDir is read once from LocalApplicationData, which Mono takes from XDG_DATA_HOME:
    // it points at a temporary folder before the test touches Program.
    static MainFormTests() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "mivenix-tests-" + Guid.NewGuid().ToString("N")));

    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    static IEnumerable<string> Shown(Control root) => All(root).SelectMany(c => new[] { c.Text, c.AccessibleName ?? "" });

    static List<string> Open()
    {
        using var form = new MainForm(false, null, []);
        return Shown(form).ToList();
    }

    /// <summary>Runs what the window posts in Until, on the test's thread: Mono's WinForms context posts to the first thread with a control.</summary>
    sealed class Posted : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new();
        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
        public void Run() { while (_queue.TryDequeue(out var p)) p.Item1(p.Item2); }
    }

    static readonly Posted Window = new();

    /// <summary>The data folder with no settings, or only those given.</summary>
    static void Fresh(Action<AppSettings>? settings = null)
    {
        Directory.CreateDirectory(Program.DataDir);
        File.Delete(Path.Combine(Program.DataDir, "settings.json"));
        if (settings != null) new SettingsStore(Program.DataDir).Update(settings);
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(Window);
    }

    static void Until(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Window.Run();
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Presses the control of that text or name, as Enter on it does.</summary>
    static void Press(Control root, string name) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(All(root).First(c => c.Text == name || c.AccessibleName == name), [EventArgs.Empty]);

    [Fact]
    public void WithoutASubscriptionTheWindowOpensOnSetupAndWithOneOnHome()
    {
        Assert.StartsWith(Path.GetTempPath(), Program.DataDir);
        Fresh();

        var first = Open();
        Assert.Contains("Добавьте подписку", first);
        Assert.DoesNotContain("Подключить", first);

        new SettingsStore(Program.DataDir).Update(s => s.SubscriptionUrl = "http://127.0.0.1:9/sub/demo");
        var next = Open();
        Assert.Contains("Подключить", next);
        Assert.DoesNotContain("Добавьте подписку", next);
    }

    [Fact]
    public void AnImportLinkAtStartStoresTheSubscriptionAndMakesItActive()
    {
        var url = subs.Serve("start", "trojan://pw@127.0.0.1:10444#A\n");
        Fresh();
        using var form = new MainForm(false, "mivenix://import?url=" + Uri.EscapeDataString(url), []);
        Until(() => Shown(form).Contains("Подключить"));
        Assert.Equal(url, SubscriptionProfiles.Active(new SettingsStore(Program.DataDir).Current)?.Url);
    }

    [Fact]
    public void TheCheckShowsTheExternalAddressAndTheRussianSiteThroughTheCore()
    {
        // The entry's server is the stand-in's own port: the core stand-in only asks it to answer.
        var url = subs.Serve("check", "");
        subs.Serve("check", $"trojan://pw@127.0.0.1:{new Uri(url).Port}#A\n");
        Fresh(s => s.TesterMode = true);    // the core logs each connection it makes
        using var form = new MainForm(false, url, []);
        Until(() => Shown(form).Contains("Подключить"));
        Press(form, "Подключить");
        try
        {
            Until(() => Shown(form).Contains("Защищено"), 60);
            Press(form, "Проверить");
            Until(() => Shown(form).Any(t => t.StartsWith("Заграница: ")));
            Assert.Matches(@"^Заграница: внешний адрес 127\.0\.0\.1, \d+ мс\nРоссия \(ya\.ru\): HTTP 200, \d+ мс$", Shown(form).First(t => t.StartsWith("Заграница: ")));
            // Only the check asks ya.ru for anything (api.ipify.org is the supervisor's probe too).
            using var log = new StreamReader(new FileStream(Path.Combine(Program.DataDir, "logs", "core.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            Assert.Contains("outbound connection to ya.ru:443", log.ReadToEnd());
        }
        finally
        {
            Press(form, "Отключить");
            Until(() => Shown(form).Contains("Не защищено"));
        }
    }

    [Fact]
    public void CopyingTheAboutCardPutsItsLinesOnTheClipboard()
    {
        Fresh(s => s.SubscriptionUrl = "http://127.0.0.1:9/sub/demo");
        using var form = new MainForm(false, null, []);
        Press(form, "Настройки");
        Press(form, "Скопировать сведения");
        var lines = Clipboard.GetText().Split([Environment.NewLine], StringSplitOptions.None);
        Assert.Equal(["Программа", "Ядро", "Windows", "Разрядность", ".NET Framework", "Права администратора"], lines.Select(l => l.Split(':')[0]));
        Assert.Equal($"Программа: MiveNix {Program.Version} для Windows 7", lines[0]);
        Assert.StartsWith("Ядро: sing-box 1.12.0", lines[1]);
    }
}
