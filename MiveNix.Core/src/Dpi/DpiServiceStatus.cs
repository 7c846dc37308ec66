namespace MiveNix.Core.Dpi;

/// <summary>Этап обхода для сервиса — по нему карточка сервиса выбирает вид.</summary>
public enum DpiPhase
{
    NoModule,
    Off,
    TunnelAll,
    UserChoice,
    Checking,
    Unchecked,
    Direct,
    Vpn,
}

/// <summary>Состояние обхода для сервиса: этап и строка для показа.</summary>
public sealed record DpiServiceStatus(DpiPhase Phase, string Text);
