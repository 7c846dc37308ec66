using System.Collections.Generic;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Первоисточник заключения для человека. Поверхности отдают свои факты,
/// а формулировка у них одна — иначе разные экраны
/// обязательно разъедутся по интерпретации одних и тех же фактов.
/// Порядок проверок — от причины вниз: нет сети → нет входов → не открывается → помехи.
/// </summary>
public static class DiagnosisRules
{
    /// <summary>
    /// Returns the first rule that matches, checked from root cause down. Reordering changes the
    /// verdict: with VPN off or no network, dead entries would otherwise be blamed. Done is filled
    /// before any branch, so every verdict reports an automatic switch.
    /// </summary>
    public static (DiagnosisSeverity Severity, string Headline, string Text, List<string> Done, List<DiagnosisTodo> Todo)
        Conclude(DiagnosisFacts f)
    {
        var done = new List<string>();
        var todo = new List<DiagnosisTodo>();
        if (f.SwitchedTo.Length > 0)
            done.Add($"Перевёл на вход «{f.SwitchedTo}»: прежний не открывал интернет.");

        // Built once with its trailing period and space, so each branch can put its own sentence
        // right after it.
        var foreign = f.Foreign.Count > 0
            ? "Найдено: " + string.Join(", ", f.Foreign) + ". "
            : "";

        // With VPN off only two verdicts are possible, both Warning; no check of network, entries or
        // tunnel is made.
        if (!f.VpnOn)
        {
            // VPN выключен — выводы о туннеле и входах были бы ложными.
            if (foreign.Length > 0)
            {
                todo.Add(new("Выключить мешающие программы.", DiagnosisAction.DisableForeign));
                todo.Add(new DiagnosisTodo("Включите VPN и проверьте ещё раз.", DiagnosisAction.Reconnect));
                return (DiagnosisSeverity.Warning, "VPN выключен, и работает другой VPN", foreign +
                    "Вместе с MiveNix они дерутся за маршруты и DNS — выключите их перед подключением.",
                    done, todo);
            }
            todo.Add(new DiagnosisTodo("Включите VPN и проверьте ещё раз.", DiagnosisAction.Reconnect));
            return (DiagnosisSeverity.Warning, "VPN выключен", "Проверять туннель не на чем: VPN сейчас не работает.", done, todo);
        }

        // DirectMs of 0 means no network at all, so this comes before any judgment about entries.
        if (f.DirectMs == 0)
        {
            // «нет интернета» с кнопкой «проверить ноду»
            // превращает пользователя в охотника за несуществующей ошибкой.
            todo.Add(new("Проверьте Wi-Fi или кабель, перезагрузите роутер. VPN заработает сам, когда появится сеть.",
                DiagnosisAction.None));
            return (DiagnosisSeverity.Fail, "Нет интернета и без VPN",
                "Российские сайты мимо туннеля тоже не открываются — дело в сети или у провайдера, а не в VPN.",
                done, todo);
        }

        if (f.EntriesAlive == 0)
        {
            // A failed fetch with zero live entries is blamed on the subscription alone, so advice
            // about other software or the engine is not given here.
            if (f.SubscriptionFetchFailed)
            {
                todo.Add(new("Обновите подписку чуть позже.", DiagnosisAction.RefreshSubscription));
                todo.Add(new("Если есть другая подписка — переключитесь на неё.", DiagnosisAction.SwitchProfile));
                return (DiagnosisSeverity.Fail, "Подписка не отвечает, входы не открывают интернет",
                    "Сервер подписки недоступен, а входы из сохранённого списка не работают — возможно, они уже сменились.",
                    done, todo);
            }
            if (foreign.Length > 0)
                todo.Add(new("Выключить мешающие программы — они могут перехватывать подключение.",
                    DiagnosisAction.DisableForeign));
            // The engine switch is only offered while Xray runs, because sing-box is the
            // alternative.
            if (f.XrayEngine)
                todo.Add(new("Попробуйте другое ядро (sing-box) — у него другой способ подключения.",
                    DiagnosisAction.SwitchEngine));
            todo.Add(new("Отправьте отчёт разработчику — разберём.", DiagnosisAction.SendReport));
            return (DiagnosisSeverity.Fail, "Ни один вход не открывает интернет",
                $"Проверены все входы ({f.EntriesTotal}) — ни один не ответил. Интернет без VPN есть: " +
                (foreign.Length > 0 ? foreign + "Возможно, подключение перехватывают они." : "похоже, провайдер режет подключение к серверам."),
                done, todo);
        }

        // A failed tunnel check counts as a fault only when the engine has not switched by itself;
        // after a switch the check result belongs to the old entry, and the case ends as a Warning
        // further down.
        if (!f.TunnelOk && f.SwitchedTo.Length == 0)
        {
            if (foreign.Length > 0)
                todo.Add(new DiagnosisTodo("Выключить мешающие программы — они могут перехватывать трафик.",
                    DiagnosisAction.DisableForeign));
            todo.Add(new("Переподключите VPN.", DiagnosisAction.Reconnect));
            todo.Add(new("Выберите вход вручную в «Серверах».", DiagnosisAction.OpenServers));
            return (DiagnosisSeverity.Fail, "Вход отвечает, но интернет через него не открывается",
                $"Живых входов {f.EntriesAlive} из {f.EntriesTotal}, текущий «{f.CurrentEntry}» проверку не прошёл." +
                (foreign.Length > 0 ? " " + foreign.TrimEnd() : ""),
                done, todo);
        }

        // Other software is reported even when the tunnel works, and this check ranks above AI
        // breaks.
        if (f.Foreign.Count > 0)
        {
            todo.Add(new("Выключить мешающие программы.", DiagnosisAction.DisableForeign));
            return (DiagnosisSeverity.Warning, "Мешает другой VPN или обходчик блокировок",
                foreign + "Вместе с MiveNix они дерутся за маршруты и DNS.", done, todo);
        }

        // Повторяющиеся обрывы нейросетей останавливает «работа с чувствительными нейросетями»:
        // с ней вход для нейросетей перестаёт меняться. Одиночный обрыв совета не стоит.
        if (f.AiBreaks >= 2 && !f.SensitiveAi)
        {
            todo.Add(new("Включите «Работу с чувствительными нейросетями»: вход перестанет меняться и будет самый устойчивый.", DiagnosisAction.EnableSensitiveAi));
            var where = f.AiBreakEntry.Length > 0 ? " на входе «" + f.AiBreakEntry + "»" : "";
            return (DiagnosisSeverity.Warning, "Нейросети обрываются",
                $"За 10 минут соединения к нейросетям оборвались {f.AiBreaks} раз{where}. Длинные ответы рвутся на XHTTP-входах.",
                done, todo);
        }

        // With no exit IP the clause is left out, so the summary reads, for example, "Вход «A»
        // (xhttp), живых входов 3 из 5."
        var exit = f.ExitIp.Length > 0 ? $", адрес в интернете {f.ExitIp}" : "";
        var summary = $"Вход «{f.CurrentEntry}»{(f.CurrentTransport.Length > 0 ? " (" + f.CurrentTransport + ")" : "")}, живых входов {f.EntriesAlive} из {f.EntriesTotal}{exit}.";
        // The summary is shared, but a switch demotes the result from Ok to Warning and adds no
        // advice.
        if (f.SwitchedTo.Length > 0)
            return (DiagnosisSeverity.Warning, "Вход не работал — перевёл на другой", summary, done, todo);
        todo.Add(new("Если конкретный сайт всё равно не открывается — отправьте отчёт, указав какой.", DiagnosisAction.SendReport));
        return (DiagnosisSeverity.Ok, "Всё работает", summary, done, todo);
    }
}
