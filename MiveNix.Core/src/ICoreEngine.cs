using System.Threading;
using System.Threading.Tasks;
using MiveNix.Core.Model;
using MiveNix.Core.SingBox;

namespace MiveNix.Core;

/// <summary>
/// Ядро, через которое идёт трафик: собирает свою конфигурацию из входов, запускает процесс
/// с ней, переключает вход на ходу и замеряет входы через свой API управления.
/// </summary>
public interface ICoreEngine
{
    CoreKind Kind { get; }
    string Name { get; }

    /// <summary>Процесс ядра: его строки журнала, pid и жив ли он.</summary>
    CoreProcess Process { get; }

    /// <summary>Как прошло последнее переключение входа (для журнала), пусто — ещё не было.</summary>
    string LastSelectInfo { get; }

    /// <summary>Сколько раз процесс ядра запускался.</summary>
    int StartCount { get; }

    /// <summary>Почему вход не ответил на последнем замере: тег → причина.</summary>
    IReadOnlyDictionary<string, string> ProbeErrors { get; }

    /// <summary>Скорость трафика через ядро раз в секунду, пока оно работает: (вниз, вверх) в байтах в секунду.</summary>
    event Action<long, long>? TrafficChanged;

    /// <summary>Конфигурация ядра из входов; EntryTags — входы, которые ядро приняло.</summary>
    CoreConfig Build(IReadOnlyList<Entry> entries, EngineSettings settings);

    /// <summary>
    /// Пишет конфигурацию в папку данных и (пере)запускает ядро с ней. Возвращается, когда
    /// ядро отвечает; не поднялось — останавливает его и бросает InvalidOperationException.
    /// </summary>
    Task StartAsync(CoreConfig config, CancellationToken ct);

    /// <summary>Выбирает вход в группе работающего ядра, не перезапуская его. false — не вышло (см. LastSelectInfo).</summary>
    Task<bool> SelectAsync(string groupTag, string entryTag, CancellationToken ct);

    /// <summary>Выбранный член группы и последние задержки её членов (0 — замера нет); null, когда ядро не работает.</summary>
    Task<(string Selected, IReadOnlyList<GroupItem> Items)?> GroupAsync(string groupTag, CancellationToken ct);

    /// <summary>
    /// Задержка каждого принятого входа последней конфигурации (0 — нет ответа, причина в
    /// ProbeErrors). Когда ядро не работает, замер идёт на отдельно запущенном ядре без входящих.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>> MeasureAsync(string? shareProxy, bool testerMode, bool pacify, bool userRequested);

    void Stop();
}
