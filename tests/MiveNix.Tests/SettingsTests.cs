using MiveNix.Core;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;
using Xunit;

namespace MiveNix.Tests;

public class SettingsTests
{
    [Fact]
    public void ChoicesSurviveARestart()
    {
        var dir = Path.Combine(Path.GetTempPath(), "mivenix-settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            new SettingsStore(dir).Update(s =>
            {
                s.Theme = ThemeMode.Dark;
                s.Engine = CoreKind.SingBox;
                s.RoutingMode = RoutingMode.TunnelAll;
                s.TesterMode = false;
                s.ServiceChoices["youtube"] = "vpn";
                s.CustomDirect = ["example.org"];
            });

            var s = new SettingsStore(dir).Current;
            Assert.Equal(ThemeMode.Dark, s.Theme);
            Assert.Equal(CoreKind.SingBox, s.Engine);
            Assert.Equal(RoutingMode.TunnelAll, s.RoutingMode);
            Assert.False(s.TesterMode);
            Assert.Equal("vpn", s.ServiceChoices["youtube"]);
            Assert.Equal(["example.org"], s.CustomDirect);
            // The enums marked with JsonStringEnumConverter are stored as their names.
            Assert.Contains("\"Dark\"", File.ReadAllText(Path.Combine(dir, "settings.json")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
