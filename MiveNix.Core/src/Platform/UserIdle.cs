using System;
using System.Runtime.InteropServices;

namespace MiveNix.Core.Platform;

public static class UserIdle
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>
    /// Returns whole minutes since the last keyboard or mouse input.
    /// GetTickCount wraps around roughly every 49.7 days; uint subtraction gives
    /// the correct modular distance across one wraparound.
    /// </summary>
    public static int Minutes()
    {
        try
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            // A failed call reports zero idle minutes, the same as an active user.
            if (!GetLastInputInfo(ref info))
                return 0;
            // Environment.TickCount is a signed int; casting to uint restores the raw tick value
            // so the unchecked subtraction wraps. For example, a tick of 5 with dwTime 0xFFFFFFFB
            // gives 10 ms.
            var millis = unchecked((uint)Environment.TickCount - info.dwTime);
            // Integer division truncates, so 119,999 ms reports 1 minute.
            return (int)(millis / 60_000);
        }
        catch
        {
            // Treating this as "user is present" is the conservative choice.
            return 0;
        }
    }
}
