using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MiveNix.Core.Storage;

namespace MiveNix.Core.Subscription;

/// <summary>
/// Скачивает подписки по ссылке и хранит до трёх в настройках (<see cref="AppSettings.Profiles"/>);
/// рабочая повторена в полях SubscriptionUrl, CachedBody, CachedHeaders, FetchedAtEpochMillis, LastError.
/// Неудачная загрузка сохранённого не трогает: причина уходит исключением и в здоровье подписки.
/// </summary>
public sealed class SubscriptionRepository
{
    readonly SettingsStore _store;
    readonly HttpClient _http;

    public SubscriptionRepository(SettingsStore store, Sources sources, string version, bool allowInsecure)
    {
        // sources — адреса отчётов и обновлений; у подписки адрес свой, из ссылки.
        _store = store;
        var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        // allow-insecure.txt рядом с программой: панель с самоподписанным сертификатом.
        if (allowInsecure) handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MiveNix/" + version);
    }

    /// <summary>Рабочая подписка сейчас.</summary>
    public SubscriptionSnapshot Current
    {
        get
        {
            var s = _store.Current;
            return new SubscriptionSnapshot(s.SubscriptionUrl, s.Profile, s.FetchedAtEpochMillis, s.LastError);
        }
    }

    /// <summary>
    /// Скачивает подписку и сохраняет её: новую — четвёртой не бывает, уже сохранённую — поверх.
    /// Рабочей она становится, если так попросили, если рабочей ещё нет или она и была рабочей.
    /// </summary>
    public async Task<Profile> RefreshAsync(string url, CancellationToken ct, bool activate)
    {
        url = url.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("Это не ссылка на подписку: нужна ссылка, которая начинается с http:// или https://.");

        if (SubscriptionProfiles.ByUrl(_store.Current, url) is null && _store.Current.Profiles.Count >= SubscriptionProfiles.Max)
            throw TooMany();

        string body;
        Dictionary<string, string> headers;
        Profile? profile;
        long fetchedAt;
        try
        {
            (body, headers) = await FetchAsync(uri, ct).ConfigureAwait(false);
            fetchedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            profile = SubscriptionParser.Parse(body, headers, fetchedAt);
            if (profile is null) throw new SubscriptionFetchException("Панель прислала пустую подписку.");
            if (profile.IsEmpty) throw new SubscriptionFetchException("В подписке нет ни одного входа, который понимает программа.");
        }
        catch (Exception e) when (e is SubscriptionFetchException or HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            var reason = e switch
            {
                SubscriptionFetchException => e.Message,
                TaskCanceledException => "Панель не ответила за 30 секунд.",
                _ => "Не удалось скачать подписку: " + (e.InnerException?.Message ?? e.Message),
            };
            _store.Update(s =>
            {
                if (SubscriptionProfiles.ByUrl(s, url) is not { } known) return;
                s.EditHealth(known.Id, h => { h.FetchFailures++; h.LastError = reason; });
                if (known.Id == s.ActiveProfileId) s.LastError = reason;
            });
            throw new SubscriptionFetchException(reason, e);
        }

        var full = false;
        _store.Update(s =>
        {
            var record = SubscriptionProfiles.ByUrl(s, url);
            if (record is null)
            {
                if (s.Profiles.Count >= SubscriptionProfiles.Max) { full = true; return; }
                record = new SubscriptionProfileRecord { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Url = url };
                s.Profiles.Add(record);
            }
            var changed = record.Body != body;
            record.Body = body;
            record.Headers = headers;
            record.FetchedAtEpochMillis = fetchedAt;
            record.DisplayName = profile.Title.Length > 0 ? profile.Title
                : record.DisplayName.Length > 0 ? record.DisplayName : uri.Host;
            // Пустые круги считает супервизор: те же входы в ответе панели их не обнуляют.
            s.EditHealth(record.Id, h => { h.FetchFailures = 0; h.FailedRounds = changed ? 0 : h.FailedRounds; h.LastError = ""; });
            if (activate || s.ActiveProfileId.Length == 0 || s.ActiveProfileId == record.Id || SubscriptionProfiles.Active(s) is null)
                SubscriptionProfiles.Activate(s, record.Id);
        });
        if (full) throw TooMany();
        return profile;
    }

    static InvalidOperationException TooMany() => new(
        "Можно хранить не больше трёх подписок. Удалите одну из сохранённых, чтобы добавить новую.");

    async Task<(string Body, Dictionary<string, string> Headers)> FetchAsync(Uri uri, CancellationToken ct)
    {
        using var response = await _http.GetAsync(uri, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new SubscriptionFetchException("Панель ответила 404: такой подписки нет. Проверьте ссылку.");
        if (!response.IsSuccessStatusCode)
            throw new SubscriptionFetchException("Панель ответила " + (int)response.StatusCode + " " + response.ReasonPhrase + ".");

        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        var body = System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        if (string.IsNullOrWhiteSpace(body)) throw new SubscriptionFetchException("Панель прислала пустую подписку.");

        var headers = new Dictionary<string, string>();
        foreach (var (name, values) in response.Headers.Concat(response.Content.Headers))
            headers[name.ToLowerInvariant()] = Latin1ToUtf8(string.Join(", ", values));
        return (body, headers);
    }

    /// <summary>
    /// HTTP-заголовки приходят байтами Latin-1; панели пишут в них UTF-8 (русское название),
    /// так что такую строку читаем заново как UTF-8. Обычная ASCII-строка не меняется.
    /// </summary>
    static string Latin1ToUtf8(string value)
    {
        if (value.All(c => c < 0x80) || value.Any(c => c > 0xFF)) return value;
        var bytes = value.Select(c => (byte)c).ToArray();
        try { return new System.Text.UTF8Encoding(false, true).GetString(bytes); }
        catch (ArgumentException) { return value; }
    }
}

/// <summary>Подписка не скачалась или в ней нечего взять; сообщение — для человека.</summary>
public sealed class SubscriptionFetchException(string message, Exception? inner = null) : Exception(message, inner);
