namespace MiveNix.Core.Model;

/// <summary>
/// Транспорт под VLESS/Trojan. Записи печатают все свои поля, поэтому ToString
/// входит в Entry.Tag и отличает входы с разным транспортом.
/// </summary>
public abstract record Transport
{
    public sealed record Tcp : Transport
    {
        public static readonly Tcp Instance = new();
    }

    public sealed record WebSocket(string Path, string Host, int EarlyDataSize, string EarlyDataHeader) : Transport;

    public sealed record Grpc(string ServiceName) : Transport;

    public sealed record HttpUpgrade(string Path, string Host) : Transport;

    public sealed record XHttp(string Path, string Host, string Mode, string Extra) : Transport;
}
