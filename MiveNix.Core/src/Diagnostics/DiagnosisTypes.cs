namespace MiveNix.Core.Diagnostics;

/// <summary>Насколько всё плохо: работает, работает с оговорками, сломано.</summary>
public enum DiagnosisSeverity
{
    Ok,
    Warning,
    Fail,
}

/// <summary>Что совет предлагает сделать кнопкой.</summary>
public enum DiagnosisAction
{
    None,
    Reconnect,
    EnableSensitiveAi,
    RefreshSubscription,
    SwitchProfile,
    OpenServers,
    FallBack,
    DisableForeign,
    SendReport,
    SwitchEngine,
}

/// <summary>Состояние одной проверки в списке.</summary>
public enum CheckState
{
    Waiting,
    Running,
    Ok,
    Warning,
    Failed,
}

/// <summary>Совет человеку и кнопка к нему.</summary>
public sealed record DiagnosisTodo(string Text, DiagnosisAction Action);

/// <summary>Одна проверка: строка списка с её состоянием и подробностью.</summary>
public sealed record DiagnosisCheck(string Id, string Title, CheckState State = CheckState.Waiting, string Detail = "");
