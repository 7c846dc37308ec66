namespace MiveNix.Core;

/// <summary>Что сейчас с VPN: плашка в шапке, большая кнопка, значок у часов.</summary>
public abstract record ServiceStatus
{
    /// <summary>VPN выключен.</summary>
    public sealed record Off : ServiceStatus;

    /// <summary>Идёт первое подключение.</summary>
    public sealed record Connecting : ServiceStatus;

    /// <summary>Туннель открыт на входе EntryTag, интернет через него открывается.</summary>
    public sealed record Connected(string EntryTag) : ServiceStatus;

    /// <summary>Связь потеряна, идёт восстановление: попытка Attempt, причина Reason.</summary>
    public sealed record Reconnecting(int Attempt, string Reason) : ServiceStatus;

    /// <summary>Подключиться не вышло: Message — почему.</summary>
    public sealed record Failed(string Message) : ServiceStatus;
}

/// <summary>Группа ядра: кто в ней выбран и задержки её членов. Основная — та, через которую идёт трафик.</summary>
public sealed record GroupStatus(string GroupTag, string SelectedTag, bool IsPrimary, IReadOnlyList<GroupItem> Items);

/// <summary>Скорость трафика через ядро, байт в секунду.</summary>
public sealed record TrafficSample(long DownBps, long UpBps);
