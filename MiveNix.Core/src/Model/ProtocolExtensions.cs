/*
 * Maps Protocol values to lowercase URI scheme strings.
 */
using System;

namespace MiveNix.Core.Model
{
    public static class ProtocolExtensions
    {
        /// <summary>
        /// Shadowsocks becomes "ss"; unlisted values fall back to their enum name, lowercased with
        /// the invariant culture.
        /// </summary>
        public static string Scheme(this Protocol protocol) => protocol switch
        {
            Protocol.Vless        => "vless",
            Protocol.Trojan       => "trojan",
            Protocol.Shadowsocks  => "ss",
            Protocol.Hysteria2    => "hysteria2",
            Protocol.Tuic         => "tuic",
            _                     => protocol.ToString().ToLowerInvariant(),
        };
    }
}
