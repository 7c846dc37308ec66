using System.Threading;
using System.Threading.Tasks;
using MiveNix.Core.Storage;

namespace MiveNix.Core.Subscription;

/// <summary>
/// Фоновое обновление: раз в минуту смотрит, какие подписки не обновлялись
/// <see cref="AppSettings.AutoRefreshMillis"/> (час), и скачивает их заново. Неудачная попытка
/// повторяется тоже не раньше чем через час, чтобы не долбить лежащую панель.
/// </summary>
public sealed class SubscriptionAutoRefresh(SettingsStore store, SubscriptionRepository repository, Action<string> note) : IDisposable
{
    static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);

    readonly CancellationTokenSource _cts = new();
    readonly Dictionary<string, long> _triedAt = new();
    Timer? _timer;
    int _running;

    public void Start() => _timer ??= new Timer(_ => _ = TickAsync(), null, TimeSpan.Zero, CheckEvery);

    async Task TickAsync()
    {
        // Тик, пришедший во время долгой загрузки, пропускается.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            foreach (var record in store.Current.Profiles.ToList())
            {
                if (_cts.IsCancellationRequested) return;
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var last = Math.Max(record.FetchedAtEpochMillis, _triedAt.TryGetValue(record.Id, out var t) ? t : 0);
                if (now - last < AppSettings.AutoRefreshMillis) continue;

                _triedAt[record.Id] = now;
                try
                {
                    var profile = await repository.RefreshAsync(record.Url, _cts.Token, false).ConfigureAwait(false);
                    note("подписка «" + record.DisplayName + "» обновлена сама: входов " + profile.Entries.Count);
                }
                catch (Exception e) when (!_cts.IsCancellationRequested)
                {
                    note("подписка «" + record.DisplayName + "» не обновилась: " + e.Message);
                }
            }
        }
        catch (OperationCanceledException) { }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _cts.Cancel();
    }
}
