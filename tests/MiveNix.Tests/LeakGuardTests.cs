using System.Runtime.InteropServices;
using MiveNix.Core.Platform;
using Xunit;

namespace MiveNix.Tests;

/// <summary>
/// The kill switch through LeakGuardController and a real LeakGuard, over the fwpuclnt stand-in,
/// which writes the objects it holds to the file FWPUCLNT_STUB_STATE names. Runs as root.
/// </summary>
public sealed class LeakGuardTests : IDisposable
{
    private readonly string state = Path.Combine(Path.GetTempPath(), $"mivenix-wfp-{Guid.NewGuid():N}.txt");
    private readonly string[] exes = { typeof(LeakGuard).Assembly.Location, typeof(LeakGuardTests).Assembly.Location };

    public LeakGuardTests() => Environment.SetEnvironmentVariable("FWPUCLNT_STUB_STATE", state);

    public void Dispose() => File.Delete(state);

    [Fact]
    public void Filters_follow_the_lan_toggle_stay_after_exit_and_release_removes_them()
    {
        var lan = false;
        var first = new LeakGuardController(() => exes, () => lan, _ => { });
        Assert.True(first.Engage());
        Assert.Equal(GuardState.Sealed, first.State);

        var f = Filters();
        Assert.Equal("action=block", Detail(f["block-4"]));
        Assert.Equal("action=block", Detail(f["block-6"]));
        Assert.StartsWith("action=block", Detail(f["dns-4"]));
        Assert.Contains("uint16:53", f["dns-4"]);
        Assert.Contains("uint16:853", f["dns-6"]);
        Assert.Contains("action=permit", f["app-0-4"]);
        Assert.Contains("blob:" + exes[0], f["app-0-4"]);
        Assert.Contains("blob:" + exes[1], f["app-1-6"]);
        Assert.DoesNotContain("lan-4", f.Keys);

        lan = true;
        first.Refresh();
        f = Filters();
        Assert.Contains("action=permit", f["lan-4"]);
        Assert.Contains("v4:192.168.0.0/255.255.0.0", f["lan-4"]);
        Assert.Contains("v6:fe80::/10", f["lan-6"]);
        Assert.StartsWith("action=block", Detail(f["dns-4"]));

        lan = false;
        first.Refresh();
        Assert.DoesNotContain("lan-6", Filters().Keys);

        // The program's session is not dynamic: the filters outlive it, and the next launch finds them.
        first.Dispose();
        var next = new LeakGuardController(() => exes, () => lan, _ => { });
        Assert.True(next.IsActiveInSystem());
        next.Release();
        Assert.Equal(GuardState.Off, next.State);
        Assert.False(next.IsActiveInSystem());
        Assert.DoesNotContain(File.ReadAllLines(state), l => !l.StartsWith("#"));
        next.Dispose();
    }

    [Fact]
    public void A_refused_filter_leaves_nothing_placed_and_the_guard_off()
    {
        using var guard = new LeakGuardController(() => new[] { exes[0], state + ".missing.exe" }, () => true, _ => { });
        Assert.False(guard.Engage());
        Assert.Equal(GuardState.Off, guard.State);
        Assert.False(guard.IsActiveInSystem());
    }

    [Fact]
    public void Pause_opens_the_network_and_the_guard_comes_back_armed_by_itself()
    {
        using var tun = new Tun("MiveNix");
        using var guard = new LeakGuardController(() => exes, () => false, _ => { });
        using var armed = new ManualResetEventSlim();
        Assert.True(guard.Engage());
        guard.TunnelUp();
        Assert.Equal(GuardState.Armed, guard.State);
        Assert.Contains("uint64:" + LeakGuard.TunnelLuid("MiveNix"), Filters()["tun-4"]);

        guard.StateChanged += s => { if (s == GuardState.Armed) armed.Set(); };
        guard.Pause(1);
        Assert.Equal(GuardState.Paused, guard.State);
        Assert.Empty(Filters());
        Assert.False(guard.IsActiveInSystem());

        Assert.True(armed.Wait(5000));
        Assert.Contains("action=permit", Filters()["tun-6"]);
        Assert.Contains("block-4", Filters().Keys);
        guard.Release();
    }

    /// <summary>Our filters by name ("MiveNix block-4" → "block-4"), each with its detail.</summary>
    private Dictionary<string, string> Filters()
        => File.ReadAllLines(state).Select(l => l.Split('\t')).Where(p => p[0] == "filter")
            .ToDictionary(p => p[8].Substring("MiveNix ".Length), p => p[10]);

    /// <summary>The action and conditions of a filter, without its layer and weight.</summary>
    private static string Detail(string detail) => detail.Substring(detail.IndexOf("action=", StringComparison.Ordinal));

    /// <summary>A TUN adapter with this name, as the core makes one; it goes when disposed.</summary>
    private sealed class Tun : IDisposable
    {
        private readonly int fd;

        public Tun(string name)
        {
            fd = open("/dev/net/tun", 2);
            var request = new byte[40];
            System.Text.Encoding.ASCII.GetBytes(name).CopyTo(request, 0);
            BitConverter.GetBytes((short)0x1001).CopyTo(request, 16); // IFF_TUN | IFF_NO_PI
            Assert.True(fd >= 0 && ioctl(fd, 0x400454ca, request) == 0, "TUNSETIFF: " + Marshal.GetLastWin32Error());
        }

        public void Dispose() => close(fd);

        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, uint request, byte[] ifreq);
        [DllImport("libc")] private static extern int close(int fd);
    }
}
