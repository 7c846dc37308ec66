/*
 * Lists the IPv4 CIDR blocks that cover everything outside the given CIDR strings. Complement
 * parses each input into an inclusive ulong start/end pair, sorts the pairs by start, and moves a
 * cursor across the 32-bit space; each gap before a range goes to Decompose, which cuts it into
 * aligned blocks that Ip formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace MiveNix.Core.Xray;

/// <summary>
/// Дополнение до CIDR, который никогда не содержит выбранные подсети.
/// </summary>
public static class CidrMath
{
    /// <summary>Возвращает CIDR-блоки полного IPv4 пространства, исключая <paramref name="excluded"/>.</summary>
    public static IReadOnlyList<string> Complement(IEnumerable<string> excluded)
    {
        // Диапазоны (uint) исключённых префиксов.
        var excludedRanges = excluded.Select(Parse).OrderBy(r => r.Start).ToList();
        // With nothing excluded, the whole address space is one block.
        if (excludedRanges.Count == 0) return new[] { "0.0.0.0/0" };

        var result = new List<string>();
        ulong cursor = 0;
        foreach (var (start, end) in excludedRanges)
        {
            if (start > cursor) result.AddRange(Decompose(cursor, start - 1));
            cursor = Math.Max(cursor, end + 1);
        }
        if (cursor <= uint.MaxValue) result.AddRange(Decompose(cursor, uint.MaxValue));
        return result;
    }

    private static (ulong Start, ulong End) Parse(string cidr)
    {
        var slash = cidr.IndexOf('/');
        var ip = IPAddress.Parse(slash < 0 ? cidr : cidr.Substring(0, slash));
        int prefix = slash < 0 ? 32 : int.Parse(cidr.Substring(slash + 1));
        var ipBytes = ip.GetAddressBytes();
        if (ipBytes.Length != 4) throw new ArgumentException("только IPv4: " + cidr);
        ulong value = (ulong)ipBytes[0] << 24 | (ulong)ipBytes[1] << 16 | (ulong)ipBytes[2] << 8 | ipBytes[3];
        ulong size = 1UL << (32 - prefix);
        ulong start = value & ~(size - 1);
        return (start, start + size - 1);
    }

    private static IEnumerable<string> Decompose(ulong from, ulong to)
    {
        while (from <= to)
        {
            // Максимально выровненный блок по границе from, не выходящий за to.
            int bits = 32;
            for (; bits > 0; bits--)
            {
                // Each pass tests whether from stays aligned to one prefix bit fewer; the loop
                // stops at the shortest prefix from fits.
                ulong mask = (~((1UL << (32 - (bits - 1))) - 1)) & 0xFFFFFFFFUL;
                if ((from & mask) != from) break;
            }
            ulong size = to - from + 1;
            // Ограничение размером оставшегося участка.
            int maxBitsBySize = 0;
            for (; maxBitsBySize < 32; maxBitsBySize++) if ((1UL << (maxBitsBySize + 1)) > size) break;
            int prefix = Math.Max(bits, 32 - maxBitsBySize);
            yield return $"{Ip(from)}/{prefix}";
            from += 1UL << (32 - prefix);
            if (from == 0) yield break;
        }
    }

    private static string Ip(ulong value) => $"{(value >> 24) & 0xFF}.{(value >> 16) & 0xFF}.{(value >> 8) & 0xFF}.{value & 0xFF}";
}
