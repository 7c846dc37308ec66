/*
 * Receives events pushed in by callers and turns unusual patterns into reports: reconnect loops,
 * core failures, dead or slow entries, memory growth and exit-address changes. Switch, offline and
 * server-down counters are kept whatever the mode, but most detectors return at once unless the
 * DiagCenter's TesterMode is on. Each anomaly goes to the note callback and is reported as a log
 * with the session summary and the journal tail. Probe results get their own report, sent again
 * only when the set of dead entries changes or an hour has passed. All timing reads the injectable
 * clock in Unix milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MiveNix.Core.Model;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Тестовый режим, только для тех, у кого он включён: замечать неправильную работу, пока человек
/// её не заметил сам.
///
/// Здесь только наблюдение: искусственных проверок здесь не выполняется, события приходят извне.
///
/// Сводка сеанса включает подсчёты и до пяти последних переключений активного входа, каждое с
/// причиной.
/// </summary>
public sealed class TesterWatch
{
	/// <summary>
	/// Number of reconnects inside the window that counts as a loop.
	/// </summary>
	private const int LoopCount = 3;

	/// <summary>
	/// Ten minutes.
	/// </summary>
	private const long LoopWindowMillis = 600000L;

	private const long MemoryAlarmBytes = 419430400L;

	/// <summary>
	/// One hour between repeated probe reports while the dead set is unchanged.
	/// </summary>
	private const long ProbeRepeatMillis = 3600000L;


	/// <summary>
	/// May be null; On is then false, so the guarded handlers do nothing.
	/// </summary>
	private readonly DiagCenter diag;

	private readonly Action<string> note;

	/// <summary>
	/// Called on every anomaly to attach the latest journal lines.
	/// </summary>
	private readonly Func<IEnumerable<string>> journalTail;

	private readonly Func<int> coreStarts;

	private readonly Func<long> clock;


	private readonly long startedAt;

	/// <summary>
	/// Snapshot taken at construction, so the summary counts only core starts during this session.
	/// </summary>
	private readonly int startCoreStarts;

	private int switches;

	/// <summary>
	/// Holds at most the five latest switch descriptions, oldest first.
	/// </summary>
	private readonly Queue<string> recentSwitches = new Queue<string>();


	/// <summary>
	/// Null until the first accepted probe report.
	/// </summary>
	private HashSet<string> lastReportedDead;

	private long lastProbeReportAt;

	private readonly Queue<long> recentReconnects = new Queue<long>();

	/// <summary>
	/// Up to seven recent positive delays per tag, oldest first.
	/// </summary>
	private readonly Dictionary<string, List<int>> delayHistory = new Dictionary<string, List<int>>();

	/// <summary>
	/// Zero means no baseline has been taken yet.
	/// </summary>
	private long baseMemory;

	private bool memoryReported;

	/// <summary>
	/// Zero means not offline now; the same convention holds for serverDownSince.
	/// </summary>
	private long offlineSince;

	private int offlineCount;

	private long offlineMillis;

	private long serverDownSince;

	private int serverDownCount;

	private long serverDownMillis;

	private string lastExitIp = "";

	private string lastExitTag = "";


	public TesterWatch(DiagCenter diag, Action<string> note, Func<IEnumerable<string>> journalTail, Func<int> coreStarts = null, Func<long> clock = null)
	{
		this.diag = diag;
		this.note = note;
		this.journalTail = journalTail;
		this.coreStarts = coreStarts ?? (() => 0);
		this.clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
		startedAt = this.clock();
		startCoreStarts = this.coreStarts();
	}

	public void OnSwitch(string from, string to, string why)
	{
		switches++;
		// A null origin is shown as a dash, and the time is local HH:mm:ss.
		recentSwitches.Enqueue($"{DateTimeOffset.FromUnixTimeMilliseconds(clock()).ToLocalTime():HH:mm:ss} {from ?? "—"} → {to} ({why})");
		while (recentSwitches.Count > 5)
		{
			recentSwitches.Dequeue();
		}
	}

	public string SessionSummary()
	{
		StringBuilder sb = new StringBuilder();
		// Integer division truncates, so 119999 ms shows as 1 minute.
		sb.AppendLine($"за сеанс ({(clock() - startedAt) / 60000L} мин): запусков ядра {coreStarts() - startCoreStarts}, переключений входа {switches}");
		if (offlineCount > 0)
		{
			// An offline period still in progress is added to the closed ones, so the total is
			// current.
			long ongoing = ((offlineSince != 0L) ? (clock() - offlineSince) : 0);
			sb.AppendLine($"  сеть без интернета: {offlineCount} раз, всего {(offlineMillis + ongoing) / 1000} с{((offlineSince != 0L) ? ", сейчас тоже" : "")}");
		}
		if (serverDownCount > 0)
		{
			long ongoing = ((serverDownSince != 0L) ? (clock() - serverDownSince) : 0);
			sb.AppendLine($"  сервер сообщал о сбое пути за входом: {serverDownCount} раз, всего {(serverDownMillis + ongoing) / 1000} с{((serverDownSince != 0L) ? ", сейчас тоже" : "")}");
		}
		foreach (string line in recentSwitches)
		{
			sb.AppendLine("  " + line);
		}
		return sb.ToString();
	}

	public void OnOffline(string network)
	{
		// Repeated calls during one outage are ignored, so the count is one per outage.
		if (offlineSince != 0L)
		{
			return;
		}
		offlineSince = clock();
		offlineCount++;
		if (On)
		{
			note("тестер: у сети " + network + " нет интернета и напрямую");
		}
	}

	public void OnOnline()
	{
		if (offlineSince == 0L)
		{
			return;
		}
		// Closing the period adds its length to the total and resets the start marker for the next
		// outage.
		long lasted = clock() - offlineSince;
		offlineMillis += lasted;
		offlineSince = 0L;
		if (On)
		{
			note($"тестер: интернет в сети вернулся через {lasted / 1000} с");
		}
	}

	/// <summary>
	/// Сервер сообщил, что путь за входом упал; учитывается отдельно от нехватки рабочих входов.
	/// </summary>
	public void OnServerDown()
	{
		if (serverDownSince != 0L)
		{
			return;
		}
		serverDownSince = clock();
		serverDownCount++;
		if (On)
		{
			note("тестер: сервер сообщил, что путь за входом упал");
		}
	}

	public void OnServerUp()
	{
		if (serverDownSince == 0L)
		{
			return;
		}
		long lasted = clock() - serverDownSince;
		serverDownMillis += lasted;
		serverDownSince = 0L;
		if (On)
		{
			note($"тестер: сервер снова выпускает трафик через {lasted / 1000} с");
		}
	}

	private bool On => diag?.TesterMode ?? false;

	/// <summary>
	/// Петля переподключений: три обрыва за десять минут дают отчёт.
	/// </summary>
	public void OnReconnect(int attempt, string reason)
	{
		if (!On)
		{
			return;
		}
		long now = clock();
		recentReconnects.Enqueue(now);
		// Drops timestamps older than the window. For example, reconnects at minutes 0, 5 and 9
		// leave three entries and trigger a report.
		while (recentReconnects.Count > 0 && now - recentReconnects.Peek() > LoopWindowMillis)
		{
			recentReconnects.Dequeue();
		}
		if (recentReconnects.Count >= LoopCount)
		{
			// Clearing means a fourth reconnect right after does not report again.
			recentReconnects.Clear();
			Anomaly($"петля переподключений: {LoopCount} обрыва за {LoopWindowMillis / 60000L} минут, попытка {attempt}, причина: {reason}");
		}
	}

	/// <summary>
	/// Сбой самого ядра.
	/// </summary>
	public void OnCoreFailure(string message)
	{
		if (!On)
		{
			return;
		}
		Anomaly("сбой ядра: " + message);
	}

	/// <summary>
	/// Результат замера входов. Отчёт уходит, когда набор не ответивших входов изменился, либо
	/// не чаще раза в час, пока такие входы есть.
	/// </summary>
	public void OnMeasured(IReadOnlyList<Entry> entries, IReadOnlyDictionary<string, int> delays, IReadOnlyDictionary<string, string> reasons, string currentTag, string reason)
	{
		if (!On || entries.Count == 0 || delays.Count == 0)
		{
			return;
		}
		// Only the active entry's delay feeds the spike detector.
		if (currentTag != null && delays.TryGetValue(currentTag, out int current))
		{
			TrackDelay(currentTag, current);
		}
		// An entry counts as dead when it has no delay or a delay of zero or less.
		List<Entry> dead = entries.Where(x => !delays.TryGetValue(x.Tag, out int ms) || ms <= 0).ToList();
		HashSet<string> deadTags = new HashSet<string>(dead.Select(x => x.Tag));
		// Before any report, only a non-empty dead set counts as a change. After that, any
		// difference counts, including all entries recovering.
		bool changed = lastReportedDead == null ? deadTags.Count > 0 : !lastReportedDead.SetEquals(deadTags);
		// lastProbeReportAt starts at zero, so dead entries make the first check due at once.
		bool due = deadTags.Count > 0 && clock() - lastProbeReportAt >= ProbeRepeatMillis;
		if (!changed && !due)
		{
			return;
		}
		StringBuilder sb = new StringBuilder();
		sb.AppendLine("повод: " + reason + (changed ? "" : ", без изменений за час"));
		sb.AppendLine("текущий вход: " + (currentTag ?? "нет"));
		sb.AppendLine(dead.Count == 0 ? $"все {entries.Count} входов ответили" : $"не ответили {dead.Count} из {entries.Count}:");
		foreach (Entry entry in entries)
		{
			string state = delays.TryGetValue(entry.Tag, out int delay) && delay > 0
				? $"{delay} мс"
				: "нет ответа (" + (reasons.TryGetValue(entry.Tag, out string why) ? why : "причина неизвестна") + ")";
			sb.AppendLine($"  {entry.Tag} · {EntryText.Describe(entry)} · {entry.Server}:{entry.Port} · {state}");
		}
		sb.Append(SessionSummary());
		// State advances only when Report accepts, so a refused report is retried on the next
		// measurement.
		if (diag.Report(DiagKind.Probe, sb.ToString(), false))
		{
			lastReportedDead = deadTags;
			lastProbeReportAt = clock();
		}
	}

	private void TrackDelay(string tag, int delay)
	{
		if (delay <= 0)
		{
			return;
		}
		if (!delayHistory.TryGetValue(tag, out List<int> history))
		{
			history = new List<int>();
			delayHistory[tag] = history;
		}
		if (history.Count >= 3)
		{
			// Takes the upper middle of the sorted samples. With [100, 150, 120] the median is
			// 120, and a delay of 500 fires because it exceeds 360 and beats 120 by more than 300.
			int median = history.OrderBy(x => x).ElementAt(history.Count / 2);
			// Both conditions are required, so small absolute jumps on fast entries stay quiet.
			if (delay > median * 3 && delay - median > 300)
			{
				Anomaly($"скачок задержки входа {tag}: {delay} мс против обычных {median} мс");
			}
		}
		// The spike is still recorded, so a lasting rise becomes the new normal.
		history.Add(delay);
		if (history.Count > 7)
		{
			history.RemoveAt(0);
		}
	}

	/// <summary>
	/// Память процесса ядра. Первое измерение — опора; отчёт один раз за сеанс, если память
	/// выросла вдвое и превысила 400 МБ.
	/// </summary>
	public void OnMemory(long bytes)
	{
		if (!On || bytes <= 0)
		{
			return;
		}
		// The first positive measurement becomes the session baseline.
		if (baseMemory == 0L)
		{
			baseMemory = bytes;
		}
		else if (!memoryReported && bytes > baseMemory * 2 && bytes > MemoryAlarmBytes)
		{
			memoryReported = true;
			Anomaly($"рост памяти: {bytes / 1048576} МБ против {baseMemory / 1048576} МБ в начале сеанса");
		}
	}

	/// <summary>
	/// Два запроса адреса выхода подряд на одном входе: отчёт, если ответы расходятся или адрес
	/// сменился без смены входа.
	/// </summary>
	public void OnExitIp(string first, string second, string entryTag)
	{
		// Only the first answer must be present; an empty second answer skips the mismatch check.
		if (!On || first.Length == 0)
		{
			return;
		}
		if (second.Length > 0 && first != second)
		{
			Anomaly("адрес выхода прыгает между запросами: " + first + " и " + second + ", вход " + entryTag);
		}
		// The previous call's address is compared only when it came from the same entry.
		if (lastExitIp.Length > 0 && lastExitTag == entryTag && lastExitIp != first)
		{
			Anomaly("адрес выхода сменился без смены входа: был " + lastExitIp + ", стал " + first + ", вход " + entryTag);
		}
		lastExitIp = first;
		lastExitTag = entryTag;
	}

	/// <summary>
	/// Смена сети попадает в журнал тестера.
	/// </summary>
	public void OnNetworkChanged(string from, string to)
	{
		if (On)
		{
			note("тестер: смена сети " + from + " → " + to);
		}
	}

	private void Anomaly(string text)
	{
		note("тестер: " + text);
		StringBuilder sb = new StringBuilder();
		sb.AppendLine("аномалия: " + text);
		sb.Append(SessionSummary());
		sb.AppendLine("--- журнал, последние строки ---");
		foreach (string line in journalTail())
		{
			sb.AppendLine(line);
		}
		// Reports through the log kind, unlike probe results.
		diag?.Report(DiagKind.Log, sb.ToString());
	}
}
