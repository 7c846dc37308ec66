namespace MiveNix.Core.Model;

/// <summary>Протокол входа; у каждого своя схема ссылки (ProtocolExtensions.Scheme).</summary>
public enum Protocol
{
    Vless,
    Trojan,
    Shadowsocks,
    Hysteria2,
    Tuic,
}
