using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MiveNix.Core.Platform;

/// <summary>
/// Manages the per-user WinINET proxy setting through
/// HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings.
/// Applications such as Chrome read WinINET, so every change is followed by
/// a WinINET refresh notification.
/// </summary>
public static class SystemProxy
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER, so only the current user's proxy changes, never the
    /// machine-wide setting.
    /// </summary>
    private const string KeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    // WinINET refresh notifications. The registry write alone does not update
    // the internal cache of already-started applications.
    private const int InternetOptionRefresh = 37;
    private const int InternetOptionSettingsChanged = 39;

    /// <summary>
    /// Joins into one semicolon list, for example
    /// "localhost;127.*;…;172.16.*;…;172.31.*;&lt;local&gt;"; the range covers 172.16 through
    /// 172.31, sixteen prefixes.
    /// </summary>
    public static readonly string LocalBypass = string.Join(";", new[]
    {
        "localhost", "127.*", "10.*", "192.168.*", "169.254.*",
        "*.local", "*.lan", "*.home.arpa"
    }.Concat(Enumerable.Range(16, 16).Select(i => $"172.{i}.*"))
     .Concat(new[] { "<local>" }));

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(
        IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    public static Snapshot Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // A missing key or a missing or non-DWORD ProxyEnable counts as disabled, and missing
        // strings read as empty, which Restore later treats as "delete the value".
        return new Snapshot(
            Enabled: key?.GetValue("ProxyEnable") is int enabled && enabled == 1,
            Server: key?.GetValue("ProxyServer") as string ?? "",
            Override: key?.GetValue("ProxyOverride") as string ?? "");
    }

    public static void Set(string host, int port)
    {
        // Creates the key if absent. The bypass list is overwritten too, so callers that need the
        // old list must take a Read snapshot first.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true)!;
        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        key.SetValue("ProxyServer", $"{host}:{port}", RegistryValueKind.String);
        key.SetValue("ProxyOverride", LocalBypass, RegistryValueKind.String);
        Notify();
    }

    /// <summary>
    /// Restores exactly the previous state. Missing values are deleted, not
    /// replaced with invented empty strings.
    /// </summary>
    public static void Restore(Snapshot snapshot)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true)!;
        key.SetValue("ProxyEnable", snapshot.Enabled ? 1 : 0, RegistryValueKind.DWord);
        // An empty string means the value was absent when read, so it is deleted rather than
        // written back as an empty string.
        if (snapshot.Server.Length > 0)
            key.SetValue("ProxyServer", snapshot.Server, RegistryValueKind.String);
        else
            key.DeleteValue("ProxyServer", false);
        if (snapshot.Override.Length > 0)
            key.SetValue("ProxyOverride", snapshot.Override, RegistryValueKind.String);
        else
            key.DeleteValue("ProxyOverride", false);
        Notify();
    }

    /// <summary>
    /// Disables the proxy and removes the server and bypass values.
    /// </summary>
    public static void Clear()
    {
        // Empty strings route through the delete branches of Restore, so both values are removed.
        Restore(new Snapshot(false, "", ""));
    }

    public static bool PointsTo(int port)
    {
        var snapshot = Read();
        return snapshot.Enabled &&
               snapshot.Server.EndsWith($":{port}", StringComparison.Ordinal);
    }

    private static void Notify()
    {
        // SettingsChanged then Refresh; the return values are ignored, so a failed notification
        // still leaves the registry change in place.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }

    public sealed record Snapshot(bool Enabled, string Server, string Override);
}
