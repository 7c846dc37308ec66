using System.Collections.Generic;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Заключение для человека: что сломалось и куда идти.
/// Текст пишется от лица нетехнаря — фразами «что произошло» и «что сделать», а не «exit=1».
/// </summary>
public sealed record Diagnosis(
    DiagnosisSeverity Severity,
    string Headline,
    string Text,
    IReadOnlyList<string> Done,
    IReadOnlyList<DiagnosisTodo> Todo,
    IReadOnlyList<DiagnosisCheck> Checks)
{
    /// <summary>
    /// Lines go in fixed order: the verdict, the checks, what was done, then the advice. Empty Text
    /// and empty check details are skipped, so no blank line or dangling colon appears. Advice with
    /// no action gets no bracket tag.
    /// </summary>
    public string ToReportText()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Что сломалось: {Severity} — {Headline}");
        if (Text.Length > 0) sb.AppendLine(Text);
        foreach (var c in Checks)
            sb.AppendLine($"  [{c.State}] {c.Title}{(c.Detail.Length > 0 ? ": " + c.Detail : "")}");
        foreach (var d in Done)
            sb.AppendLine("  сделано: " + d);
        foreach (var t in Todo)
            sb.AppendLine("  совет: " + t.Text + (t.Action == DiagnosisAction.None ? "" : $" [{t.Action}]"));
        return sb.ToString();
    }
}
