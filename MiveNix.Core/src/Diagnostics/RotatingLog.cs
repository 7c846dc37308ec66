using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Журнал в файле &lt;dir&gt;/&lt;name&gt;.log, который по достижении maxBytes уезжает в &lt;name&gt;.1.log;
/// старые файлы сдвигаются дальше, и хранится не больше keep старых файлов.
/// </summary>
public sealed class RotatingLog : IDisposable
{
    private readonly string dir;
    private readonly string name;
    private readonly long maxBytes;
    private readonly int keep;
    private readonly object sync = new();
    private StreamWriter? writer;
    private long size;

    public RotatingLog(string dir, string name, long maxBytes, int keep)
    {
        this.dir = dir;
        this.name = name;
        this.maxBytes = maxBytes;
        this.keep = keep;
        Directory.CreateDirectory(dir);
        Open();
    }

    private string PathOf(int index) => Path.Combine(dir, index == 0 ? name + ".log" : $"{name}.{index}.log");

    private void Open()
    {
        var stream = new FileStream(PathOf(0), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        size = stream.Length;
        writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
    }

    /// <summary>
    /// Пишет строку с отметкой времени момента записи (LogFormat.Stamp); строки ядра приходят сюда
    /// уже без своей отметки (LogFormat.CoreLine).
    /// </summary>
    public void Write(string line)
    {
        string text = LogFormat.Stamp() + " " + line + "\n";
        lock (sync)
        {
            if (writer == null) return;
            long bytes = Encoding.UTF8.GetByteCount(text);
            if (size > 0 && size + bytes > maxBytes) Rotate();
            writer.Write(text);
            size += bytes;
        }
    }

    private void Rotate()
    {
        writer!.Dispose();
        // The oldest file drops off, the others move one step up, and the current file becomes .1.
        try
        {
            File.Delete(PathOf(keep));
            for (int i = keep - 1; i >= 0; i--)
            {
                if (File.Exists(PathOf(i))) File.Move(PathOf(i), PathOf(i + 1));
            }
        }
        catch (IOException)
        {
        }
        Open();
    }

    /// <summary>Файлы журнала, от самого старого к текущему.</summary>
    public IReadOnlyList<string> Files()
    {
        lock (sync)
        {
            return Enumerable.Range(0, keep + 1).Reverse().Select(PathOf).Where(File.Exists).ToArray();
        }
    }

    /// <summary>Последние lines строк; если в текущем файле их меньше, добираются из старых.</summary>
    public IReadOnlyList<string> Tail(int lines)
    {
        lock (sync)
        {
            var tail = new List<string>();
            for (int i = 0; i <= keep && tail.Count < lines; i++)
            {
                if (!File.Exists(PathOf(i))) break;
                var text = ReadShared(PathOf(i)).Split('\n').Where(l => l.Length > 0).ToList();
                tail.InsertRange(0, text.Skip(Math.Max(0, text.Count - (lines - tail.Count))));
            }
            return tail;
        }
    }

    internal static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    public void Dispose()
    {
        lock (sync)
        {
            writer?.Dispose();
            writer = null;
        }
    }
}
