using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace MiveNix.Core;

/// <summary>
/// One DPI-bypass route: the service it covers, the strategy used for it, its
/// domains, QUIC handling and the optional typed Xray / sing-box outbounds.
/// </summary>
public sealed record DpiRoute(
    string Service,
    string Strategy,
    IReadOnlyList<string> Domains,
    bool BlockQuic,
    JsonObject? Xray,          // typed Xray outbound
    JsonObject? SingBox,       // typed sing-box outbound
    bool QuicDirect = false);
