namespace MiveNix.Core.Subscription;

/// <summary>Что известно о рабочей подписке сейчас (<c>SubscriptionRepository.Current</c>).</summary>
public sealed record SubscriptionSnapshot(string SubUrl, Profile? Profile, long FetchedAtEpochMillis, string LastError);

/// <summary>Короткая метка состояния подписки для диагностики.</summary>
public static class SubState
{
    public const string None = "none";
    public const string Failed = "failed";
    public const string Empty = "empty";
    public const string Ok = "ok";

    /// <summary>
    /// none — подписки нет; failed — последняя загрузка не удалась; empty — в ней нет входов; ok — есть входы.
    /// </summary>
    public static string Token(SubscriptionSnapshot current)
        => current.SubUrl.Length == 0 ? None
         : current.LastError.Length > 0 ? Failed
         : current.Profile is null ? Empty
         : Ok;
}
