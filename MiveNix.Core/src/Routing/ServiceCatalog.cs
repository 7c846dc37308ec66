using System;
using System.Collections.Generic;
using System.Linq;
using MiveNix.Core.Xray;

namespace MiveNix.Core.Routing;

/// A service group for display.
public sealed record ServiceGroup(string Id, string Title);

/// A routable service.
/// Kind: "service" | "game" | "launcher" | "anticheat". Processes let the classifier see games,
/// launchers and anticheat that have no domain.
public sealed record ServiceItem(string Id, string Group, string Title,
                                 ServiceRoute Default, IReadOnlyList<string> Domains,
                                 string Kind = "service",
                                 IReadOnlyList<string>? Processes = null,
                                 IReadOnlyList<string>? Folders = null,
                                 IReadOnlyList<string>? With = null,
                                 string Note = "")
{
    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "Game" or "GAME" is not a game. Kind is a free
    /// string with no check against the four listed values; any other value is neither game nor
    /// platform.
    /// </summary>
    public bool IsGame => Kind == "game";
    /// Launchers and anticheat count as platforms.
    public bool IsPlatform => Kind is "launcher" or "anticheat";
}

/// <summary>
/// Выбор маршрута для сервисов. Выбор человека лежит в AppSettings.ServiceChoices: id → имя
/// ServiceRoute; нет ключа — выбора нет, сервис идёт как задумано каталогом.
/// </summary>
public static partial class ServiceCatalog
{
    /// <summary>Сохранённое значение выбора; непонятное — Default, то есть выбора нет.</summary>
    public static ServiceRoute Parse(string value)
        => Enum.TryParse(value, true, out ServiceRoute route) && Enum.IsDefined(typeof(ServiceRoute), route)
            ? route : ServiceRoute.Default;

    /// <summary>
    /// Явный выбор человека: Vpn или Direct. Без выбора (нет ключа, Default, FollowGame) —
    /// FollowGame: сервис идёт как по умолчанию, платформа — следом за играми.
    /// </summary>
    public static ServiceRoute Chosen(string id, IReadOnlyDictionary<string, string> choices)
        => choices.TryGetValue(id, out var raw) && Parse(raw) is var route && route is ServiceRoute.Vpn or ServiceRoute.Direct
            ? route : ServiceRoute.FollowGame;

    /// <summary>Куда сервис идёт в режиме «Россия напрямую»: только Vpn или Direct.</summary>
    public static ServiceRoute Effective(ServiceItem item, IReadOnlyDictionary<string, string> choices)
    {
        var chosen = Chosen(item.Id, choices);
        if (chosen != ServiceRoute.FollowGame) return chosen;
        if (item.IsPlatform) return Follow(item, choices);
        return item.Default is ServiceRoute.Vpn or ServiceRoute.Direct ? item.Default : ServiceRoute.Vpn;
    }

    /// <summary>Лаунчеры и античиты, которые игра тянет за собой.</summary>
    public static IReadOnlyList<ServiceItem> Companions(ServiceItem item)
        => (item.With ?? Array.Empty<string>()).Select(id => Services.FirstOrDefault(s => s.Id == id))
            .Where(s => s != null).ToList()!;

    /// <summary>
    /// Свои списки «напрямую» и «через VPN», дополненные доменами сервисов по их маршруту.
    /// Свои строки идут первыми; домен, который уже есть в своих списках, не добавляется.
    /// </summary>
    public static (List<string> Direct, List<string> Proxy) Apply(List<string> direct, List<string> proxy,
        IReadOnlyDictionary<string, string> choices)
    {
        var d = new List<string>(direct);
        var p = new List<string>(proxy);
        var own = new HashSet<string>(direct.Concat(proxy), StringComparer.OrdinalIgnoreCase);
        foreach (var item in Services)
        {
            var to = Effective(item, choices) == ServiceRoute.Direct ? d : p;
            to.AddRange(item.Domains.Where(own.Add));
        }
        return (d, p);
    }

    /// <summary>
    /// Маршруты программ: процесс (или найденная папка игры, путь вида «C:/Games/Game/») → Vpn
    /// или Direct, для TCP и UDP одинаково — игра, лаунчер и античит должны выходить с одного
    /// адреса. Matched — сервисы, получившие маршрут. Ядро применяет их только в «Россия напрямую».
    /// </summary>
    public static (IReadOnlyDictionary<string, ServiceRoute> Tcp, IReadOnlyDictionary<string, ServiceRoute> Udp,
        IReadOnlyList<string> Matched) ProcessRoutes(IReadOnlyDictionary<string, string> choices)
    {
        var routes = new Dictionary<string, ServiceRoute>(StringComparer.OrdinalIgnoreCase);
        var matched = new List<string>();
        var roots = Services.Any(s => s.Folders is { Count: > 0 }) ? GameFolders.Detect() : Array.Empty<string>();
        foreach (var item in Services)
        {
            var folders = item.Folders is { Count: > 0 }
                ? roots.SelectMany(r => GameFolders.SubfoldersStartingWith(r, item.Folders)).Select(GameFolders.ToXrayFolder)
                : Enumerable.Empty<string>();
            var keys = (item.Processes ?? Array.Empty<string>()).Concat(folders).ToList();
            if (keys.Count == 0) continue;
            var route = Effective(item, choices);
            foreach (var key in keys) routes[key] = route;
            matched.Add(item.Id);
        }
        return (routes, routes, matched);
    }

    /// <summary>Игры, которые тянут платформу за собой.</summary>
    internal static IReadOnlyList<ServiceItem> Pullers(ServiceItem platform)
        => Services.Where(g => g.IsGame && g.With != null && g.With.Contains(platform.Id)).ToList();

    /// <summary>
    /// Игры, за которыми платформа идёт сейчас: те, что выбраны отдельно, а если таких нет — все,
    /// что её тянут (тогда по их умолчаниям).
    /// </summary>
    internal static IReadOnlyList<ServiceItem> Leaders(ServiceItem platform, IReadOnlyDictionary<string, string> choices)
    {
        var pullers = Pullers(platform);
        var chosen = pullers.Where(g => Chosen(g.Id, choices) != ServiceRoute.FollowGame).ToList();
        return chosen.Count > 0 ? chosen : pullers;
    }

    /// <summary>Следом за играми; игры тянут в разные стороны (или их нет) — напрямую.</summary>
    private static ServiceRoute Follow(ServiceItem platform, IReadOnlyDictionary<string, string> choices)
    {
        var routes = Leaders(platform, choices).Select(g => Effective(g, choices)).Distinct().ToList();
        return routes.Count == 1 ? routes[0] : ServiceRoute.Direct;
    }
}
