using System.Globalization;
using System.Text.Json;

namespace MiveNix.Core;

/// <summary>Платформа, для которой вышел выпуск.</summary>
public enum HistoryPlatform
{
    Win7,
    Linux,
}

/// <summary>
/// Вид изменения: раздел выпуска и коммит относятся к одному из них. Окно истории считает,
/// что видов три: при всех трёх включённых показывает вступление выпуска.
/// </summary>
public enum HistoryKind
{
    New,
    Change,
    Fix,
}

/// <summary>Пункт раздела; Level 0 — пункт, выше — подпункт под предыдущим.</summary>
public sealed record HistoryItem(string Text, int Level);

/// <summary>Раздел выпуска: новое, изменения или исправления.</summary>
public sealed record HistorySection(HistoryKind Kind, IReadOnlyList<HistoryItem> Items);

/// <summary>
/// Коммит, вошедший в выпуск. Subject — первая строка сообщения как в git, Text — строка,
/// которую показывает окно; Version — версия выпуска, в который коммит вошёл.
/// </summary>
public sealed record HistoryCommit(string Text, string Subject, string Hash, string Version, HistoryKind Kind);

/// <summary>Выпуск одной платформы: вступление, разделы изменений и коммиты, из которых он собран.</summary>
public sealed record HistoryRelease(
    HistoryPlatform Platform,
    string Version,
    string Intro,
    IReadOnlyList<HistorySection> Sections,
    IReadOnlyList<HistoryCommit> Commits,
    DateTime Date);

/// <summary>
/// История версий, которая едет вместе с программой: history.json рядом с exe. Выпуски всех
/// платформ идут от новых к старым; коммиты — те, что вошли в выпуски. Нет файла или он
/// пуст — история пуста, и окно показывает это.
/// </summary>
public sealed class VersionHistory
{
    const string FileName = "history.json";

    static readonly CultureInfo Ru = new("ru-RU");

    static readonly Lazy<VersionHistory> Shipped =
        new(() => Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName)));

    /// <summary>История этой сборки; файл читается при первом обращении.</summary>
    public static VersionHistory Current => Shipped.Value;

    public static IReadOnlyList<HistoryKind> AllKinds { get; } = new[] { HistoryKind.New, HistoryKind.Change, HistoryKind.Fix };

    public static IReadOnlyList<HistoryPlatform> AllPlatforms { get; } = new[] { HistoryPlatform.Win7, HistoryPlatform.Linux };

    VersionHistory(IEnumerable<HistoryRelease> releases)
    {
        Releases = releases.OrderByDescending(r => r.Date).ToList();
        Commits = Releases.SelectMany(r => r.Commits).ToList();
    }

    public IReadOnlyList<HistoryRelease> Releases { get; }

    public IReadOnlyList<HistoryCommit> Commits { get; }

    public bool IsEmpty => Releases.Count == 0;

    /// <summary>Выпуски всех платформ, от новых к старым.</summary>
    public IReadOnlyList<HistoryRelease> ReleasesFor() => Releases;

    /// <summary>Выпуски одной платформы, от новых к старым.</summary>
    public IReadOnlyList<HistoryRelease> ReleasesFor(HistoryPlatform platform) =>
        Releases.Where(r => r.Platform == platform).ToList();

    /// <summary>Коммиты, вошедшие в выпуски платформы, от новых к старым.</summary>
    public IReadOnlyList<HistoryCommit> CommitsFrom(HistoryPlatform platform) =>
        ReleasesFor(platform).SelectMany(r => r.Commits).ToList();

    /// <summary>Версия без префикса «v» и без сборочной метки после «+»: «v1.2.0+3f2a» → «1.2.0».</summary>
    public static string BareVersion(string version)
    {
        string bare = version.Trim().TrimStart('v', 'V');
        int plus = bare.IndexOf('+');
        return plus >= 0 ? bare.Substring(0, plus) : bare;
    }

    public static string PlatformName(HistoryPlatform platform) => platform switch
    {
        HistoryPlatform.Win7 => "Windows 7",
        HistoryPlatform.Linux => "Linux",
        _ => platform.ToString(),
    };

    public static string KindName(HistoryKind kind) => kind switch
    {
        HistoryKind.New => "Новое",
        HistoryKind.Change => "Изменения",
        HistoryKind.Fix => "Исправления",
        _ => kind.ToString(),
    };

    /// <summary>Дата выпуска по-русски: «14 декабря 2026».</summary>
    public static string FormatDate(DateTime date) => date.ToString("d MMMM yyyy", Ru);

    /// <summary>
    /// Читает историю из файла:
    /// {"releases":[{"platform":"Win7","version":"1.0.0","date":"2026-12-14","intro":"…",
    ///   "sections":[{"kind":"New","items":[{"text":"…","level":0}]}],
    ///   "commits":[{"hash":"…","subject":"…","text":"…","kind":"Fix"}]}]}
    /// </summary>
    public static VersionHistory Load(string path)
    {
        string text = File.Exists(path) ? File.ReadAllText(path) : "";
        if (text.Trim().Length == 0)
        {
            return new VersionHistory([]);
        }

        using var doc = JsonDocument.Parse(text);
        var releases = new List<HistoryRelease>();
        if (doc.RootElement.TryGetProperty("releases", out JsonElement list))
        {
            foreach (JsonElement r in list.EnumerateArray())
            {
                string version = Str(r, "version");
                releases.Add(new HistoryRelease(
                    Enum<HistoryPlatform>(r, "platform"),
                    version,
                    Str(r, "intro"),
                    Items(r, "sections").Select(s => new HistorySection(
                        Enum<HistoryKind>(s, "kind"),
                        Items(s, "items").Select(i => new HistoryItem(Str(i, "text"),
                            i.TryGetProperty("level", out JsonElement level) ? level.GetInt32() : 0)).ToList())).ToList(),
                    Items(r, "commits").Select(c => new HistoryCommit(
                        Str(c, "text"), Str(c, "subject"), Str(c, "hash"), version, Enum<HistoryKind>(c, "kind"))).ToList(),
                    DateTime.ParseExact(Str(r, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }
        }
        return new VersionHistory(releases);
    }

    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) ? v.GetString() ?? "" : "";

    static T Enum<T>(JsonElement e, string name) where T : struct =>
        (T)System.Enum.Parse(typeof(T), Str(e, name), ignoreCase: true);

    static IEnumerable<JsonElement> Items(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
}
