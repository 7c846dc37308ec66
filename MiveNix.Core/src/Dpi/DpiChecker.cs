using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using MiveNix.Core.Recon;

namespace MiveNix.Core.Dpi;

/// <summary>Итог одной проверки.</summary>
public sealed class DpiCheckResult
{
    public bool Ok { get; set; }
    /// <summary>Сколько шла проверка, мс.</summary>
    public long Ms { get; set; }
    /// <summary>Сколько байт тела пришло.</summary>
    public long Bytes { get; set; }
    public string Detail { get; set; } = "";
}

/// <summary>
/// Проверка сервиса мимо туннеля через <see cref="DirectNet"/>: TLS на 443 с дроблением
/// ClientHello по приёму, HTTP-запрос и скачивание первых байт с замером скорости;
/// для QUIC — ответ сервера на UDP 443.
/// </summary>
public sealed class DpiChecker(DirectNet net)
{
    public DpiCheckResult Run(DpiCheck check, DpiFragment fragment, double minMbps, int timeoutMillis)
    {
        var clock = Stopwatch.StartNew();
        var result = new DpiCheckResult();
        try
        {
            var address = IPAddress.TryParse(check.Host, out var literal) ? literal
                : net.Resolve(check.Host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                  ?? throw new IOException("у имени нет адреса IPv4");
            if (check.IsQuic) Quic(address, timeoutMillis);
            else Https(check, fragment, address, minMbps, timeoutMillis, clock, result);
            result.Ok = result.Detail.Length == 0;
        }
        catch (Exception ex)
        {
            result.Detail = ex.InnerException?.Message ?? ex.Message;
        }
        result.Ms = clock.ElapsedMilliseconds;
        return result;
    }

    private void Https(DpiCheck check, DpiFragment fragment, IPAddress address, double minMbps, int timeoutMillis, Stopwatch clock, DpiCheckResult result)
    {
        using var socket = net.Connect(address, 443, timeoutMillis);
        using var ssl = fragment.Technique == DpiTechnique.None
            ? DirectNet.Tls(socket, check.Host, timeoutMillis)
            : Fragmented(socket, check.Host, fragment, timeoutMillis);
        var request = Encoding.ASCII.GetBytes($"GET {check.Path} HTTP/1.1\r\nHost: {check.Host}\r\nUser-Agent: Mozilla/5.0\r\nAccept: */*\r\nConnection: close\r\n\r\n");
        ssl.Write(request, 0, request.Length);
        ssl.Flush();

        // Заголовки ответа: достаточно строки статуса, код любой — ответ прошёл через DPI.
        var head = new MemoryStream();
        var buffer = new byte[16384];
        int split;
        while ((split = HeadEnd(head)) < 0)
        {
            if (clock.ElapsedMilliseconds > timeoutMillis) throw new TimeoutException($"нет ответа за {timeoutMillis} мс");
            var n = ssl.Read(buffer, 0, buffer.Length);
            if (n <= 0) throw new IOException("соединение закрыто до ответа");
            head.Write(buffer, 0, n);
        }
        var all = head.ToArray();
        var status = Encoding.ASCII.GetString(all, 0, Math.Min(all.Length, 64)).Split('\r')[0];
        if (!status.StartsWith("HTTP/", StringComparison.Ordinal)) throw new IOException("ответ не HTTP");
        result.Bytes = all.Length - split;
        if (check.Bytes <= 0) return;

        // Тело: блокировка по объёму рвёт или душит соединение после первых килобайт.
        var bodyClock = Stopwatch.StartNew();
        while (result.Bytes < check.Bytes)
        {
            if (clock.ElapsedMilliseconds > timeoutMillis) break;
            int n;
            try { n = ssl.Read(buffer, 0, buffer.Length); }
            catch (IOException) { break; }
            if (n <= 0) break;
            result.Bytes += n;
        }
        if (result.Bytes < check.Bytes)
        {
            result.Detail = $"скачано {result.Bytes} из {check.Bytes} байт";
            return;
        }
        var mbps = result.Bytes * 8 / 1e6 / Math.Max(bodyClock.Elapsed.TotalSeconds, 0.001);
        if (minMbps > 0 && mbps < minMbps)
            result.Detail = $"скорость {mbps:0.0} Мбит/с, нужно {minMbps:0.0}";
    }

    private static int HeadEnd(MemoryStream head)
    {
        var data = head.GetBuffer();
        for (var i = 3; i < head.Length; i++)
            if (data[i - 3] == 13 && data[i - 2] == 10 && data[i - 1] == 13 && data[i] == 10)
                return i + 1;
        return -1;
    }

    /// <summary>TLS, как у <see cref="DirectNet.Tls"/>, но первое сообщение клиента дробится по приёму.</summary>
    private static SslStream Fragmented(Socket socket, string sni, DpiFragment fragment, int timeoutMillis)
    {
        socket.ReceiveTimeout = timeoutMillis;
        socket.SendTimeout = timeoutMillis;
        var ssl = new SslStream(new FragmentStream(new NetworkStream(socket, false), fragment, sni), false, (_, _, _, _) => true);
        ssl.AuthenticateAsClient(sni, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
        return ssl;
    }

    /// <summary>
    /// QUIC: пакет Initial с версией, которой нет ни у кого (вида 0x?a?a?a?a), дополненный до 1200 байт.
    /// Сервер QUIC отвечает на него пакетом согласования версий — значит, UDP 443 до сервиса доходит.
    /// </summary>
    private void Quic(IPAddress address, int timeoutMillis)
    {
        using var socket = net.Udp(address.AddressFamily);
        socket.ReceiveTimeout = timeoutMillis;
        var packet = new byte[1200];
        var random = new byte[8];
        lock (Rng) Rng.NextBytes(random);
        packet[0] = 0xC0;
        packet[1] = 0x1a; packet[2] = 0x2a; packet[3] = 0x3a; packet[4] = 0x4a;
        packet[5] = 8;
        Array.Copy(random, 0, packet, 6, 8);
        packet[14] = 0;
        socket.SendTo(packet, new IPEndPoint(address, 443));
        var reply = new byte[1500];
        EndPoint from = new IPEndPoint(address.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
        int n;
        try { n = socket.ReceiveFrom(reply, ref from); }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
        {
            throw new TimeoutException($"UDP 443: нет ответа за {timeoutMillis} мс");
        }
        // Согласование версий: длинный заголовок, версия 0, эхом наш идентификатор соединения.
        if (n < 7 || (reply[0] & 0x80) == 0 || reply[1] != 0 || reply[2] != 0 || reply[3] != 0 || reply[4] != 0)
            throw new IOException("на UDP 443 ответил не QUIC");
    }

    private static readonly Random Rng = new();

    /// <summary>
    /// Поток под TLS: первую запись рукопожатия (ClientHello) режет на TLS-записи или на TCP-сегменты,
    /// как это делает ядро по приёму. Остальное идёт как есть.
    /// </summary>
    private sealed class FragmentStream(Stream inner, DpiFragment fragment, string sni) : Stream
    {
        private bool _helloSent;

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_helloSent || count <= 5 || buffer[offset] != 22)
            {
                inner.Write(buffer, offset, count);
                return;
            }
            _helloSent = true;
            var recordLength = 5 + (buffer[offset + 3] << 8 | buffer[offset + 4]);
            if (recordLength > count)
            {
                inner.Write(buffer, offset, count);
                return;
            }
            var pieces = Cuts(buffer, offset + 5, recordLength - 5);
            if (fragment.Technique == DpiTechnique.Record)
            {
                // Каждый кусок — своя запись с тем же заголовком. Без паузы все записи уходят одной
                // отправкой, как у Xray при interval 0.
                var records = new MemoryStream();
                foreach (var (from, length) in pieces)
                {
                    var record = new byte[5 + length];
                    Array.Copy(buffer, offset, record, 0, 3);
                    record[3] = (byte)(length >> 8);
                    record[4] = (byte)length;
                    Array.Copy(buffer, from, record, 5, length);
                    if (fragment.IntervalMax == 0) records.Write(record, 0, record.Length);
                    else Send(record, 0, record.Length);
                }
                if (records.Length > 0) inner.Write(records.ToArray(), 0, (int)records.Length);
            }
            else
            {
                // Сегменты: заголовок записи уходит с первым куском, дальше куски по одному.
                var first = true;
                foreach (var (from, length) in pieces)
                {
                    if (first) Send(buffer, offset, from - offset + length);
                    else Send(buffer, from, length);
                    first = false;
                }
            }
            if (count > recordLength) inner.Write(buffer, offset + recordLength, count - recordLength);
        }

        private void Send(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            inner.Flush();
            var pause = DpiFragment.Random(fragment.IntervalMin, fragment.IntervalMax);
            if (pause > 0) Thread.Sleep(pause);
        }

        /// <summary>Куски тела записи: по длинам из приёма или, без длин, по меткам имени в SNI.</summary>
        private List<(int from, int length)> Cuts(byte[] buffer, int start, int length)
        {
            var cuts = new List<int>();
            if (fragment.LengthMax > 0)
            {
                for (var at = DpiFragment.Random(fragment.LengthMin, fragment.LengthMax); at < length;
                     at += DpiFragment.Random(fragment.LengthMin, fragment.LengthMax))
                {
                    if (fragment.MaxSplit > 0 && cuts.Count + 1 >= fragment.MaxSplit) break;
                    cuts.Add(at);
                }
            }
            else
            {
                // Как sing-box: разрез перед каждой точкой имени сервера; имени нет — пополам.
                var name = Encoding.ASCII.GetBytes(sni);
                var at = IndexOf(buffer, start, length, name);
                if (at >= 0)
                    for (var i = 1; i < name.Length; i++)
                        if (name[i] == (byte)'.') cuts.Add(at - start + i);
                if (cuts.Count == 0) cuts.Add(length / 2);
            }
            var pieces = new List<(int, int)>();
            var previous = 0;
            foreach (var cut in cuts.Append(length))
            {
                pieces.Add((start + previous, cut - previous));
                previous = cut;
            }
            return pieces;
        }

        private static int IndexOf(byte[] buffer, int start, int length, byte[] value)
        {
            for (var i = start; i + value.Length <= start + length; i++)
            {
                var j = 0;
                while (j < value.Length && buffer[i + j] == value[j]) j++;
                if (j == value.Length) return i;
            }
            return -1;
        }

        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
