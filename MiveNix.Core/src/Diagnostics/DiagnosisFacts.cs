using System;
using System.Collections.Generic;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Срез состояния, из которого выводится заключение. Правила
/// только читают его, нигде не ходя в сеть и не трогая процессы.
/// </summary>
public sealed record DiagnosisFacts
{
    /// <summary>Включён ли VPN: без него не стоит обвинять туннель.</summary>
    public bool VpnOn { get; set; }

    /// <summary>Задержка без VPN, 0 — сети нет совсем.</summary>
    public int DirectMs { get; set; }

    /// <summary>Последняя попытка взять подписку завершилась ошибкой.</summary>
    public bool SubscriptionFetchFailed { get; set; }

    /// <summary>Сколько часов назад брали подписку, 0 — не было успеха в этой сессии.</summary>
    public double SubscriptionAgeHours { get; set; }

    /// <summary>Входов в списке.</summary>
    public int EntriesTotal { get; set; }

    /// <summary>Сколько из них проходит проверку прямо сейчас.</summary>
    public int EntriesAlive { get; set; }

    /// <summary>Живая проверка туннеля.</summary>
    public bool TunnelOk { get; set; }

    /// <summary>Вход, на котором стоит туннель.</summary>
    public string CurrentEntry { get; set; } = "";
    /// <summary>
    /// Transport of the current entry; shown in brackets in the summary only when it is not empty.
    /// </summary>
    public string CurrentTransport { get; set; } = "";

    /// <summary>Куда движок переключился сам, пустая строка — не было.</summary>
    public string SwitchedTo { get; set; } = "";

    /// <summary>Внешний IP через туннель; в заключении это подтверждение, что выход есть.</summary>
    public string ExitIp { get; set; } = "";

    /// <summary>Программы, которые могут перехватывать тот же трафик.</summary>
    public IReadOnlyList<string> Foreign { get; set; } = Array.Empty<string>();

    /// <summary>Обрывы соединений к нейросетям за последние 10 минут.</summary>
    public int AiBreaks { get; set; }

    /// <summary>Вход, на котором обрывались нейросети, пусто — обрывов не было.</summary>
    public string AiBreakEntry { get; set; } = "";

    /// <summary>Настройка «работа с чувствительными нейросетями» уже включена.</summary>
    public bool SensitiveAi { get; set; }

    /// <summary>Работает ядро Xray: только тогда имеет смысл совет переключиться на sing-box.
    /// По умолчанию — да.</summary>
    public bool XrayEngine { get; set; } = true;
}
