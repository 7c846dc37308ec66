using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiveNix.Core.Storage;
using MiveNix.Win7;
using Xunit;

namespace MiveNix.Tests;

// The window sets the shared theme: it runs alone, not beside the toolkit's theme test.
[CollectionDefinition(nameof(MainFormTests), DisableParallelization = true)]
public class MainFormCollection { }

[Collection(nameof(MainFormTests))]
public class MainFormTests
{
    // Program.DataDir is read once from LocalApplicationData, which Mono takes from XDG_DATA_HOME:
    // it points at a temporary folder before the test touches Program.
    static MainFormTests() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "mivenix-tests-" + Guid.NewGuid().ToString("N")));

    static IEnumerable<string> Shown(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c.Text, c.AccessibleName ?? "" }.Concat(Shown(c)));

    static List<string> Open()
    {
        using var form = new MainForm(false, null, Array.Empty<string>());
        return Shown(form).ToList();
    }

    [Fact]
    public void WithoutASubscriptionTheWindowOpensOnSetupAndWithOneOnHome()
    {
        Assert.StartsWith(Path.GetTempPath(), Program.DataDir);

        var first = Open();
        Assert.Contains("Добавьте подписку", first);
        Assert.DoesNotContain("Подключить", first);

        new SettingsStore(Program.DataDir).Update(s => s.SubscriptionUrl = "http://127.0.0.1:9/sub/demo");
        var next = Open();
        Assert.Contains("Подключить", next);
        Assert.DoesNotContain("Добавьте подписку", next);
    }
}

