using System.Diagnostics;
using System.Text;
using MiveNix.Core.Diagnostics;

namespace MiveNix.Core.SingBox;

/// <summary>Сборка ядра, которую везёт программа.</summary>
public enum CoreFlavor
{
    /// <summary>Сборка sing-box для Windows 7.</summary>
    Win7,
}

/// <summary>
/// Процесс ядра: запуск, остановка и его строки журнала (в RotatingLog, в LogLine и в
/// короткую память последних строк).
/// </summary>
public sealed class CoreProcess
{
    const int KeepLines = 200;
    readonly string _exe;
    readonly RotatingLog? _log;
    readonly Queue<string> _recent = new();
    Process? _process;

    public CoreProcess(string exe, RotatingLog? log)
    {
        _exe = exe;
        _log = log;
    }

    /// <summary>Строка журнала ядра (или заметка движка о нём).</summary>
    public event Action<string>? LogLine;

    public int? Pid => IsRunning ? _process!.Id : null;

    public bool IsRunning
    {
        get
        {
            try { return _process is { HasExited: false }; }
            catch { return false; }
        }
    }

    public IReadOnlyList<string> RecentLogs()
    {
        lock (_recent) return [.. _recent];
    }

    /// <summary>Запускает ядро с аргументами; прежний процесс останавливается.</summary>
    public void Start(string arguments, string workDir)
    {
        Stop();
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(_exe, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            },
        };
        process.OutputDataReceived += (_, e) => Line(e.Data);
        process.ErrorDataReceived += (_, e) => Line(e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _process = process;
    }

    public void Stop()
    {
        var process = _process;
        _process = null;
        if (process is null) return;
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException)
        {
            // уже завершился
        }
        process.Dispose();
    }

    internal void Line(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        lock (_recent)
        {
            _recent.Enqueue(text!);
            while (_recent.Count > KeepLines) _recent.Dequeue();
        }
        _log?.Write(text!);
        LogLine?.Invoke(text!);
    }

    /// <summary>Версия, которую называет ядро (`sing-box version` → «sing-box version 1.12.0»); иначе «неизвестно».</summary>
    public static string Version(string exe, CoreFlavor flavor)
    {
        // Сборка для Windows 7 печатает ту же первую строку, что и остальные.
        const string prefix = "sing-box version ";
        try
        {
            using var process = System.Diagnostics.Process.Start(new ProcessStartInfo(exe, "version")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            })!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            var line = output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal));
            return line?.Substring(prefix.Length) ?? "неизвестно";
        }
        catch (Exception)
        {
            return "неизвестно";
        }
    }
}
