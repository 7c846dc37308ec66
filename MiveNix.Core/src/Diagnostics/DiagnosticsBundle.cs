using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Архив диагностики: текст отчёта и файлы журналов, всё пропущенное через redact.
/// </summary>
public static class DiagnosticsBundle
{
    /// <summary>Пишет &lt;prefix&gt;-&lt;дата-время&gt;.zip в dir и возвращает его путь.</summary>
    public static string Create(string dir, string text, IEnumerable<string> files, string prefix, Func<string, string> redact)
    {
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            Add(zip, "diagnostics.txt", redact(text));
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "diagnostics.txt" };
            foreach (string file in files.Where(File.Exists))
            {
                // Logs of different folders may share a name; the later one gets a number.
                string name = Path.GetFileName(file);
                for (int i = 2; !names.Add(name); i++)
                {
                    name = $"{Path.GetFileNameWithoutExtension(file)}-{i}{Path.GetExtension(file)}";
                }
                Add(zip, name, redact(RotatingLog.ReadShared(file)));
            }
        }
        return path;
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        var bytes = new UTF8Encoding(false).GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Оставляет в dir только keep самых новых архивов.</summary>
    public static void Prune(string dir, int keep)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var old in new DirectoryInfo(dir).GetFiles("*.zip").OrderByDescending(f => f.LastWriteTimeUtc).Skip(keep))
        {
            old.Delete();
        }
    }
}
