namespace MiveNix.Core.Storage;

/// <summary>Тема окна: как в системе, светлая или тёмная.</summary>
public enum ThemeMode
{
    System,
    Light,
    Dark,
}
