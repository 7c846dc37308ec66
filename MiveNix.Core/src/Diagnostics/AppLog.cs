using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Журнал приложения: &lt;data&gt;/logs/app.log. До Init строки никуда не пишутся.
/// </summary>
public static class AppLog
{
    private static readonly object Sync = new();
    private static RotatingLog? log;
    private static string dir = "";

    /// <summary>
    /// Секреты, известные сейчас (ссылки подписок, ключи входов): в файл журнала они уходят
    /// замаскированными.
    /// </summary>
    public static Func<IReadOnlyList<string>>? Secrets { get; set; }

    /// <summary>Короткое описание входа → его тег; по нему строки журнала называют вход понятнее.</summary>
    public static IReadOnlyDictionary<string, string> EntryLabels { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Both the window and the supervisor call Init with the same folder; a second call with it
    /// keeps the open file.
    /// </summary>
    public static void Init(string dir)
    {
        lock (Sync)
        {
            var full = Path.GetFullPath(dir);
            if (log != null && AppLog.dir == full) return;
            log?.Dispose();
            log = new RotatingLog(full, "app", 5 * 1024 * 1024, 3);
            AppLog.dir = full;
        }
    }

    public static void I(string tag, string msg) => Write("I", tag, msg);

    public static void W(string tag, string msg) => Write("W", tag, msg);

    public static void D(string tag, string msg) => Write("D", tag, msg);

    public static void E(string tag, string msg, Exception ex) => Write("E", tag, msg + ": " + ex);

    private static void Write(string level, string tag, string msg)
    {
        var current = log;
        if (current == null) return;
        foreach (var secret in Secrets?.Invoke() ?? Array.Empty<string>())
        {
            msg = msg.Replace(secret, "***");
        }
        current.Write($"{level} [{tag}] {msg}");
    }

    /// <summary>Тег входа с его описанием, если оно известно; пустой тег — прочерк.</summary>
    public static string Entry(string? tag)
    {
        if (string.IsNullOrEmpty(tag)) return "—";
        var label = EntryLabels.FirstOrDefault(p => p.Value == tag).Key;
        return label == null ? tag! : $"{tag} ({label})";
    }

    public static IReadOnlyList<string> Files() => log?.Files() ?? Array.Empty<string>();

    public static IReadOnlyList<string> Tail(int lines) => log?.Tail(lines) ?? Array.Empty<string>();
}
