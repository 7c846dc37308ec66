using MiveNix.Core.Diagnostics;
using MiveNix.Core.Model;
using MiveNix.Core.SingBox;

namespace MiveNix.Core.Xray;

/// <summary>
/// Ядро Xray. Сборка для Windows 7 ядра Xray не везёт: SupervisorPaths получает для него пустой
/// путь, и Supervisor.EffectiveKind тогда берёт sing-box, поэтому сюда не приходит ни одно
/// действие. Здесь только то, что нужно для сборки; конфигурации Xray нет.
/// </summary>
public sealed class XrayEngine : ICoreEngine
{
    const string NotShipped = "ядро Xray не входит в сборку для Windows 7";

    public XrayEngine(string exe, string dataDir, RotatingLog? coreLog)
    {
        Process = new CoreProcess(exe, coreLog);
    }

    public CoreKind Kind => CoreKind.Xray;
    public string Name => "Xray";
    public CoreProcess Process { get; }
    public string LastSelectInfo => "";
    public int StartCount => 0;
    public IReadOnlyDictionary<string, string> ProbeErrors { get; } = new Dictionary<string, string>();
    public event Action<long, long>? TrafficChanged;

    public CoreConfig Build(IReadOnlyList<Entry> entries, EngineSettings settings) => throw new NotSupportedException(NotShipped);
    public Task StartAsync(CoreConfig config, CancellationToken ct) => throw new NotSupportedException(NotShipped);
    public Task<bool> SelectAsync(string groupTag, string entryTag, CancellationToken ct) => throw new NotSupportedException(NotShipped);
    public Task<(string Selected, IReadOnlyList<GroupItem> Items)?> GroupAsync(string groupTag, CancellationToken ct) => throw new NotSupportedException(NotShipped);
    public Task<IReadOnlyDictionary<string, int>> MeasureAsync(string? shareProxy, bool testerMode, bool pacify, bool userRequested) => throw new NotSupportedException(NotShipped);
    public void Stop() => Process.Stop();
}
