using MiveNix.Core.Model;

namespace MiveNix.Core.Subscription;

/// <summary>Разобранная подписка: входы из тела и то, что панель сообщила заголовками.</summary>
public sealed class Profile
{
    public IReadOnlyList<Entry> Entries { get; init; } = Array.Empty<Entry>();

    /// <summary>Срок и трафик из subscription-userinfo; null — панель их не прислала.</summary>
    public SubscriptionInfo? Info { get; init; }

    /// <summary>Название подписки из profile-title, пусто — не прислано.</summary>
    public string Title { get; init; } = "";

    /// <summary>Логин в панели (имя файла в content-disposition), null — не прислан.</summary>
    public string? Login { get; init; }

    public long FetchedAtEpochMillis { get; init; }

    public bool IsEmpty => Entries.Count == 0;
}

/// <summary>
/// Заголовок subscription-userinfo: «upload=…; download=…; total=…; expire=…».
/// total = 0 — трафик без ограничений, expire = 0 — без срока.
/// </summary>
public sealed class SubscriptionInfo
{
    public long UploadBytes { get; init; }
    public long DownloadBytes { get; init; }
    public long TotalBytes { get; init; }
    public long ExpireEpochSeconds { get; init; }

    public bool HasExpiry => ExpireEpochSeconds > 0;
    public bool IsUnlimited => TotalBytes <= 0;
    public long RemainingBytes => Math.Max(0L, TotalBytes - UploadBytes - DownloadBytes);

    public bool IsExpired(long nowSeconds) => HasExpiry && nowSeconds >= ExpireEpochSeconds;

    /// <summary>
    /// Дней до конца срока, неполный день считается целым: 12 часов — 1 день, уже истекла — 0 и меньше.
    /// Без срока — null.
    /// </summary>
    public long? DaysLeft(long nowSeconds)
        => HasExpiry ? (long)Math.Ceiling((ExpireEpochSeconds - nowSeconds) / 86400d) : null;
}
