/*
 * Builds a short label for an entry. It starts with the protocol name in upper case. It adds " · "
 * and the transport and encryption layers joined with "+", or gives the protocol alone when
 * neither layer applies. Only Vless and Trojan entries supply a transport.
 */
using System.Linq;
using MiveNix.Core.Model;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Человеческое описание входа: протокол, транспорт и слой шифрования, по которому он идёт.
/// </summary>
public static class EntryText
{
	public static string Describe(Entry e)
	{
		string protocol = e.Protocol.ToString().ToUpperInvariant();
		string[] parts = new string[2]
		{
			(((e as Entry.Vless)?.Transport ?? (e as Entry.Trojan)?.Transport) switch
			{
				Model.Transport.WebSocket => "WS", 
				Model.Transport.Grpc => "gRPC", 
				Model.Transport.HttpUpgrade => "HTTPUpgrade", 
				Model.Transport.XHttp => "XHTTP", 
				_ => "", 
			}),
			((e.Tls?.Reality != null) ? "Reality" : ((e.Tls != null) ? (e.Tls.Alpn.Contains("h3") ? "QUIC" : "TLS") : ""))
		};
		// Empty parts are dropped, so WebSocket over plain TLS gives "WS+TLS" and an entry with no
		// transport and only TLS gives "TLS".
		string layers = string.Join("+", parts.Where(part => part.Length > 0));
		if (layers.Length <= 0)
		{
			return protocol;
		}
		return protocol + " · " + layers;
	}
}
