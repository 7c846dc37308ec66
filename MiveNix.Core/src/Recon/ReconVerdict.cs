using System.Collections.Generic;

namespace MiveNix.Core.Recon;

// Решение разведки на языке, который можно озвучить человеку: заголовок и строки под ним.
public sealed record ReconVerdict(
    NetMode Mode,
    FilterKind Filter,
    string Headline,
    IReadOnlyList<string> Lines,
    int OursOk,
    int OursAll);
