using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using MiveNix.Core.Model;

namespace MiveNix.Core.Planner;

/// <summary>
/// Прямые соединения мимо туннеля: через физический адаптер, которым идёт
/// маршрут в интернет.
/// </summary>
public static class ServerPing
{
    /// <summary>Индекс IPv4 физического адаптера со шлюзом; 0 — не нашли.</summary>
    public static int PhysicalInterfaceIndex() => Physical()?.GetIPProperties().GetIPv4Properties()?.Index ?? 0;

    static NetworkInterface? Physical()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork)
                && n.GetIPProperties().GetIPv4Properties() != null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Входы поверх QUIC (Hysteria2, TUIC) ходят по UDP.</summary>
    public static bool IsUdp(Entry entry) => entry.Protocol is Protocol.Hysteria2 or Protocol.Tuic;

    /// <summary>
    /// TCP-соединение с адреса физического адаптера, чтобы не уйти в туннель.
    /// null — не соединились за timeout.
    /// </summary>
    public static async Task<Socket?> DirectSocketAsync(string host, int port, int timeout)
    {
        Socket? socket = null;
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            var target = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
            socket = new Socket(target.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            var local = Physical()?.GetIPProperties().UnicastAddresses
                .FirstOrDefault(u => u.Address.AddressFamily == target.AddressFamily)?.Address;
            if (local != null && !IPAddress.IsLoopback(target)) socket.Bind(new IPEndPoint(local, 0));
            var connect = Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, new IPEndPoint(target, port), null);
            if (await Task.WhenAny(connect, Task.Delay(timeout)).ConfigureAwait(false) != connect || connect.IsFaulted)
            {
                _ = connect.ContinueWith(static t => t.Exception, TaskScheduler.Default);
                socket.Dispose();
                return null;
            }
            return socket;
        }
        catch
        {
            socket?.Dispose();
            return null;
        }
    }
}
