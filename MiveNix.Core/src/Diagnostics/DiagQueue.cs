using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Stores generated diagnostic reports before they are published.
///
/// <para>The upload side may be offline. Keeping the rendered report on
/// disk means a failed upload does not lose the report.</para>
///
/// <para>Each operation is small and file based: atomically publish one
/// immutable report, then hand files out in timestamp order. A file is
/// deleted only when the caller removes it. A per-kind enqueue throttle
/// prevents a restart loop from filling the queue; manual submit bypasses
/// that throttle because the user explicitly chose to spend disk and
/// bandwidth.</para>
/// </summary>
public sealed class DiagQueue
{
    private readonly string directory;
    private readonly Func<long> now;
    private readonly int maxFileCount;
    private readonly long maxTotalBytes;
    private readonly long minGap;
    private readonly object sync = new();
    private readonly Random random = new();

    public static DiagKind? KindOf(string path)
    {
        string[] split = Path.GetFileName(path).Split('_');
        if (split.Length <= 1)
        {
            return null;
        }

        return DiagKinds.Parse(split[1]);
    }

    public static bool IsZip(string path) =>
        path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    public DiagQueue(
        string dir,
        Func<long>? clock = null,
        int maxFiles = 20,
        long maxBytes = 52_428_800,
        long minGapMillis = 5 * 60_000)
    {
        directory = dir;
        now = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        maxFileCount = maxFiles;
        maxTotalBytes = maxBytes;
        minGap = minGapMillis;
    }

    public const int MaxBodyBytes = 19_922_944;

    public string? Enqueue(DiagKind kind, byte[] body, bool zip = false, bool manual = false)
    {
        lock (sync)
        {
            Directory.CreateDirectory(directory);
            long current = now();

            var throttle = Path.Combine(directory, ".last-" + DiagKinds.Header(kind));
            long last = 0;
            try
            {
                if (File.Exists(throttle))
                {
                    _ = long.TryParse(File.ReadAllText(throttle).Trim(), out last);
                }
            }
            catch
            {
            }

            // A missing or unreadable stamp leaves last at 0, so the first report of a kind is
            // never throttled; manual submits skip the check but still reset the stamp.
            if (!manual && current - last < minGap)
            {
                return null;
            }

            File.WriteAllText(throttle, current.ToString());

            // Only text is cut, keeping the newest MaxBodyBytes bytes; zip archives are kept whole
            // because a truncated archive cannot be opened.
            var tail = zip || body.Length <= MaxBodyBytes
                ? body
                : body.Skip(body.Length - MaxBodyBytes).ToArray();
            // The timestamp is zero-padded to 14 digits so ordinal name order matches time order
            // in Pending and TrimToLimits; the kind sits in the second underscore field where
            // KindOf reads it, and the random suffix keeps two reports in the same millisecond
            // from colliding.
            string name =
                $"{current.ToString().PadLeft(14, '0')}_{DiagKinds.Header(kind)}_{random.Next(0x10000):x4}.{(zip ? "zip" : "txt")}";
            string dest = Path.Combine(directory, name);
            string temp = dest + ".tmp";
            // Writing to a .tmp file and then moving it means Pending, which skips .tmp names,
            // never hands out a half-written report.
            File.WriteAllBytes(temp, tail);
            File.Move(temp, dest);
            TrimToLimits();

            return dest;
        }
    }

    public IReadOnlyList<string> Pending()
    {
        lock (sync)
        {
            if (!Directory.Exists(directory))
            {
                return Array.Empty<string>();
            }

            return Directory.GetFiles(directory)
                .Where(
                    file =>
                        !Path.GetFileName(file).StartsWith(".", StringComparison.Ordinal) &&
                        !file.EndsWith(".tmp", StringComparison.Ordinal) &&
                        KindOf(file) != null)
                .OrderBy(Path.GetFileName, StringComparer.Ordinal)
                .ToArray();
        }
    }

    public void Remove(string path)
    {
        lock (sync)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }
    }

    private void TrimToLimits()
    {
        var entries = Pending().Select(path => new FileInfo(path)).ToList();
        long total = entries.Sum(info => info.Length);
        // Entries are oldest first, so the oldest files go until both limits hold; with the
        // defaults, a 21st file or a total above 50 MiB drops the oldest.
        while (entries.Count > 0 && (entries.Count > maxFileCount || total > maxTotalBytes))
        {
            // The size is subtracted even if the delete fails, so one locked file cannot stall the
            // loop.
            total -= entries[0].Length;
            try
            {
                entries[0].Delete();
            }
            catch
            {
            }

            entries.RemoveAt(0);
        }
    }
}
