/*
 * Sends one IPv4 ICMP echo through the Windows ICMP helper API, with a caller-chosen TTL, payload
 * size, timeout and don't-fragment flag, and classifies the result. Send opens an ICMP handle and
 * an unmanaged reply buffer, makes a blocking IcmpSendEcho2Ex call, reads the replying address,
 * status and round-trip time from the start of the buffer, and maps the status to an Outcome.
 * After the handle is created, the buffer and handle are released in finally on every path, and
 * failures inside the call come back as an Echo with Outcome.Error rather than as exceptions.
 */
using System;
using System.Diagnostics;
using System.Net;
using Runtime = System.Runtime.InteropServices;
using Sockets = System.Net.Sockets;

namespace MiveNix.Core.Recon;

/// <summary>Windows ICMP echo via IcmpSendEcho2Ex - the raw-socket route needs elevation,
/// which the probe deliberately avoids (the whole point is reading in-path *routers*).</summary>
public static class Icmp {
    const uint IP_SUCCESS = 0;
    const uint IP_DEST_NET_UNREACHABLE = 11002;
    const uint IP_DEST_HOST_UNREACHABLE = 11003;
    const uint IP_DEST_PROT_UNREACHABLE = 11004;
    const uint IP_DEST_PORT_UNREACHABLE = 11005;
    const uint IP_REQ_TIMED_OUT = 11010;
    const uint IP_PACKET_TOO_BIG = 11009;
    const uint IP_TTL_EXPIRED_TRANSIT = 11013;
    const uint IP_TTL_EXPIRED_REASSEM = 11014;
    /// <summary>
    /// Set in the option Flags when dontFragment is true, so an oversized echo can come back as
    /// IP_PACKET_TOO_BIG instead of being fragmented.
    /// </summary>
    const byte IP_FLAG_DF = 0x2;

    public enum Outcome { Reply, TtlExpired, Timeout, Unreachable, TooBig, Error }

    /// <summary>
    /// From is the address that answered, such as a router when the TTL expires; Millis is 0 on
    /// timeout; Status is the raw IP status or Win32 error.
    /// </summary>
    public sealed record Echo(Outcome Outcome, IPAddress? From, int Millis, uint Status);

    [Runtime::StructLayout(Runtime::LayoutKind.Sequential)]
    struct IP_OPTION_INFORMATION {
        public byte Ttl, Tos, Flags, OptionsSize;
        public IntPtr OptionsData;
    }

    [Runtime::DllImport("iphlpapi.dll", SetLastError = true)]
    static extern IntPtr IcmpCreateFile();

    [Runtime::DllImport("iphlpapi.dll", SetLastError = true)]
    [return: Runtime::MarshalAs(Runtime::UnmanagedType.Bool)]
    static extern bool IcmpCloseHandle(IntPtr handle);

    [Runtime::DllImport("iphlpapi.dll", SetLastError = true)]
    static extern uint IcmpSendEcho2Ex(IntPtr icmp, IntPtr e, IntPtr apc, IntPtr apcCtx,
        uint src, uint dst, byte[] data, ushort dataLen, ref IP_OPTION_INFORMATION opt,
        IntPtr replyBuf, uint replySize, uint timeoutMillis);

    /// <summary>One echo. Failure is reported as Outcome.Error or Timeout.</summary>
    public static Echo Send(IPAddress destination, IPAddress? source, byte ttl = 128,
        int timeoutMillis = 2000, int size = 32, bool dontFragment = false) {
        // Addresses are packed into a uint below, so any non-IPv4 destination returns Error with
        // status 0.
        if (destination.AddressFamily != Sockets::AddressFamily.InterNetwork)
            return new Echo(Outcome.Error, null, 0, 0);

        var handle = IcmpCreateFile();
        // Both a zero handle and the invalid-handle value of -1 mean failure, and the Win32 error
        // becomes the status.
        if (handle == IntPtr.Zero || handle == new IntPtr(-1))
            return new Echo(Outcome.Error, null, 0, (uint)Runtime::Marshal.GetLastWin32Error());
        // For the default size of 32, this is 64 + 32 + 8 + 1024 = 1128 bytes.
        var replySize = 64 + size + 8 + 1024;   // Windows wants room for at least one error ICMP
        var replyBuf = Runtime::Marshal.AllocHGlobal(replySize);
        try {
            var data = new byte[size];
            // The payload cycles through 23 letters from 'a', so index 23 wraps back to 'a'.
            for (int i = 0; i < size; i++) data[i] = (byte)('a' + i % 23);

            var opt = new IP_OPTION_INFORMATION { Ttl = ttl, Flags = dontFragment ? IP_FLAG_DF : (byte)0 };

            // The network-order bytes are reinterpreted as a uint, so in memory they stay in
            // network order for the API; a null source gives 0.
            var src  = source == null ? 0u : BitConverter.ToUInt32(source.GetAddressBytes(), 0);
            var dst  = BitConverter.ToUInt32(destination.GetAddressBytes(), 0);

            var sw = Stopwatch.StartNew();
            var ret = IcmpSendEcho2Ex(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                                      src, dst, data, (ushort)size, ref opt, replyBuf, (uint)replySize, (uint)timeoutMillis);
            // Elapsed time is clamped to at least 1 ms and is used only when the call returns no
            // reply.
            var fallback = Math.Max(1, (int)sw.ElapsedMilliseconds);

            IPAddress? from = null;
            uint status;
            int millis = fallback;
            // A return of 0 means no reply was stored, so the last error supplies the status, and
            // a code such as IP_REQ_TIMED_OUT still maps below.
            if (ret == 0) {
                status = (uint)Runtime::Marshal.GetLastWin32Error();
            } else {
                var rawAddress = Runtime::Marshal.ReadInt32(replyBuf, 0);   // Address  (+0)
                status = (uint)Runtime::Marshal.ReadInt32(replyBuf, 4);     // Status   (+4)
                // Round-trip time is clamped to at least 1, so a Millis of 0 appears only for
                // timeouts and errors.
                millis = Math.Max(1, Runtime::Marshal.ReadInt32(replyBuf, 8));
                // GetBytes reverses the earlier ToUInt32, restoring the network-order bytes.
                from = new IPAddress(BitConverter.GetBytes((uint)rawAddress));
            }

            var outcome = status switch {
                IP_SUCCESS                                  => Outcome.Reply,
                IP_TTL_EXPIRED_TRANSIT or IP_TTL_EXPIRED_REASSEM => Outcome.TtlExpired,
                IP_REQ_TIMED_OUT                            => Outcome.Timeout,
                IP_PACKET_TOO_BIG                           => Outcome.TooBig,
                IP_DEST_NET_UNREACHABLE or IP_DEST_HOST_UNREACHABLE or
                IP_DEST_PROT_UNREACHABLE or IP_DEST_PORT_UNREACHABLE
                                                            => Outcome.Unreachable,
                _                                           => Outcome.Error
            };
            return new Echo(outcome, from, outcome == Outcome.Timeout ? 0 : millis, status);
        } catch {
            return new Echo(Outcome.Error, null, 0, 0);
        } finally {
            Runtime::Marshal.FreeHGlobal(replyBuf);
            IcmpCloseHandle(handle);
        }
    }
}
