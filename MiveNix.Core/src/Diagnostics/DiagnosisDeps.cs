using MiveNix.Core.Storage;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Что проверке «что сломалось» даёт Supervisor: где ядро и его прокси, идёт ли сеанс,
/// настройки и состояние подписки. Проверка читает только это и сеть.
/// </summary>
public sealed class DiagnosisDeps
{
    /// <summary>Папка данных: там конфигурация работающего ядра с адресом его API.</summary>
    public string DataDir { get; init; } = "";

    /// <summary>Локальный прокси ядра на 127.0.0.1.</summary>
    public int Port { get; init; }

    /// <summary>VPN включён (наблюдение идёт).</summary>
    public bool IsRunning { get; init; }

    /// <summary>Стоят ли фильтры защиты от утечек в системе сейчас.</summary>
    public Func<bool> GuardActive { get; init; } = () => false;

    /// <summary>Защита от утечек нужна по настройкам (а не осталась от прошлого запуска).</summary>
    public bool GuardAdopted { get; init; }

    /// <summary>Соединения к нейросетям из журнала ядра: их обрывы.</summary>
    public AiTraffic? AiTraffic { get; init; }

    public AppSettings Settings { get; init; } = new();

    public CoreKind EffectiveKind { get; init; }

    public bool ProbeSingBoxOnly { get; init; }

    /// <summary>Метка SubState.Token: none, failed, empty или ok.</summary>
    public string SubState { get; init; } = Subscription.SubState.None;

    /// <summary>Ссылка рабочей подписки; пусто — подписки нет.</summary>
    public string SubUrl { get; init; } = "";

    /// <summary>Pid процессов Xray и sing-box программы до проверки, 0 — не запущен.</summary>
    public int XrayOwnerBefore { get; init; }
    public int CoreOwnerBefore { get; init; }

    /// <summary>Запускает ядро и возвращает pid его процесса.</summary>
    public Func<Task<int>>? LaunchOwner { get; init; }

    /// <summary>Возвращает сеанс VPN, каким он был до проверки.</summary>
    public Action? RestoreRunning { get; init; }

    /// <summary>Адрес проверки интернета (ответ 204): напрямую и через туннель.</summary>
    public string ProbeUrl { get; init; } = "https://www.gstatic.com/generate_204";
}
