using System.Net.Sockets;

namespace MiveNix.Core.Platform;

/// <summary>Раздача VPN в локальной сети: адрес, по которому компьютер виден другим устройствам.</summary>
public static class LanShare
{
    /// <summary>IPv4-адрес основного адаптера (не туннеля) или null, когда локальной сети нет.</summary>
    public static string? LocalAddress()
    {
        try
        {
            return NetworkKeys.PrimaryInterface()?.GetIPProperties().UnicastAddresses
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            return null;
        }
    }
}
