namespace MiveNix.Core.Recon;

/// <summary>
/// The defaults describe a TLS probe on port 443 that transfers 256 KiB.
/// </summary>
public sealed record ReconTarget(
    ReconGroup Group,
    string Label,
    string ConnectHost,
    int Port = 443,
    string? SniName = null,
    ProbeKind Kind = ProbeKind.Tls,
    string Path = "/",
    int Bytes = ReconPlan.DownloadBytes,
    int Samples = 0,
    bool Ipv6 = false)
{
    /// <summary>The server name to present: the explicit SNI name, else the connect host.</summary>
    public string Sni => SniName ?? ConnectHost;
}
