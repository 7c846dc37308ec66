using MiveNix.Core;
using Xunit;

namespace MiveNix.Tests;

public class HistoryTests
{
    [Fact]
    public void ReadsReleasesAndCommitsByPlatform()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, """
            {"releases":[
              {"platform":"Linux","version":"0.9.0","date":"2026-03-01",
               "commits":[{"hash":"aa11","subject":"fix: dns","text":"DNS","kind":"Fix"}]},
              {"platform":"Win7","version":"1.0.0","date":"2026-12-14","intro":"Первая",
               "sections":[{"kind":"New","items":[{"text":"Кнопка"},{"text":"Под","level":1}]}],
               "commits":[{"hash":"bb22","subject":"feat: button","text":"Кнопка","kind":"New"}]},
              {"platform":"Linux","version":"1.1.0","date":"2026-12-20",
               "commits":[{"hash":"cc33","subject":"chore: deps","text":"Зависимости","kind":"change"}]}
            ]}
            """);
        try
        {
            VersionHistory h = VersionHistory.Load(path);

            Assert.False(h.IsEmpty);
            Assert.Equal(new[] { "1.1.0", "1.0.0", "0.9.0" }, h.ReleasesFor().Select(r => r.Version));
            Assert.Equal(3, h.Commits.Count);
            Assert.Equal(new[] { "1.1.0", "0.9.0" }, h.ReleasesFor(HistoryPlatform.Linux).Select(r => r.Version));

            HistoryRelease win = Assert.Single(h.ReleasesFor(HistoryPlatform.Win7));
            Assert.Equal("Первая", win.Intro);
            Assert.Equal(new[] { 0, 1 }, win.Sections.Single().Items.Select(i => i.Level));

            Assert.Equal(new[] { ("cc33", "1.1.0", HistoryKind.Change), ("aa11", "0.9.0", HistoryKind.Fix) },
                h.CommitsFrom(HistoryPlatform.Linux).Select(c => (c.Hash, c.Version, c.Kind)));
            Assert.Equal("bb22", Assert.Single(h.CommitsFrom(HistoryPlatform.Win7)).Hash);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void EmptyOrAbsentFileIsEmpty()
    {
        string path = Path.GetTempFileName();
        try
        {
            Assert.True(VersionHistory.Load(path).IsEmpty);
        }
        finally
        {
            File.Delete(path);
        }
        Assert.True(VersionHistory.Load(path).IsEmpty);
    }

    [Fact]
    public void ShippedHistoryHoldsThisVersion()
    {
        // history.json of the program is copied beside the tests, as it is beside the exe.
        HistoryRelease own = VersionHistory.Current.ReleasesFor(HistoryPlatform.Win7).First();
        // The program's version as Program.Version writes it; typeof leaves Program's data folder unread (MainFormTests sets it).
        var v = typeof(MiveNix.Win7.Program).Assembly.GetName().Version;
        Assert.Equal($"{v.Major}.{v.Minor}.{v.Build}", own.Version);
        Assert.Contains(own.Sections, s => s.Kind == HistoryKind.New && s.Items.Count > 0);
    }
}
