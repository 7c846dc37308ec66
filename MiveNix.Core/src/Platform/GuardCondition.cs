namespace MiveNix.Core.Platform;

/// <summary>Одно условие фильтра защиты от утечек.</summary>
public abstract record GuardCondition
{
    /// <summary>Трафик этой программы (полный путь к exe).</summary>
    public sealed record Application(string Path) : GuardCondition;

    /// <summary>Трафик через интерфейс с этим LUID.</summary>
    public sealed record Interface(ulong Luid) : GuardCondition;

    /// <summary>IP-протокол (1 — ICMP, 6 — TCP, 17 — UDP).</summary>
    public sealed record Protocol(byte Number) : GuardCondition;

    /// <summary>Порт: удалённый (Remote) или локальный.</summary>
    public sealed record Port(bool Remote, ushort Number) : GuardCondition;

    /// <summary>Сеть адресов: удалённый или локальный адрес, байты и длина префикса.</summary>
    public sealed record Address(bool Remote, byte[] Bytes, int Prefix) : GuardCondition;
}

/// <summary>Состояние защиты: снята, запечатана до туннеля, взведена, на паузе.</summary>
public enum GuardState
{
    Off,
    Sealed,
    Armed,
    Paused,
}
