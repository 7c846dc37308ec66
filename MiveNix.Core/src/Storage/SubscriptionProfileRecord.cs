using MiveNix.Core.Subscription;

namespace MiveNix.Core.Storage;

/// <summary>
/// Одна сохранённая подписка: ссылка и последний удачный ответ панели (тело и заголовки),
/// из которого профиль разбирается заново при каждом чтении.
/// </summary>
public sealed class SubscriptionProfileRecord
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Url { get; set; } = "";
    public string Body { get; set; } = "";
    public Dictionary<string, string> Headers { get; set; } = new();
    public long FetchedAtEpochMillis { get; set; }

    public Profile? Parse() => SubscriptionParser.Parse(Body, Headers, FetchedAtEpochMillis);
}

/// <summary>
/// До трёх подписок в настройках; рабочая (ActiveProfileId) ещё и повторена в полях
/// SubscriptionUrl, CachedBody, CachedHeaders, FetchedAtEpochMillis, LastError.
/// </summary>
public static class SubscriptionProfiles
{
    public const int Max = 3;

    public static SubscriptionProfileRecord? ByUrl(AppSettings s, string url)
        => s.Profiles.FirstOrDefault(p => string.Equals(p.Url, url.Trim(), StringComparison.OrdinalIgnoreCase));

    public static SubscriptionProfileRecord? Active(AppSettings s)
        => s.Profiles.FirstOrDefault(p => p.Id == s.ActiveProfileId);

    /// <summary>Делает подписку рабочей; неизвестный id ничего не меняет.</summary>
    public static void Activate(AppSettings s, string id)
    {
        var record = s.Profiles.FirstOrDefault(p => p.Id == id);
        if (record is null) return;
        s.ActiveProfileId = record.Id;
        s.SubscriptionUrl = record.Url;
        s.CachedBody = record.Body;
        s.CachedHeaders = new Dictionary<string, string>(record.Headers);
        s.FetchedAtEpochMillis = record.FetchedAtEpochMillis;
        s.LastError = s.HealthOf(record.Id).LastError;
    }

    /// <summary>Убирает подписку и её здоровье; вместо убранной рабочей встаёт первая оставшаяся.</summary>
    public static void Remove(AppSettings s, string id)
    {
        if (s.Profiles.RemoveAll(p => p.Id == id) == 0) return;
        s.Health.Remove(id);
        if (s.ActiveProfileId != id) return;

        if (s.Profiles.Count > 0)
        {
            Activate(s, s.Profiles[0].Id);
            return;
        }
        s.ActiveProfileId = "";
        s.SubscriptionUrl = "";
        s.CachedBody = "";
        s.CachedHeaders = new();
        s.FetchedAtEpochMillis = 0;
        s.LastError = "";
    }
}
