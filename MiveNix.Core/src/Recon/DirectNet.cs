/*
 * Reaches the network over the physical adapter rather than a tunnel, and resolves names without
 * the system resolver. Find picks the adapter whose IPv4 index matches the one from
 * Planner.ServerPing, and the constructor reads its indexes, addresses, gateway and provider DNS
 * servers. Tcp, Udp and Connect create sockets stamped with those indexes, and Tls and QueryDoh
 * wrap them in TLS. Resolve caches one task per host, and ResolveNow tries UDP servers in order,
 * then DNS-over-HTTPS. All lookups share BuildQuery, Exchange and ParseAnswers for the wire
 * format, and fixed resolver addresses pass through the sources.json map first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MiveNix.Core.Recon;

/// <summary>
/// Прямой доступ к сети мимо туннеля.
///
/// Сокеты привязываются к физическому интерфейсу через
/// IP_UNICAST_IF / IPV6_UNICAST_IF, а имена разрешаются собственными
/// DNS-запросами, чтобы разведка видела интернет так же, как он виден
/// без VPN.
/// </summary>
public sealed class DirectNet
{
    /// <summary>
    /// Shared by all instances; BuildQuery increments it atomically and keeps the low 16 bits as
    /// the DNS message id, and the tick-count seed makes separate runs start at different ids.
    /// </summary>
    private static int nextQueryId = Environment.TickCount;

    /// <summary>
    /// Used only by Tls; QueryDoh asks for TLS 1.2 alone.
    /// </summary>
    private const SslProtocols TlsProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

    /// <summary>
    /// Серверы DNS-over-HTTPS: IP-адрес и имя для TLS.
    /// </summary>
    private static readonly (string Ip, string DohHost)[] dohServers = new[]
    {
        ("77.88.8.8", "common.dot.dns.yandex.net"),
        ("1.1.1.1", "cloudflare-dns.com"),
    };

    public NetworkInterface? Nic { get; }

    /// <summary>
    /// Zero when there is no adapter or the index could not be read, and zero makes Bind skip the
    /// IPv4 option.
    /// </summary>
    public int Index4 { get; }

    /// <summary>
    /// Same rule as Index4, for the IPv6 option.
    /// </summary>
    public int Index6 { get; }

    public IPAddress? Local4 { get; }

    /// <summary>
    /// Describe prints "?" when this is null.
    /// </summary>
    public IPAddress? Gateway4 { get; }

    public IReadOnlyList<IPAddress> ProviderDns { get; }

    /// <summary>Подмена адресов из sources.json рядом с программой (Sources.AddressMap).</summary>
    private readonly Dictionary<string, string> addressMap;

    /// <summary>
    /// The address map loads even without an adapter, so Map also works in unbound mode; with a
    /// null nic, ProviderDns is empty and every other property keeps its default.
    /// </summary>
    private DirectNet(NetworkInterface? nic)
    {
        addressMap = Sources.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sources.json")).AddressMap;
        Nic = nic;
        if (nic == null)
        {
            ProviderDns = Array.Empty<IPAddress>();
            return;
        }
        var properties = nic.GetIPProperties();
        // Each index is read in its own try, so an adapter lacking one protocol still gets the
        // other index; a failure or a null result leaves 0.
        try { Index4 = properties.GetIPv4Properties()?.Index ?? 0; } catch { }
        try { Index6 = properties.GetIPv6Properties()?.Index ?? 0; } catch { }
        Local4 = properties.UnicastAddresses.Select(x => x.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        Gateway4 = properties.GatewayAddresses.Select(g => g.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork
                && !a.Equals(IPAddress.Any));
        // Because && binds tighter than ||, IPv4 servers pass unconditionally, and only IPv6
        // servers face the site-local and fec0: checks.
        ProviderDns = properties.DnsAddresses
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                || a.AddressFamily == AddressFamily.InterNetworkV6
                    && !a.IsIPv6SiteLocal
                    && !a.ToString().StartsWith("fec0:", StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Физический интерфейс, через который идёт маршрут в интернет:
    /// ищется по индексу интерфейса IPv4. Без привязки или если интерфейс
    /// не найден, объект работает без привязки к адаптеру.
    /// </summary>
    public static DirectNet Find(bool bind = true)
    {
        // Unbound mode: sockets carry no interface index, and with ProviderDns empty DnsServers
        // yields only the fixed public server.
        if (!bind)
            return new DirectNet(null);

        // An index of 0 matches no adapter, so the search below then returns no adapter and nic
        // stays null.
        var index = Planner.ServerPing.PhysicalInterfaceIndex();
        NetworkInterface? nic = null;
        try
        {
            // An adapter whose IPv4 properties throw counts as non-matching instead of aborting
            // the search; a failure listing adapters also leaves nic null.
            nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x =>
            {
                try
                {
                    return index != 0 && x.GetIPProperties().GetIPv4Properties()?.Index == index;
                }
                catch
                {
                    return false;
                }
            });
        }
        catch { }
        return new DirectNet(nic);
    }

    /// <summary>
    /// Диагноз в одну строку без технарского жаргона: какой адаптер
    /// нашли, есть ли IPv6 и что дал провайдер.
    /// </summary>
    public string Describe()
    {
        if (Nic == null)
            return "адаптер: не найден, проверка идёт без привязки к нему";
        var kind = Nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
            ? "Wi-Fi"
            : Nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "провод" : Nic.NetworkInterfaceType.ToString();
        // Speed is in bits per second and integer division drops the fraction, e.g. 54_500_000 is
        // shown as 54 Mbit/s.
        var speed = Nic.Speed > 0 ? $", скорость канала {Nic.Speed / 1_000_000} Мбит/с" : "";
        // Link-local IPv6 addresses are ignored, so only other IPv6 addresses count as having
        // IPv6.
        var v6 = Nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6
                && !a.Address.IsIPv6LinkLocal)
            ? ", есть IPv6" : ", IPv6 нет";
        var dns = ProviderDns.Count > 0 ? string.Join(", ", ProviderDns.Select(d => d.ToString())) : "не заданы";
        return $"адаптер: {kind}, «{Nic.Description}»{speed}{v6}; шлюз {Gateway4?.ToString() ?? "?"}, DNS {dns}";
    }

    /// <summary>Адрес, куда на деле слать вместо названного: по карте из sources.json, иначе он сам.</summary>
    public IPAddress Map(IPAddress address)
        => addressMap.TryGetValue(address.ToString(), out var to) ? IPAddress.Parse(to) : address;

    public bool IsWifi => Nic?.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;

    public Socket Tcp(AddressFamily family)
    {
        // NoDelay sends small probe writes at once; the socket is bound to the adapter before it
        // is returned, so the caller connects afterwards.
        var sock = new Socket(family, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        Bind(sock, family);
        return sock;
    }

    public Socket Udp(AddressFamily family)
    {
        var sock = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
        Bind(sock, family);
        return sock;
    }

    /// <summary>
    /// Привязка сокета к интерфейсу по индексу: пакет помечается индексом
    /// исходящего интерфейса. Если система опцию не принимает, сокет
    /// остаётся без привязки.
    /// </summary>
    private void Bind(Socket socket, AddressFamily family)
    {
        // The IPv4 index is passed in network byte order and the IPv6 index as is, e.g. IPv4 index
        // 12 on a little-endian host becomes 201326592 (0x0C000000).
        try
        {
            if (family == AddressFamily.InterNetwork && Index4 != 0)
                socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)31 /*IP_UNICAST_IF*/,
                    IPAddress.HostToNetworkOrder(Index4));
            else if (family == AddressFamily.InterNetworkV6 && Index6 != 0)
                socket.SetSocketOption(SocketOptionLevel.IPv6, (SocketOptionName)31 /*IPV6_UNICAST_IF*/, Index6);
        }
        catch (SocketException)
        {
        }
    }

    /// <summary>
    /// The wait on the async handle bounds the connect by timeoutMillis. Any failure, including a
    /// refusal surfaced by EndConnect, disposes the socket before rethrowing, so the caller owns a
    /// socket only on success.
    /// </summary>
    public Socket Connect(IPAddress address, int port, int timeoutMillis)
    {
        var socket = Tcp(address.AddressFamily);
        try
        {
            var connect = socket.BeginConnect(new IPEndPoint(address, port), null, null);
            if (!connect.AsyncWaitHandle.WaitOne(timeoutMillis))
            {
                socket.Close();
                throw new TimeoutException($"TCP: нет ответа за {timeoutMillis} мс");
            }
            socket.EndConnect(connect);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// TLS поверх уже привязанного сокета. Сертификат сервера не
    /// проверяется: разведке нужна доступность узла.
    /// </summary>
    public static SslStream Tls(Socket socket, string sni, int timeoutMillis)
    {
        // Timeouts go on the socket because the handshake's blocking reads run through the
        // NetworkStream. That stream does not own the socket, so disposing the SslStream leaves
        // the socket for the caller to close.
        socket.ReceiveTimeout = timeoutMillis;
        socket.SendTimeout = timeoutMillis;
        var ssl = new SslStream(new NetworkStream(socket, false), false, (_, _, _, _) => true);
        ssl.AuthenticateAsClient(sni, null, TlsProtocols, false);
        return ssl;
    }

    /// <summary>
    /// Резолв имени мимо туннеля. Сначала DNS-серверы провайдера и
    /// публичный DNS по UDP, затем DNS-over-HTTPS. Ответ кешируется на
    /// время запуска.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<IReadOnlyList<IPAddress>>> resolveCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Comma-separated list of each distinct resolver that produced an answer this run, in order of
    /// first use; empty until then.
    /// </summary>
    public string ResolverUsed => resolverUsed;
    /// <summary>
    /// Volatile so that readers on other threads see the latest string NoteResolver stored.
    /// </summary>
    private volatile string resolverUsed = "";

    public IReadOnlyList<IPAddress> Resolve(string host)
    {
        try
        {
            // Caching the task rather than its result lets concurrent lookups of one host share a
            // single ResolveNow call. GetResult rethrows the original exception, and a
            // DnsNameException is not caught, so a nonexistent name stays cached and later calls
            // rethrow it without asking again.
            return resolveCache.GetOrAdd(host, h => Task.Run(() => ResolveNow(h))).GetAwaiter().GetResult();
        }
        catch (IOException)
        {
            // Nobody answered: the next lookup asks again instead of getting this failure from the cache.
            resolveCache.TryRemove(host, out _);
            throw;
        }
    }

    /// <summary>
    /// A server counts as working only if its A query succeeds; the AAAA query is best effort and a
    /// failure leaves the IPv6 part empty. A reply with code 0 but no records returns an empty list
    /// rather than moving on.
    /// </summary>
    private IReadOnlyList<IPAddress> ResolveNow(string host)
    {
        // Collects one message per failed server; only the first three reach the final
        // IOException.
        var failures = new List<string>();
        foreach (var server in DnsServers())
        {
            try
            {
                // Type 1 asks for A records and type 28 for AAAA.
                var v4 = Query(server, host, 1);
                IReadOnlyList<IPAddress> v6;
                try
                {
                    v6 = Query(server, host, 28);
                }
                catch
                {
                    v6 = Array.Empty<IPAddress>();
                }
                NoteResolver($"DNS {server}");
                return v4.Concat(v6).ToArray();
            }
            catch (DnsNameException)
            {
                // A nonexistent name ends the whole search without asking other servers, and the
                // server is still recorded as the resolver used.
                NoteResolver($"DNS {server}");
                throw;
            }
            catch (Exception ex)
            {
                // Timeouts, socket errors and non-zero response codes only move the loop on to the
                // next server.
                failures.Add($"{server}: {ex.Message}");
            }
        }

        // Reached only when every UDP server failed.
        foreach (var (dohIp, dohHost) in dohServers)
        {
            try
            {
                var v4 = QueryDoh(dohIp, dohHost, host, 1);
                IReadOnlyList<IPAddress> v6;
                try
                {
                    v6 = QueryDoh(dohIp, dohHost, host, 28);
                }
                catch
                {
                    v6 = Array.Empty<IPAddress>();
                }
                NoteResolver($"DNS-over-HTTPS {dohHost} (порт 53 мимо туннеля закрыт)");
                return v4.Concat(v6).ToArray();
            }
            catch (DnsNameException)
            {
                // Ends the search here too, but without recording the DoH server in ResolverUsed.
                throw;
            }
            catch (Exception ex)
            {
                failures.Add($"{dohHost}: {ex.Message}");
            }
        }
        // E.g. with two provider servers, the public server and both DoH servers all failing, only
        // the first three of five messages appear.
        throw new IOException("DNS не ответил: " + string.Join("; ", failures.Take(3)));
    }

    private void NoteResolver(string resolver)
    {
        // Lookups finish on several threads at once: the read and the write go together.
        lock (resolveCache)
            if (resolverUsed.Length == 0 || !resolverUsed.Contains(resolver))
                resolverUsed = resolverUsed.Length == 0 ? resolver : resolverUsed + ", " + resolver;
    }

    /// <summary>
    /// Yielded lazily, so servers after the first working one are never touched; provider servers
    /// come in adapter order and are not passed through Map.
    /// </summary>
    private IEnumerable<IPAddress> DnsServers()
    {
        foreach (var d in ProviderDns)
            yield return d;
        yield return Map(IPAddress.Parse("77.88.8.8"));
    }

    /// <summary>
    /// Обратное разрешение IPv4-адреса (запись PTR). Пустая строка, если
    /// записи нет или никто не ответил.
    /// </summary>
    public string Ptr(IPAddress address, int timeoutMillis = 1500)
    {
        var octets = address.GetAddressBytes();
        // IPv6 addresses give 16 bytes and get no lookup.
        if (octets.Length != 4)
            return "";
        var rev = $"{octets[3]}.{octets[2]}.{octets[1]}.{octets[0]}.in-addr.arpa";
        foreach (var server in DnsServers())
        {
            try
            {
                // One try per server with query type 12. Any failure, including a nonexistent
                // name, moves on, while the first server that answers decides the result even if
                // it holds no PTR record.
                var reply = Exchange(server, BuildQuery(rev, 12, out var id), id, timeoutMillis, 1);
                var name = ParseAnswers(reply, 12).OfType<string>().FirstOrDefault();
                return name?.TrimEnd('.') ?? "";
            }
            catch { }
        }
        return "";
    }

    public IReadOnlyList<IPAddress> Query(IPAddress server, string host, int type, int timeoutMillis = 1500, int tries = 2)
    {
        var packet = BuildQuery(host, type, out var id);
        var reply = Exchange(server, packet, id, timeoutMillis, tries);
        return ParseAnswers(reply, type).OfType<IPAddress>().ToArray();
    }

    /// <summary>
    /// The socket is bound to the adapter through Udp and disposed on return. Each try resends the
    /// same packet with the same id and then reads until its deadline. Replies shorter than the
    /// 12-byte header or with another id are dropped, and a receive timeout ends the try early.
    /// After all tries fail, TimeoutException follows.
    /// </summary>
    private byte[] Exchange(IPAddress server, byte[] packet, ushort id, int timeoutMillis, int tries)
    {
        using var sock = Udp(server.AddressFamily);
        sock.ReceiveTimeout = timeoutMillis;
        var point = new IPEndPoint(server, 53);
        for (var i = 0; i < tries; i++)
        {
            sock.SendTo(packet, point);
            var until = Environment.TickCount + timeoutMillis;
            var buf = new byte[4096];
            // Subtracting before comparing with zero stays correct when TickCount wraps past
            // int.MaxValue.
            while (Environment.TickCount - until < 0)
            {
                // A fresh endpoint each time, because ReceiveFrom overwrites it with the sender.
                EndPoint any = new IPEndPoint(server.AddressFamily == AddressFamily.InterNetwork
                    ? IPAddress.Any : IPAddress.IPv6Any, 0);
                int n;
                try
                {
                    n = sock.ReceiveFrom(buf, ref any);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    break;
                }
                // The id bytes are compared in the big-endian order BuildQuery wrote them.
                if (n >= 12 && buf[0] == (byte)(id >> 8) && buf[1] == (byte)id)
                    return buf.Take(n).ToArray();
            }
        }
        throw new TimeoutException("нет ответа");
    }

    private IReadOnlyList<IPAddress> QueryDoh(string ip, string dohHost, string host, int type)
    {
        var query = BuildQuery(host, type, out _);
        // The id is never checked on this path, so it is zeroed.
        query[0] = query[1] = 0;
        using var connection = Connect(Map(IPAddress.Parse(ip)), 443, 4000);
        connection.ReceiveTimeout = 4000;
        connection.SendTimeout = 4000;
        // Unlike Tls, this uses the default certificate validation. "Connection: close" makes the
        // server end the stream after the reply, which is what stops ReadAll.
        using var ssl = new SslStream(new NetworkStream(connection, false), false);
        ssl.AuthenticateAsClient(dohHost, null, SslProtocols.Tls12, false);
        var request = Encoding.ASCII.GetBytes(
            $"POST /dns-query HTTP/1.1\r\nHost: {dohHost}\r\nContent-Type: application/dns-message\r\n"
            + $"Accept: application/dns-message\r\nContent-Length: {query.Length}\r\nConnection: close\r\n\r\n")
            .Concat(query).ToArray();
        ssl.Write(request, 0, request.Length);
        ssl.Flush();
        var reply = HttpBody(ReadAll(ssl, 65536));
        // Anything shorter cannot hold a DNS header, and ParseAnswers reads header bytes without a
        // length check.
        if (reply.Length < 12)
            throw new IOException("пустой ответ DoH");
        return ParseAnswers(reply, type).OfType<IPAddress>().ToArray();
    }

    /// <summary>
    /// The limit is checked before each read, so the result can overshoot it. E.g. at 65535 bytes
    /// with limit 65536, one more read can add 8192 and return 73727. An IOException after data has
    /// arrived counts as the end, but before any data it propagates.
    /// </summary>
    internal static byte[] ReadAll(Stream stream, int limit)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        while (memory.Length < limit)
        {
            int read;
            try
            {
                read = stream.Read(buffer, 0, buffer.Length);
            }
            catch (IOException) when (memory.Length > 0)
            {
                break;
            }
            if (read <= 0)
                break;
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }

    internal static byte[] HttpBody(byte[] response)
    {
        // ASCII maps one byte to one character, so the index in the text equals the byte offset in
        // response.
        var text = Encoding.ASCII.GetString(response);
        var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (split < 0)
            return Array.Empty<byte>();
        var head = text.Substring(0, split);
        var body = response.Skip(split + 4).ToArray();
        // Without chunking, everything after the blank line is the body. The search ignores case
        // but expects exactly one space after the colon.
        if (head.IndexOf("transfer-encoding: chunked", StringComparison.OrdinalIgnoreCase) < 0)
            return body;
        var result = new List<byte>();
        var i = 0;
        while (i < body.Length)
        {
            var lineEnd = FindCrLf(body, i);
            // The chunk size is hex with any ";" extension dropped, e.g. "1f;x" gives 31. A zero
            // size, an unparsable line or a missing CRLF ends decoding.
            if (lineEnd < 0 || !int.TryParse(Encoding.ASCII.GetString(body, i, lineEnd - i).Split(';')[0].Trim(), System.Globalization.NumberStyles.HexNumber, null, out var length) || length == 0)
                break;
            i = lineEnd + 2;
            result.AddRange(body.Skip(i).Take(length));
            // Skips the chunk data and the CRLF that follows it.
            i += length + 2;
        }
        return result.ToArray();
    }

    /// <summary>
    /// Returns the index of the CR in the first CRLF at or after start, or -1 if none.
    /// </summary>
    private static int FindCrLf(byte[] data, int start)
    {
        for (var i = start; i + 1 < data.Length; i++)
            if (data[i] == 13 && data[i + 1] == 10)
                return i;
        return -1;
    }

    /// <summary>
    /// The header holds the id, flags 0x0100 asking for recursion, one question and zero counts
    /// elsewhere. Names become length-prefixed labels, e.g. "a.bc." gives 01 'a' 02 'b' 'c' 00,
    /// followed by the big-endian type and class 1.
    /// </summary>
    public static byte[] BuildQuery(string name, int type, out ushort id)
    {
        id = (ushort)Interlocked.Increment(ref nextQueryId);
        var packet = new List<byte>
        {
            (byte)(id >> 8), (byte)id, 0x01, 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0,
        };
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            packet.Add((byte)bytes.Length);
            packet.AddRange(bytes);
        }
        packet.Add(0);
        packet.Add((byte)(type >> 8));
        packet.Add((byte)type);
        packet.Add(0);
        packet.Add(1);
        return packet.ToArray();
    }

    /// <summary>
    /// Разбор ответа: записи A (тип 1), AAAA (28), PTR (12).
    /// Возвращаемый список смешанный: IPAddress для A/AAAA, string для PTR.
    /// </summary>
    public static List<object> ParseAnswers(byte[] reply, int type)
    {
        // NXDOMAIN: имя не существует. Отдельный тип исключения,
        // чтобы резолв не перебирал запасные серверы.
        var rcode = reply[3] & 0x0F;
        if (rcode == 3)
            throw new DnsNameException("имя не существует");
        if (rcode != 0)
            throw new IOException("DNS вернул код " + rcode);
        // Both calling paths have already ensured the 12-byte header exists.
        var qd = (reply[4] << 8) | reply[5];
        var an = (reply[6] << 8) | reply[7];
        var pos = 12;
        // Each question is a name followed by 4 bytes of type and class.
        for (var i = 0; i < qd; i++)
        {
            SkipName(reply, ref pos);
            pos += 4;
        }
        var result = new List<object>();
        // Stops when fewer than 10 bytes remain for type, class, TTL and data length; the type
        // sits at pos and the length at pos+8.
        for (var i = 0; i < an && pos + 10 <= reply.Length; i++)
        {
            SkipName(reply, ref pos);
            var rtype = (reply[pos] << 8) | reply[pos + 1];
            var rdLen = (reply[pos + 8] << 8) | reply[pos + 9];
            pos += 10;
            if (pos + rdLen > reply.Length)
                break;
            // Other record types, such as CNAME, are stepped over by their data length, so only
            // the requested type is returned.
            if (rtype == type)
            {
                // A or AAAA records with an unexpected length are skipped.
                if (type == 1 && rdLen == 4)
                    result.Add(new IPAddress(reply.Skip(pos).Take(4).ToArray()));
                else if (type == 28 && rdLen == 16)
                    result.Add(new IPAddress(reply.Skip(pos).Take(16).ToArray()));
                else if (type == 12)
                    result.Add(ReadName(reply, pos));
            }
            pos += rdLen;
        }
        return result;
    }

    /// <summary>
    /// A compression pointer takes two bytes and always ends the name, e.g. C0 0C advances pos by
    /// 2.
    /// </summary>
    private static void SkipName(byte[] reply, ref int pos)
    {
        while (pos < reply.Length)
        {
            var b = reply[pos];
            if (b == 0)
            {
                pos++;
                return;
            }
            if ((b & 0xC0) == 0xC0)
            {
                pos += 2;
                return;
            }
            pos += b + 1;
        }
    }

    private static string ReadName(byte[] reply, int start)
    {
        var labels = new List<string>();
        var pos = start;
        var jumps = 0;
        // The jump limit stops pointer loops from spinning forever.
        while (pos < reply.Length && jumps < 20)
        {
            var len = reply[pos];
            if (len == 0)
                break;
            if ((len & 0xC0) == 0xC0)
            {
                // The offset is the low 6 bits of the first byte joined with the second byte, e.g.
                // C0 0C jumps to offset 12.
                pos = ((len & 0x3F) << 8) | reply[pos + 1];
                jumps++;
                continue;
            }
            // The label length is clamped to the bytes left in the reply.
            labels.Add(Encoding.ASCII.GetString(reply, pos + 1, Math.Min(len, reply.Length - pos - 1)));
            pos += len + 1;
        }
        return string.Join(".", labels);
    }

    /// <summary>
    /// Marks a name the server reports as nonexistent, so ResolveNow stops searching and Resolve
    /// keeps the failure cached.
    /// </summary>
    public sealed class DnsNameException : Exception
    {
        public DnsNameException(string message) : base(message) { }
    }
}
