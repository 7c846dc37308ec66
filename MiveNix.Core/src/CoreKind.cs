namespace MiveNix.Core;

/// <summary>Ядро, через которое идёт трафик. На Windows 7 работает одно — sing-box.</summary>
public enum CoreKind
{
    Xray,
    SingBox,
}
