namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Вид записи диагностики; в заголовке записи он хранится текстовым маркером.
/// </summary>
public enum DiagKind
{
    Log,
    Crash,
    Probe,
    User,
    Net,
    Broken,
    Diagnosis,
}

/// <summary>Текстовый маркер вида записи в её заголовке и его разбор.</summary>
public static class DiagKinds
{
    /// <summary>
    /// Log and any value outside the enum both write "log".
    /// </summary>
    public static string Header(this DiagKind kind) => kind switch
    {
        DiagKind.Crash => "crash",
        DiagKind.Probe => "probe",
        DiagKind.User => "user",
        DiagKind.Net => "net",
        DiagKind.Broken => "broken",
        DiagKind.Diagnosis => "diagnosis",
        _ => "log",
    };

    /// <summary>
    /// Matching is exact and case-sensitive; an unknown marker gives null, not Log.
    /// </summary>
    public static DiagKind? Parse(string header) => header switch
    {
        "crash" => DiagKind.Crash,
        "log" => DiagKind.Log,
        "probe" => DiagKind.Probe,
        "user" => DiagKind.User,
        "net" => DiagKind.Net,
        "broken" => DiagKind.Broken,
        "diagnosis" => DiagKind.Diagnosis,
        _ => null,
    };
}
