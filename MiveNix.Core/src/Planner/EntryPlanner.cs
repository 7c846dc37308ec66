using System;
using System.Collections.Generic;
using System.Linq;
using MiveNix.Core.Model;

namespace MiveNix.Core.Planner;

/// <summary>
/// Per-network memory of entry outcomes. Failures only deprioritize an entry
/// for a limited time; they never form a permanent blacklist.
/// </summary>
public sealed class NetworkMemory
{
    /// <summary>Tag of the last entry that connected successfully.</summary>
    public string? PreferredTag { get; set; }

    /// <summary>Unix epoch milliseconds of the latest success.</summary>
    public long LastSuccessAtEpochMillis { get; set; }

    /// <summary>Tag → unix epoch millis of the latest failure.</summary>
    public Dictionary<string, long> Failures { get; set; } = new();

    public void RecordSuccess(string tag, long now)
    {
        // A success both promotes the entry and clears its failure, so it is no longer treated as
        // dead.
        PreferredTag = tag;
        LastSuccessAtEpochMillis = now;
        Failures.Remove(tag);
    }

    public void RecordFailure(string tag, long now)
    {
        // A failing preferred entry stops being promoted; other tags keep their preference.
        if (PreferredTag == tag)
            PreferredTag = null;
        Failures[tag] = now;
    }

    /// <summary>
    /// Strictly less than the TTL, so a failure exactly ttlMillis old counts as alive again. A
    /// clock moved backwards makes now - t negative, which counts as dead.
    /// </summary>
    public bool IsRecentlyDead(string tag, long now, long ttlMillis = EntryPlanner.DeadTtlMillis)
        => Failures.TryGetValue(tag, out var t) && now - t < ttlMillis;
}

public static class EntryPlanner
{
    /// <summary>Сколько после провала entry считается недавно мёртвым (10 минут).</summary>
    public const long DeadTtlMillis = 600_000;

    /// <summary>
    /// Порядок попыток: запомненный entry первым, затем живые по приоритету.
    /// Мертвые — в конец, а не отбрасываются.
    /// </summary>
    public static IReadOnlyList<Entry> Order(IReadOnlyList<Entry> entries, NetworkMemory? memory, long now)
    {
        if (entries.Count == 0) return Array.Empty<Entry>();

        // OrderBy is stable, so entries with equal priority keep their input order.
        var byPriority = entries.OrderBy(c => c.Priority).ToList();
        // Only the first entry with that tag is remembered; a stale tag that matches no entry
        // yields null.
        var remembered = memory?.PreferredTag is null
            ? null
            : byPriority.FirstOrDefault(c => c.Tag == memory.PreferredTag);

        var alive = new List<Entry>();
        var dead = new List<Entry>();
        foreach (var c in byPriority)
        {
            // Reference equality on the remembered instance keeps it out of both lists, so it
            // appears once, even if it is recently dead.
            if (c == remembered) continue;
            if (memory is not null && memory.IsRecentlyDead(c.Tag, now, DeadTtlMillis))
                dead.Add(c);
            else
                alive.Add(c);
        }

        // Every input entry appears exactly once; dead entries go last instead of being dropped.
        var ordered = new List<Entry>(entries.Count);
        if (remembered is not null) ordered.Add(remembered);
        ordered.AddRange(alive);
        ordered.AddRange(dead);
        return ordered;
    }

    /// <summary>Первый entry с положительной измеренной задержкой.</summary>
    public static Entry? FirstAlive(
        IReadOnlyList<Entry> ordered,
        IReadOnlyDictionary<string, int> delays)
        => ordered.FirstOrDefault(c => delays.GetValueOrDefault(c.Tag) > 0);

    /// <summary>
    /// Следующий entry после провала: первый живой по замеру среди оставшихся,
    /// иначе просто первый оставшийся.
    /// </summary>
    public static Entry? Next(
        IReadOnlyList<Entry> ordered,
        string failedTag,
        IReadOnlyDictionary<string, int> delays)
    {
        // Filtering removes every entry with the failed tag. An empty remainder gives null, and a
        // missing or zero delay counts as not alive.
        var rest = ordered.Where(c => c.Tag != failedTag).ToList();
        return FirstAlive(rest, delays) ?? rest.FirstOrDefault();
    }
}
