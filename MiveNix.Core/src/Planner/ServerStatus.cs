/*
 * Asks up to three hosts in turn for a small JSON status document over a direct TLS connection on
 * port 443 and turns its "upstream" field into a verdict. CheckAsync walks the hosts.
 * FetchViaSocketAsync opens a socket and races DoFetchAsync against a timeout. DoFetchAsync sends
 * a hand-built HTTP/1.1 request and strips the headers, and Parse maps the body to Ok, Down or
 * Unknown. Fetch failures yield null and unreadable bodies yield Unknown, so one bad host only
 * moves the search on to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MiveNix.Core.Planner;

/// <summary>
/// Server-status check: fetches GET /mirror/status.json directly over TLS from the given hosts
/// and reads the "upstream" verdict.
/// </summary>
public static class ServerStatus
{
    public const string Path = "/mirror/status.json";

    public static async Task<UpstreamState> CheckAsync(
        IEnumerable<string> hosts, int timeoutMillis = 4000, CancellationToken ct = default)
    {
        // Cap candidates to 3 distinct host names to bound the worst-case wait.
        var candidateHosts = hosts.Where(static h => !string.IsNullOrWhiteSpace(h))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3);

        foreach (var host in candidateHosts)
        {
            // The token is checked only between hosts and is not passed into the fetch, so a fetch
            // already under way is bounded by the timeout instead.
            ct.ThrowIfCancellationRequested();
            var raw = await FetchViaSocketAsync(host, timeoutMillis);
            if (raw is null) continue;
            var state = Parse(raw);
            // Unknown covers unreadable bodies and unexpected values, so such a host does not end
            // the search; Ok or Down does.
            if (state != UpstreamState.Unknown)
            {
                return state; // first definitive verdict — stop probing subsequent hosts.
            }
        }
        return UpstreamState.Unknown;
    }

    public static UpstreamState Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return UpstreamState.Unknown;
            if (!doc.RootElement.TryGetProperty("upstream", out var upstream)
                || upstream.ValueKind != JsonValueKind.String) return UpstreamState.Unknown;
            // Matching is exact and case-sensitive: {"upstream":"ok"} gives Ok, while "OK" or a
            // missing field gives Unknown.
            return upstream.GetString() switch
            {
                "ok" => UpstreamState.Ok,
                "down" => UpstreamState.Down,
                _ => UpstreamState.Unknown,
            };
        }
        catch (JsonException) { return UpstreamState.Unknown; }
    }

    private static async Task<string?> FetchViaSocketAsync(string host, int timeout)
    {
        // The delay starts before the connect, so connect time counts against the same budget that
        // the fetch is raced against.
        var timeoutTask = Task.Delay(timeout);
        using var socket = await ServerPing.DirectSocketAsync(host, 443, timeout);
        if (socket is null) return null;
        try
        {
            // ownsSocket is false, so disposing the streams leaves the socket to be disposed by
            // its own using.
            using var network = new NetworkStream(socket, ownsSocket: false);
            using var ssl = new SslStream(network, leaveInnerStreamOpen: false);
            var fetch = DoFetchAsync(ssl, host);
            if (await Task.WhenAny(fetch, timeoutTask) != fetch)
            {
                // Closing the socket makes the pending handshake or read fail, ending the
                // abandoned fetch.
                socket.Close();
                // Observe the abandoned fetch so its failure is not left unobserved.
                _ = fetch.ContinueWith(static t => t.Exception, TaskScheduler.Default);
                return null;
            }
            return await fetch;
        }
        catch { return null; }
    }

    private static async Task<string?> DoFetchAsync(SslStream ssl, string hostName)
    {
        // The same hostName is also sent in the Host header below.
        await ssl.AuthenticateAsClientAsync(hostName, null, SslProtocols.Tls12, false);

        // Connection: close makes the server end the stream after the response, which lets the
        // read loop stop on a zero-byte read.
        var request = Encoding.ASCII.GetBytes(
            $"GET {Path} HTTP/1.1\r\n" +
            $"Host: {hostName}\r\n" +
            "User-Agent: Mozilla/5.0\r\n" +
            "Accept: application/json\r\n" +
            "Connection: close\r\n\r\n");
        await ssl.WriteAsync(request, 0, request.Length);
        await ssl.FlushAsync();

        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        // Reading also stops once 64 KiB have been kept; a longer body is cut off and then fails
        // to parse, giving Unknown.
        while ((read = await ssl.ReadAsync(chunk, 0, chunk.Length)) > 0
               && buffer.Length < 64 * 1024)
        {
            buffer.Write(chunk, 0, read);
        }
        var raw = Encoding.UTF8.GetString(buffer.ToArray());

        var bodyStart = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        // Only a literal "HTTP/1.1 200" status line is accepted; any other status, or a response
        // with no blank line after the headers, yields null.
        if (bodyStart < 0 || !raw.StartsWith("HTTP/1.1 200", StringComparison.Ordinal)) return null;
        // Adding 4 skips the CR LF CR LF separator, leaving just the body.
        return raw.Substring(bodyStart + 4);
    }
}
