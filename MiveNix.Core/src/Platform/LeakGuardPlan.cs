/*
 * Plans Windows WFP leak-guard filters as plain data without touching the system. KeyOf turns a
 * name into a fixed GUID, and the provider, sublayer and filter keys all come from it. Build reads
 * a GuardRules and emits one ordered GuardFilter set for IPv4, then one for IPv6, each with a
 * priority and its conditions. Every name Build can emit appears in AllNames. Address conditions
 * come from ParseCidr, which clears host bits before a range is used.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace MiveNix.Core.Platform;

/// <summary>Pure leak-guard rule planning for Windows WFP.</summary>
public static class LeakGuardPlan
{
    /// <summary>Allowed application cap.</summary>
    public const int MaxExes = 8;
    /// <summary>Highest priority.</summary>
    private const byte High = 15;
    /// <summary>Service/tunnel priority.</summary>
    private const byte Service = 14;
    /// <summary>DNS priority.</summary>
    private const byte Dns = 13;
    /// <summary>LAN priority.</summary>
    private const byte LanPri = 12;
    /// <summary>Lowest final-block priority.</summary>
    private const byte BlockPri = 0;
    /// <summary>UDP protocol number.</summary>
    private const byte Udp = 17;

    /// <summary>IPv4 ICMP target cap.</summary>
    public const int MaxIcmpTargets = 16;
    /// <summary>Tunnel IPv4 address range.</summary>
    public const string TunnelAddressV4 = "172.19.0.0/30";
    /// <summary>Tunnel IPv6 address range.</summary>
    public const string TunnelAddressV6 = "fdfe:dcba:9876::/126";

    /// <summary>Names WFP objects with deterministic GUID-shaped keys.</summary>
    public static Guid KeyOf(string name)
    {
        // MD5 yields exactly 16 bytes, the size a Guid needs, so the same name always maps to the
        // same key across calls and processes.
        using var md5 = MD5.Create();
        var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes("MiveNix.LeakGuard.v1/" + name));
        return new Guid(bytes);
    }

    /// <summary>Provider key.</summary>
    public static Guid ProviderKey { get; } = KeyOf("provider");

    /// <summary>Sublayer key.</summary>
    public static Guid SubLayerKey { get; } = KeyOf("sublayer");

    /// <summary>All stable filter names in priority order.</summary>
    public static IReadOnlyList<string> AllNames()
    {
        // Lists every name Build can produce, including the eight app slots and the single
        // IPv4-only ICMP rule.
        var names = new List<string>();
        foreach (var v in new[] { "4", "6" })
        {
            names.Add("loop-" + v);
            for (var i = 0; i < MaxExes; i++) names.Add($"app-{i}-{v}");
            names.Add("tun-" + v);
            names.Add("tunaddr-" + v);
            names.Add("dhcp-" + v);
            names.Add("dns-" + v);
            names.Add("lan-" + v);
            names.Add("block-" + v);
        }
        names.Add("icmp-4");
        return names;
    }

    /// <summary>Builds all top-sublayer leak-guard rules.</summary>
    public static IReadOnlyList<GuardFilter> Build(GuardRules rules)
    {
        var filters = new List<GuardFilter>();
        // ParseCidr returns null on bad text, so a malformed test range behaves as if none were
        // given.
        var test = string.IsNullOrWhiteSpace(rules.TestRange) ? null : ParseCidr(rules.TestRange!);
        foreach (var v6 in new[] { false, true })
        {
            var suffix = v6 ? "6" : "4";
            filters.Add(new GuardFilter("loop-" + suffix, v6, High, true, new[] {
                v6 ? Addr(true, "::1/128") : Addr(true, "127.0.0.0/8") }));

            // Recomputed for each family with the same result. Blank paths are dropped, duplicates
            // are merged ignoring case, and the cap keeps indices within app-0..app-7. For
            // example, ["a.exe", "A.EXE", " ", "b.exe"] gives app-0 for a.exe and app-1 for b.exe.
            var apps = rules.AllowedExes.Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxExes).ToList();
            for (var i = 0; i < apps.Count; i++)
                filters.Add(new GuardFilter($"app-{i}-{suffix}", v6, High, true,
                    new GuardCondition[] { new GuardCondition.Application(apps[i]) }));

            // A zero LUID means there is no tunnel interface, so no interface rule is made.
            if (rules.TunnelLuid != 0)
                filters.Add(new GuardFilter("tun-" + suffix, v6, Service, true,
                    new GuardCondition[] { new GuardCondition.Interface(rules.TunnelLuid) }));
            // The fixed tunnel range is matched as a local address (Remote false), so it also
            // applies when only TunnelByAddress is set.
            if (rules.TunnelByAddress || rules.TunnelLuid != 0)
                filters.Add(new GuardFilter("tunaddr-" + suffix, v6, Service, true,
                    new GuardCondition[] { v6 ? Addr(false, TunnelAddressV6) : Addr(false, TunnelAddressV4) }));
            // Pairs the standard DHCP server port (67, or 547 for IPv6) in the first Port with the
            // client port (68 or 546) in the second, over UDP.
            filters.Add(new GuardFilter("dhcp-" + suffix, v6, Service, true, new GuardCondition[] {
                new GuardCondition.Protocol(Udp),
                new GuardCondition.Port(true, v6 ? (ushort)547 : (ushort)67),
                new GuardCondition.Port(false, v6 ? (ushort)546 : (ushort)68) }));

            // The DNS rule is left out whenever a usable test range is set; it carries one Port
            // condition for each entry in DnsPorts.
            if (test is null)
                filters.Add(new GuardFilter("dns-" + suffix, v6, Dns, false,
                    DnsPorts.Select(p => (GuardCondition)new GuardCondition.Port(true, p)).ToArray()));

            // ICMPv4 is allowed only to the explicit targets, without opening all private addresses.
            var icmp = !v6 ? rules.IcmpTo?.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Distinct().Take(MaxIcmpTargets).ToList() : null;
            // Protocol 1 is ICMP. Each target becomes a /32 remote address, and a null or
            // IPv4-free IcmpTo adds no rule.
            if (icmp is { Count: > 0 })
                filters.Add(new GuardFilter("icmp-4", false, High, true,
                    new GuardCondition[] { new GuardCondition.Protocol(1) }
                        .Concat(icmp.Select(address => (GuardCondition)new GuardCondition.Address(
                            true, address.GetAddressBytes(), 32))).ToArray()));

            if (rules.AllowLan)
                filters.Add(new GuardFilter("lan-" + suffix, v6, LanPri, true,
                    (v6 ? LanV6 : LanV4).Select(c => (GuardCondition)Addr(true, c)).ToArray()));
            // The test range joins the block rule only for the family whose address length it
            // matches (4 or 16 bytes).
            var destination = test is not null && test.Bytes.Length == (v6 ? 16 : 4)
                ? (GuardCondition)test : null;
            var blockConditions = destination is not null
                ? new[] { destination }
                : Array.Empty<GuardCondition>();
            if (test is null || blockConditions.Length > 0)
                filters.Add(new GuardFilter("block-" + suffix, v6, BlockPri, false, blockConditions));
        }
        return filters;
    }

    /// <summary>Private LAN CIDRs for IPv4.</summary>
    public static readonly string[] LanV4 = { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16",
        "169.254.0.0/16", "224.0.0.0/4", "255.255.255.255/32" };
    /// <summary>Private LAN CIDRs for IPv6.</summary>
    public static readonly string[] LanV6 = { "fe80::/10", "fc00::/7", "ff00::/8" };
    /// <summary>Port 53/853 destinations.</summary>
    public static readonly ushort[] DnsPorts = { 53, 853 };

    /// <summary>
    /// Parsing fixed constants cannot fail here, so the result is used directly with its Remote
    /// flag replaced.
    /// </summary>
    private static GuardCondition.Address Addr(bool remote, string cidr)
        => ParseCidr(cidr) with { Remote = remote };

    /// <summary>Parses a CIDR text or bare IP and zeroes host bits.</summary>
    public static GuardCondition.Address? ParseCidr(string text)
    {
        var slash = text.IndexOf('/');
        // A bare address with no slash takes the full prefix for its family: 32 for IPv4, 128 for
        // IPv6.
        if (!IPAddress.TryParse(slash < 0 ? text : text[..slash], out var ip)) return null;
        var bytes = ip.GetAddressBytes();
        var max = bytes.Length * 8;
        var prefix = max;
        // A non-numeric prefix returns null. A negative or oversized prefix is rejected on the
        // next line.
        if (slash >= 0 && !int.TryParse(text[(slash + 1)..], out prefix)) return null;
        if (prefix < 0 || prefix > max) return null;
        for (var i = 0; i < bytes.Length; i++)
        {
            var keep = Math.Max(0, Math.Min(8, prefix - i * 8));
            var mask = keep == 0 ? 0 : (0xFF << (8 - keep)) & 0xFF;
            bytes[i] &= (byte)mask;
        }
        // Remote defaults to true, and Addr overrides it where a local match is needed.
        return new GuardCondition.Address(true, bytes, prefix);
    }
}
