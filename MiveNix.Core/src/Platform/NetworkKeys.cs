/*
 * Derives a text key for the network the machine is on. PrimaryInterface keeps interfaces that are
 * up, are not loopback or tunnel type, whose name and description contain none of the marker
 * substrings (case-insensitive), and that have an IPv4 gateway. Among those it prefers Ethernet.
 * Current then formats that interface's transport, first IPv4 gateway and first IPv4 DNS server,
 * so the key changes when any of them changes.
 */
using System.Net.NetworkInformation;

namespace MiveNix.Core.Platform;

/// <summary>Finds real network interfaces while excluding our tunnel and host virtual adapters.</summary>
public static class NetworkKeys
{
    /// <summary>Adapter-name substrings that mark VPN and virtual interfaces.</summary>
    private static readonly string[] VpnMarkers =
    {
        "sing-box", "wintun", "mivenix", "tap-", "tun", "vpn",
        "hyper-v", "vmware", "virtualbox", "wsl", "loopback", "bluetooth",
    };

    /// <summary>Current network key, or <c>"none"</c> when offline.</summary>
    public static string Current()
    {
        var ni = PrimaryInterface();
        // No interface passes the filter, so the key is "none".
        if (ni is null) return "none";
        var ip = ni.GetIPProperties();
        // The first IPv4 gateway is used, with "?" when none is read.
        var gw = ip.GatewayAddresses.Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString() ?? "?";
        // DNS falls back to "?" when the interface lists no IPv4 server.
        var dns = ip.DnsAddresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString() ?? "?";
        // Every type other than Wireless80211 is labelled "eth".
        var transport = ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "wifi" : "eth";
        return $"{transport}:{gw}/{dns}";
    }

    /// <summary>Primary up, non-VPN-like network interface.</summary>
    public static NetworkInterface? PrimaryInterface()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                        && !VpnMarkers.Any(m => n.Name.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0
                                                || n.Description.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0))
            .Where(n => n.GetIPProperties().GatewayAddresses
                .Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
            .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
            .FirstOrDefault();
}
