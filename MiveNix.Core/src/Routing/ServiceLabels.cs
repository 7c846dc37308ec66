using System;
using System.Collections.Generic;
using System.Linq;

namespace MiveNix.Core.Routing;

/// <summary>Подписи и поиск для страницы «Сервисы».</summary>
public static class ServiceLabels
{
    /// <summary>Человек выбрал для сервиса сам — то, что «Сбросить» покажет и вернёт.</summary>
    public static bool IsChanged(ServiceItem item, IReadOnlyDictionary<string, string> choices)
        => ServiceCatalog.Chosen(item.Id, choices) != ServiceRoute.FollowGame;

    /// <summary>Лаунчер или античит выбран отдельно от игр.</summary>
    public static bool HasOwnChoice(ServiceItem item, IReadOnlyDictionary<string, string> choices)
        => item.IsPlatform && IsChanged(item, choices);

    /// <summary>Поиск: по названию, id и доменам, без учёта регистра; пустой запрос — всё.</summary>
    public static bool Matches(ServiceItem item, string query)
        => query.Length == 0
           || new[] { item.Title, item.Id }.Concat(item.Domains)
               .Any(x => x.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// За какими играми идёт лаунчер или античит. Пусто, когда он выбран отдельно или ни одна
    /// игра не выбрана отдельно (тогда он идёт по умолчанию).
    /// </summary>
    public static string PulledText(ServiceItem platform, IReadOnlyDictionary<string, string> choices)
    {
        if (HasOwnChoice(platform, choices)) return "";
        var games = ServiceCatalog.Pullers(platform).Where(g => IsChanged(g, choices)).ToList();
        if (games.Count == 0) return "";
        var routes = games.Select(g => ServiceCatalog.Effective(g, choices)).Distinct().Count();
        if (routes > 1)
            return "Игры тянут в разные стороны (" + string.Join(", ", games.Select(g => g.Title + " — " + Route(ServiceCatalog.Effective(g, choices))))
                   + "), поэтому напрямую";
        return (games.Count == 1 ? "Следом за игрой " : "Следом за играми ") + string.Join(", ", games.Select(g => g.Title))
               + " — " + Route(ServiceCatalog.Effective(platform, choices));
    }

    /// <summary>
    /// Подпись лаунчера или античита под игрой: пусто, когда он идёт вместе с этой игрой.
    /// </summary>
    public static string CompanionCaption(ServiceItem companion, ServiceItem game, IReadOnlyDictionary<string, string> choices)
    {
        if (HasOwnChoice(companion, choices)) return "выбрано отдельно";
        if (ServiceCatalog.Effective(companion, choices) == ServiceCatalog.Effective(game, choices)) return "";
        var leaders = ServiceCatalog.Leaders(companion, choices);
        return leaders.Select(g => ServiceCatalog.Effective(g, choices)).Distinct().Count() > 1
            ? "игры тянут в разные стороны — напрямую"
            : "следом за " + string.Join(", ", leaders.Select(g => g.Title));
    }

    private static string Route(ServiceRoute route) => route == ServiceRoute.Direct ? "напрямую" : "через VPN";
}
