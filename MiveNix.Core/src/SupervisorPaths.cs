namespace MiveNix.Core;

/// <summary>Где лежат ядра, данные и наборы правил. Пустой путь — такого ядра нет.</summary>
public sealed record SupervisorPaths(string SingBoxExe, string XrayExe, string DataDir, string RuleSetDir);
