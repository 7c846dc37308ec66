using System;
using System.Collections.Generic;
using MiveNix.Core.Routing;

namespace MiveNix.Core.Storage
{
    // Вернуть настройки к значениям по умолчанию.
    //
    // Что считать «по умолчанию». Не надо было заводить второй источник истины: сегодняшние
    // заводские значения — это новый AppSettings(), а вариант сервиса по умолчанию
    // лежит в каталоге сервисов, в поле Default. Так что этот класс не заводит
    // параллельных списков, а сравнивает текущие настройки с только что созданными.
    //
    // Человек выбирает сам: кнопка берёт список изменений,
    // показывает его и применяет только отмеченное. Этот класс и отвечает за правильный
    // список: кто отличается от заводских и чем именно.
    public static class DefaultsReset
    {
        // Группы списка изменений. Держим их здесь, а не в окне: так окно не знает про то, как
        // группируется список, — оно просто показывает то, что дали.
        public const string GroupServices = "Сервисы";
        /// <summary>
        /// Labels are shown to the user as group headings. A service lands here when its catalog
        /// entry is a game or a platform.
        /// </summary>
        public const string GroupGames    = "Игры, лаунчеры и античиты";
        public const string GroupRouting  = "Маршрутизация";
        public const string GroupConnection = "Подключение";
        public const string GroupProtection = "Защита и локальная сеть";
        public const string GroupLook     = "Оформление";

        // Что можно сбросить: только варианты сервисов (игры и платформы — часть того же
        // выбора) или всё сразу.
        public enum Scope { Services, All }

        // Список того, что отличается от заводских.
        public static IReadOnlyList<DefaultChange> Changes(AppSettings s, Scope scope)
        {
            // A fresh AppSettings holds today's factory values. Every comparison and every reset
            // below reads from this one instance, so the defaults come from the property
            // initializers.
            var defaults = new AppSettings();
            var changes = new List<DefaultChange>();

            // Варианты сервисов лежат в одном словаре и обнуляются по одному.
            foreach (var def in ServiceCatalog.Services)
            {
                // No key in ServiceChoices means the service already follows its default, so it is
                // never listed.
                if (!s.ServiceChoices.TryGetValue(def.Id, out var raw)) continue;
                var current = ServiceCatalog.Parse(raw);
                // A stored value that parses to Default counts as unchanged, even though its key
                // is still present.
                if (current == ServiceRoute.Default) continue;
                string id = def.Id;
                string group = def.IsGame || def.IsPlatform ? GroupGames : GroupServices;
                // A platform has no route of its own; by default it follows its game, so the "was"
                // column says that rather than a route.
                string wasDefault = def.IsPlatform ? "следом за игрой"
                                                   : Route(def.Default);   // идёт по умолчанию
                // The reset removes the key instead of writing Default, so the dictionary keeps
                // holding only services the user set apart.
                changes.Add(new DefaultChange(
                    group, "service:" + id, def.Title,
                    Route(current), wasDefault,
                    a => a.ServiceChoices.Remove(id)));
            }

            // DPI — отдельный флажок, но тоже выбор.
            if (s.DpiDirect != defaults.DpiDirect)
                changes.Add(new DefaultChange(GroupServices, "dpi-direct",
                    "YouTube напрямую с обходом DPI",
                    OnOff(s.DpiDirect), OnOff(defaults.DpiDirect),
                    a => a.DpiDirect = defaults.DpiDirect));

            // In the Services scope the list stops here, leaving only per-service choices and the
            // DPI flag.
            if (scope == Scope.Services) return changes;

            // Остальное, что человек настраивал сам. Подписка не трогается.
            Capture(changes, GroupRouting, "routing", "Режим",
                s.RoutingMode, defaults.RoutingMode, RouteText, a => a.RoutingMode = defaults.RoutingMode);
            // Only whether an entry is pinned is shown, never the tag itself; an empty tag means
            // the entry is picked automatically.
            Capture(changes, GroupRouting, "pinned", "Закреплённый вход",
                s.PinnedEntryTag, defaults.PinnedEntryTag,
                t => t.Length == 0 ? "выбирается сам" : "закреплён",
                a => a.PinnedEntryTag = "");
            Capture(changes, GroupRouting, "sensitive", "Чувствительные нейросети",
                s.SensitiveAi, defaults.SensitiveAi, OnOff, a => a.SensitiveAi = defaults.SensitiveAi);
            // Custom rules are compared by count against zero, so a non-empty list always shows
            // up, and a reset replaces it with a new empty list.
            Capture(changes, GroupRouting, "custom-direct", "Свои правила «напрямую»",
                s.CustomDirect.Count, 0, Rows, a => a.CustomDirect = new List<string>());
            Capture(changes, GroupRouting, "custom-proxy", "Свои правила «через VPN»",
                s.CustomProxy.Count, 0, Rows, a => a.CustomProxy = new List<string>());

            // The engine label comes from the enum name as written in code.
            Capture(changes, GroupConnection, "engine", "Ядро",
                s.Engine, defaults.Engine, c => c.ToString(), a => a.Engine = defaults.Engine);
            Capture(changes, GroupConnection, "tun", "Режим TUN (весь трафик компьютера)",
                s.TunMode, defaults.TunMode, OnOff, a => a.TunMode = defaults.TunMode);
            Capture(changes, GroupConnection, "proxy", "Системный прокси",
                s.ManageSystemProxy, defaults.ManageSystemProxy, OnOff,
                a => a.ManageSystemProxy = defaults.ManageSystemProxy);
            Capture(changes, GroupConnection, "autostart", "Запуск вместе с Windows",
                s.AutoStart, defaults.AutoStart, OnOff, a => a.AutoStart = defaults.AutoStart);
            Capture(changes, GroupConnection, "autoupdate", "Обновлять автоматически",
                s.AutoUpdate, defaults.AutoUpdate, OnOff, a => a.AutoUpdate = defaults.AutoUpdate);
            Capture(changes, GroupConnection, "updatesoff", "Отказ от обновлений",
                s.UpdatesOff, defaults.UpdatesOff, OnOff, a => a.UpdatesOff = defaults.UpdatesOff);
            Capture(changes, GroupConnection, "expiry", "Напоминать о сроке подписки",
                s.NotifyExpiry, defaults.NotifyExpiry, OnOff, a => a.NotifyExpiry = defaults.NotifyExpiry);

            Capture(changes, GroupProtection, "guard", "Защита от утечек",
                s.LeakGuard, defaults.LeakGuard, OnOff, a => a.LeakGuard = defaults.LeakGuard);
            Capture(changes, GroupProtection, "guard-lan", "Пускать локальную сеть при защите",
                s.LeakGuardAllowLan, defaults.LeakGuardAllowLan, OnOff,
                a => a.LeakGuardAllowLan = defaults.LeakGuardAllowLan);
            Capture(changes, GroupProtection, "lan-share", "Раздача VPN в локальной сети",
                s.LanShare, defaults.LanShare, OnOff, a => a.LanShare = defaults.LanShare);
            // The port is compared as a number; with the default of 10808, any other value is
            // listed.
            Capture(changes, GroupProtection, "lan-port", "Порт раздачи",
                s.LanSharePort, defaults.LanSharePort, Num, a => a.LanSharePort = defaults.LanSharePort);

            Capture(changes, GroupLook, "theme", "Тема",
                s.Theme, defaults.Theme, ThemeText, a => a.Theme = defaults.Theme);

            return changes;
        }

        // Применяет выбранное: что отмечено, то и скинулось.
        public static void Apply(AppSettings s, IEnumerable<DefaultChange> chosen)
        {
            // Changes are applied in the order given. Each one only touches its own setting, so
            // order does not change the result.
            foreach (var c in chosen) c.Apply(s);
        }

        public static string Route(ServiceRoute route)
        {
            switch (route)
            {
                case ServiceRoute.Vpn:    return "через VPN";
                case ServiceRoute.Direct: return "напрямую";
                // Default, and any value not named above, reads as "by default".
                default:                  return "по умолчанию";
            }
        }

        private static void Capture<T>(List<DefaultChange> changes, string group, string key, string title,
            T current, T factory, Func<T, string> text, Action<AppSettings> apply)
        {
            // The default equality comparer is used. For strings this compares text; for enums and
            // bools it compares value.
            if (EqualityComparer<T>.Default.Equals(current, factory)) return;
            changes.Add(new DefaultChange(group, key, title, text(current), text(factory), apply));
        }

        private static string OnOff(bool value) => value ? "включено" : "выключено";

        private static string Num(int value) => value.ToString();

        private static string Rows(int value)
        {
            if (value == 0) return "нет";
            // Russian plural forms: 1, 21 → "строка"; 2–4, 22 → "строки"; 5, 11–14, 25 → "строк".
            string end = value % 10 == 1 && value % 100 != 11 ? " строка"
                       : value % 10 >= 2 && value % 10 <= 4 && (value % 100 < 10 || value % 100 >= 20) ? " строки" : " строк";
            return value + end;
        }

        private static string RouteText(RoutingMode mode)
            => mode == RoutingMode.TunnelAll ? "всё через VPN" : "Россия напрямую";

        private static string ThemeText(ThemeMode mode) => mode switch
        {
            ThemeMode.Light => "светлая",
            ThemeMode.Dark => "тёмная",
            _ => "как в системе",
        };
    }
}
