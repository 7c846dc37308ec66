/*
 * Holds the app's persisted settings as one System.Text.Json object: user options, the cached
 * subscription body and headers, saved profiles, and per-subscription health keyed by id.
 * Properties marked JsonIgnore are derived on each read and are never written out. Health has two
 * paths: HealthOf only reads and leaves the dictionary unchanged, while EditHealth creates any
 * missing entry before passing it on. SwitchSuggestion combines the active profile with IsDead to
 * find a replacement channel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using MiveNix.Core.Planner;
using MiveNix.Core.Routing;
using MiveNix.Core.Subscription;

namespace MiveNix.Core.Storage
{
    public sealed class AppSettings
    {
        /// <summary>
        /// One hour: 3600 seconds times 1000 milliseconds.
        /// </summary>
        public const long AutoRefreshMillis = 3600000L;

        [JsonConverter(typeof(JsonStringEnumConverter))] public ThemeMode Theme { get; set; }
        public string SubscriptionUrl { get; set; } = "";
        public RoutingMode RoutingMode { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))] public CoreKind Engine { get; set; }
        public bool TunMode { get; set; } = true;
        public int SettingsVersion { get; set; }
        public bool ManageSystemProxy { get; set; } = true;
        public string PinnedEntryTag { get; set; } = "";
        public bool AutoStart { get; set; } = true;
        public bool Win7Tun { get; set; }
        public bool SensitiveAi { get; set; }
        public bool LanShare { get; set; }
        public bool LeakGuard { get; set; } = true;
        public bool LeakGuardAllowLan { get; set; } = true;
        public int LanSharePort { get; set; } = 10808;
        public bool NotifyExpiry { get; set; } = true;
        public string CachedBody { get; set; } = "";
        public Dictionary<string, string> CachedHeaders { get; set; } = new();
        public long FetchedAtEpochMillis { get; set; }
        public string LastError { get; set; } = "";
        public bool IntendedOn { get; set; }
        public long LastExpiryNoticeEpochMillis { get; set; }
        public Dictionary<string, NetworkMemory> Memory { get; set; } = new();
        /// <summary>
        /// Always returns the constant and is not serialized, so a saved file cannot change the
        /// refresh interval.
        /// </summary>
        [JsonIgnore] public long RefreshIntervalMillis => AutoRefreshMillis;
        public List<SubscriptionProfileRecord> Profiles { get; set; } = new();
        public string ActiveProfileId { get; set; } = "";
        // Свои маршрутные правила: отдельные списки «напрямую» и «через VPN».
        public List<string> CustomDirect { get; set; } = new();
        public List<string> CustomProxy { get; set; } = new();
        // Выбор маршрута для каждого опознанного сервиса: только те, кого человек отметил
        // отдельно; сервис по умолчанию не хранится совсем — нет ключа словаря.
        public Dictionary<string, string> ServiceChoices { get; set; } = new();
        // Прямой YouTube — отдельный флажок, а не вариант сервиса.
        public bool DpiDirect { get; set; }
        public bool TesterMode { get; set; } = true;
        public bool AutoUpdate { get; set; } = true;
        public bool UpdatesOff { get; set; }
        public bool LightMode { get; set; }
        public bool InstallDeclined { get; set; }
        public bool TestSubscriptionSeeded { get; set; }
        // Здоровье подписок.
        public Dictionary<string, SubscriptionHealth> Health { get; set; } = new();

        [JsonIgnore] public bool HasSubscription => !string.IsNullOrWhiteSpace(SubscriptionUrl);

        /// <summary>
        /// Re-parses CachedBody on every read; it yields null both for a blank body and for a parse
        /// whose result is empty.
        /// </summary>
        [JsonIgnore] public Profile? Profile =>
            !string.IsNullOrWhiteSpace(CachedBody)
                ? SubscriptionParser.Parse(CachedBody, CachedHeaders, FetchedAtEpochMillis) is { IsEmpty: false } p ? p : null
                : null;

        /// <summary>
        /// A missing id returns a new object that is not added to Health, so edits to it are not
        /// kept; use EditHealth to change health.
        /// </summary>
        public SubscriptionHealth HealthOf(string id) =>
            Health.TryGetValue(id, out var h) ? h : new SubscriptionHealth();

        /// <summary>
        /// The flag passed on is whether the record parses to at least one entry; a failed parse
        /// counts as zero.
        /// </summary>
        public bool IsDead(SubscriptionProfileRecord record)
            => HealthOf(record.Id).IsDead((record.Parse()?.Entries.Count ?? 0) > 0);

        // Другой канал вместо текущего, когда текущий мёртв, — только живой.
        [JsonIgnore] public SubscriptionProfileRecord? SwitchSuggestion
        {
            get
            {
                var current = SubscriptionProfiles.Active(this);
                // No suggestion when there is no active profile or the active one is still alive.
                if (current is null || !IsDead(current)) return null;
                // Takes the first live profile in list order, skipping the current one; returns
                // null if every other profile is dead.
                return Profiles.FirstOrDefault(i => i.Id != current.Id && !IsDead(i));
            }
        }

        public void EditHealth(string id, System.Action<SubscriptionHealth> change)
        {
            // An empty or null id is ignored and change is never called.
            if (string.IsNullOrEmpty(id)) return;
            // A fresh entry is stored under the id before change runs.
            if (!Health.TryGetValue(id, out var h)) { h = new SubscriptionHealth(); Health[id] = h; }
            change(h);
        }

        /// <summary>
        /// Stale when nothing was ever fetched or an hour has passed, e.g. fetched at 1,000 and now
        /// 3,601,000 gives 3,600,000, which is stale.
        /// </summary>
        public bool IsStale(long now)
            => FetchedAtEpochMillis <= 0 || now - FetchedAtEpochMillis >= RefreshIntervalMillis;
    }
}
