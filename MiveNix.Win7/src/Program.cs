using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MiveNix.Win7;

/// <summary>
/// Точка входа: одна копия программы на пользователя. Вторая копия отдаёт свою
/// ссылку первой через import.txt и именованное событие и выходит.
/// </summary>
public static class Program
{
    const string AutoStartName = "MiveNix";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    public static string BaseDir { get; } = AppDomain.CurrentDomain.BaseDirectory;

    public static string DataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiveNix");

    public static string CoreExe { get; } = Path.Combine(BaseDir, "sing-box.exe");

    static string ExePath => Assembly.GetExecutingAssembly().Location;

    static Mutex? _single;

    [STAThread]
    public static void Main(string[] args)
    {
        Directory.CreateDirectory(DataDir);
        var minimized = args.Contains("--minimized");
        var link = args.FirstOrDefault(a =>
            a.StartsWith("mivenix://", StringComparison.OrdinalIgnoreCase)
            || a.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || a.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
        var rest = args.Where(a => a != "--minimized" && a != link).ToArray();

        _single = new Mutex(true, "MiveNix-Win7-single", out var first);
        if (!first)
        {
            // Первая копия ждёт события и читает import.txt: пустой файл — только показать окно.
            File.WriteAllText(Path.Combine(DataDir, "import.txt"), link ?? "");
            try
            {
                using var wake = EventWaitHandle.OpenExisting("MiveNix-Win7-import");
                wake.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.Run(new MainForm(minimized, link, rest));
    }

    public static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Запуск вместе с Windows. С TUN программе нужны права администратора, а ключ Run
    /// их не даёт: тогда вместо него задача планировщика с наивысшими правами при входе.
    /// </summary>
    public static void SetAutoStart(bool autoStart, bool tun)
    {
        var command = $"\"{ExePath}\" --minimized";
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (autoStart && !tun) run.SetValue(AutoStartName, command);
            else run.DeleteValue(AutoStartName, false);
        }
        catch { }
        try
        {
            var task = autoStart && tun
                ? $"/Create /F /TN {AutoStartName} /SC ONLOGON /RL HIGHEST /TR \"{command.Replace("\"", "\\\"")}\""
                : $"/Delete /F /TN {AutoStartName}";
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", task) { CreateNoWindow = true, UseShellExecute = false });
            p?.WaitForExit(10000);
        }
        catch { }
    }

    /// <summary>Перезапуск с правами администратора; false — человек отказал или запуск не удался.</summary>
    public static bool RelaunchElevated(IEnumerable<string> args)
    {
        // Новая копия не должна застать эту единственной и отдать ей ссылку: отпускаем её место.
        _single?.ReleaseMutex();
        try
        {
            var line = string.Join(" ", args.Where(a => a.Length > 0).Select(a => "\"" + a + "\""));
            Process.Start(new ProcessStartInfo(ExePath, line) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch
        {
            _single?.WaitOne(0);
            return false;
        }
    }
}
