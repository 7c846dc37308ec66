using System;
using System.IO;
using System.Text.Json;

namespace MiveNix.Core.Storage;

/// <summary>
/// Настройки в &lt;data&gt;/settings.json: каждое изменение через Update сразу записывается на диск,
/// так что выбор человека переживает перезапуск.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string path;
    private readonly object sync = new();

    public SettingsStore(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        path = Path.Combine(dataDir, "settings.json");
        // A missing or unreadable file starts from the defaults; the next Update writes it anew.
        try
        {
            Current = File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings() : new AppSettings();
        }
        catch (JsonException)
        {
            Current = new AppSettings();
        }
    }

    public AppSettings Current { get; }

    /// <summary>
    /// Changes are applied one at a time; the file is written next to the old one and then moved
    /// over it, so a crash mid-write leaves the previous settings whole.
    /// </summary>
    public void Update(Action<AppSettings> change)
    {
        lock (sync)
        {
            change(Current);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(Current, Options));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
