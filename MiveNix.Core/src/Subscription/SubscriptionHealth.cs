namespace MiveNix.Core.Subscription;

/// <summary>
/// Здоровье одной подписки: неудачные загрузки подряд и круги, в которых не ответил ни один вход.
/// </summary>
public sealed class SubscriptionHealth
{
    /// <summary>Столько пустых кругов подряд — и подписка считается мёртвой.</summary>
    public const int DeadAfterRounds = 3;

    public string LastError { get; set; } = "";
    public int FetchFailures { get; set; }
    public int FailedRounds { get; set; }

    /// <summary>
    /// Без входов мертва, как только загрузка не удалась; со входами — когда подряд
    /// <see cref="DeadAfterRounds"/> кругов ни один вход не ответил.
    /// </summary>
    public bool IsDead(bool hasEntries)
        => hasEntries ? FailedRounds >= DeadAfterRounds : FetchFailures > 0;
}
