/*
 * Models proxy endpoints as an abstract Entry with sealed nested subclasses for Vless, Trojan,
 * Shadowsocks, Hysteria2 and Tuic, each holding its own credentials and optional transport and TLS
 * settings. Each subclass builds a pipe-separated Identity string from its connection fields, and
 * the base class hashes it into a short cached Tag. Priority gives a per-protocol ordering value,
 * which Vless refines by transport and TLS shape. All fields are read-only after construction
 * apart from AvoidFirst and the lazily filled tag cache.
 */
using MiveNix.Core.Framing;

namespace MiveNix.Core.Model;

/// <summary>
/// A single proxy endpoint.
/// </summary>
public abstract class Entry
{
    private readonly string _name;
    private readonly string _server;
    private readonly int _port;

    protected Entry(string name, string server, int port)
    {
        _name = name;
        _server = server;
        _port = port;
    }

    public string Name => _name;
    public string Server => _server;
    public int Port => _port;

    public abstract Protocol Protocol { get; }

    /// <summary>TLS block, or null when the protocol does not carry one at this layer.</summary>
    public abstract TlsSettings? Tls { get; }

    /// <summary>
    /// Filled on the first Tag read and reused afterwards, so Identity is hashed at most once per
    /// instance.
    /// </summary>
    private string? _tag;

    /// <summary>Stable content-derived id.</summary>
    public string Tag => _tag ??= $"{Protocol.Scheme()}-{Sha256Hex.ToHex(Sha256Hex.Hash(System.Text.Encoding.UTF8.GetBytes(Identity()))).Substring(0, 8)}";

    /// <summary>
    /// Ping-order tie-breaker.
    /// </summary>
    public virtual int Priority => Protocol == Protocol.Hysteria2 ? 3
                                 : Protocol == Protocol.Tuic ? 5
                                 : 6;

    /// <summary>Вход недавно не отвечал в этой сети: при смене входа он пробуется последним (ставит Supervisor по памяти сети).</summary>
    public bool AvoidFirst { get; set; }

    /// <summary>
    /// Must include every field that makes one endpoint distinct from another, since Tag is derived
    /// only from this string.
    /// </summary>
    protected abstract string Identity();

    /// <summary>Display label: the name, or host:port when the link carried none.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? $"{Server}:{Port}" : Name;

    public override string ToString() => $"{Protocol} {DisplayName} [{Tag}]";

    public sealed class Vless : Entry
    {
        private readonly string _uuid;
        private readonly string _flow;
        private readonly Transport _transport;
        private readonly TlsSettings? _tls;

        /// <summary>
        /// Unlike the other TLS-capable subclasses, a missing tls stays null here, so Tls can be
        /// null for a Vless entry; a missing transport becomes Transport.Tcp.Instance.
        /// </summary>
        public Vless(string name, string server, int port, string uuid, string flow = "", Transport? transport = null, TlsSettings? tls = null)
            : base(name, server, port)
        {
            _uuid = uuid;
            _flow = flow;
            _transport = transport ?? Transport.Tcp.Instance;
            _tls = tls;
        }

        public string Uuid => _uuid;
        public string Flow => _flow;
        public Transport Transport => _transport;

        public override TlsSettings? Tls => _tls;

        public override Protocol Protocol => Protocol.Vless;

        /// <summary>
        /// Flow is part of the identity, so the same server and UUID with a different flow yields a
        /// different Tag.
        /// </summary>
        protected override string Identity() => $"vless|{Server}|{Port}|{Uuid}|{Flow}|{Transport}|{Tls}";

        /// <summary>
        /// Websocket over TLS first, then xhttp advertising h3, then xhttp
        /// behind Reality.
        /// </summary>
        public override int Priority
        {
            get
            {
                if (Transport is Transport.WebSocket && Tls != null)
                    return 1;
                // The ALPN match ignores case, so "H3" counts the same as "h3".
                if (Transport is Transport.XHttp && Tls != null && Tls.Alpn.Any(a => string.Equals(a, "h3", StringComparison.OrdinalIgnoreCase)))
                    return 2;
                // Tls?.Reality guards against a Vless entry with no TLS block; an XHttp entry that
                // also advertises h3 has already returned 2 above.
                if (Transport is Transport.XHttp && Tls?.Reality != null)
                    return 3;
                return 4;
            }
        }
    }

    public sealed class Trojan : Entry
    {
        private readonly string _password;
        private readonly Transport _transport;
        private readonly TlsSettings? _tls;

        public Trojan(string name, string server, int port, string password, Transport? transport = null, TlsSettings? tls = null)
            : base(name, server, port)
        {
            _password = password;
            _transport = transport ?? Transport.Tcp.Instance;
            // A missing TLS block is replaced with a default TlsSettings, so Tls is never null for
            // Trojan.
            _tls = tls ?? new TlsSettings("", false, null, "", null);
        }

        public string Password => _password;
        public Transport Transport => _transport;

        public override TlsSettings? Tls => _tls;

        public override Protocol Protocol => Protocol.Trojan;

        protected override string Identity() => $"trojan|{Server}|{Port}|{Password}|{Transport}|{Tls}";
    }

    public sealed class Shadowsocks : Entry
    {
        private readonly string _method;
        private readonly string _password;

        public Shadowsocks(string name, string server, int port, string method, string password)
            : base(name, server, port)
        {
            _method = method;
            _password = password;
        }

        public string Method => _method;
        public string Password => _password;
        /// <summary>
        /// Shadowsocks has no TLS block, so Tls is always null and the Identity below leaves it
        /// out.
        /// </summary>
        public override TlsSettings? Tls => null;
        public override Protocol Protocol => Protocol.Shadowsocks;

        protected override string Identity() => $"ss|{Server}|{Port}|{Method}|{Password}";
    }

    public sealed class Hysteria2 : Entry
    {
        private readonly string _password;
        private readonly string _obfsPassword;
        private readonly string _portRange;
        private readonly int _upMbps;
        private readonly int _downMbps;
        private readonly TlsSettings? _tls;

        public Hysteria2(string name, string server, int port, string password,
                         string obfsPassword = "", string portRange = "",
                         int upMbps = 0, int downMbps = 0, TlsSettings? tls = null)
            : base(name, server, port)
        {
            _password = password;
            _obfsPassword = obfsPassword;
            _portRange = portRange;
            _upMbps = upMbps;
            _downMbps = downMbps;
            // As with Trojan, a missing TLS block is replaced by a default instance, so Tls is
            // never null here.
            _tls = tls ?? new TlsSettings("", false, null, "", null);
        }

        public string Password => _password;
        public string ObfsPassword => _obfsPassword;
        public string PortRange => _portRange;
        public int UpMbps => _upMbps;
        public int DownMbps => _downMbps;

        public override TlsSettings? Tls => _tls;
        public override Protocol Protocol => Protocol.Hysteria2;

        /// <summary>
        /// UpMbps and DownMbps are left out, so changing only the bandwidth values keeps the same
        /// Tag.
        /// </summary>
        protected override string Identity() =>
            $"hysteria2|{Server}|{Port}|{Password}|{ObfsPassword}|{PortRange}|{Tls}";
    }

    public sealed class Tuic : Entry
    {
        private readonly string _uuid;
        private readonly string _password;
        private readonly string _congestionControl;
        private readonly string _udpRelayMode;
        private readonly TlsSettings? _tls;

        public Tuic(string name, string server, int port, string uuid, string password,
                    string congestionControl = "bbr", string udpRelayMode = "native",
                    TlsSettings? tls = null)
            : base(name, server, port)
        {
            _uuid = uuid;
            _password = password;
            _congestionControl = congestionControl;
            _udpRelayMode = udpRelayMode;
            // Tls is never null for Tuic because a missing block is replaced with a default
            // instance.
            _tls = tls ?? new TlsSettings("", false, null, "", null);
        }

        public string Uuid => _uuid;
        public string Password => _password;
        public string CongestionControl => _congestionControl;
        public string UdpRelayMode => _udpRelayMode;

        public override TlsSettings? Tls => _tls;
        public override Protocol Protocol => Protocol.Tuic;

        /// <summary>
        /// UdpRelayMode is left out of the identity, so entries differing only in relay mode share
        /// a Tag, while a change of CongestionControl gives a new one.
        /// </summary>
        protected override string Identity() =>
            $"tuic|{Server}|{Port}|{Uuid}|{Password}|{CongestionControl}|{Tls}";
    }
}
