using System.Text.RegularExpressions;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Трафик ИИ-сервисов через тоннель: куда ушло каждое соединение и чем оно кончилось.
/// </summary>
public sealed class AiTraffic(Action<string, bool> write, Func<DateTime>? now = null)
{
    /// <summary>Вход дольше этого считается медленным.</summary>
    public const int SlowDialMillis = 3000;
    private const int MaxTracked = 512;
    private const int KeepRecent = 200;

    /// <summary>Домены ИИ-сервисов (с поддоменами) и сервис, к которому они относятся.</summary>
    public static readonly (string Domain, string Service)[] Domains =
    [
        ("anthropic.com", "Claude"),
        ("claude.ai", "Claude"),
        ("claude.com", "Claude"),
        ("claudeusercontent.com", "Claude"),
        ("openai.com", "ChatGPT"),
        ("chatgpt.com", "ChatGPT"),
        ("oaistatic.com", "ChatGPT"),
        ("oaiusercontent.com", "ChatGPT"),
        ("gemini.google.com", "Gemini"),
        ("generativelanguage.googleapis.com", "Gemini"),
        ("aistudio.google.com", "Gemini"),
        ("alkalimakersuite-pa.clients6.google.com", "Gemini"),
        ("bard.google.com", "Gemini"),
        ("grok.com", "Grok"),
        ("x.ai", "Grok"),
        ("grok.x.com", "Grok"),
    ];

    /// <summary>
    /// Какой ИИ-сервис стоит за доменом, или null. Порт отбрасывается,
    /// адрес IPv6 остаётся как есть.
    /// </summary>
    public static string? ServiceOf(string domain)
    {
        var d = domain.Trim().TrimEnd('.').ToLowerInvariant();
        var colon = d.LastIndexOf(':');
        // Only a single colon is treated as a port separator, so "chatgpt.com:443" becomes
        // "chatgpt.com". An IPv6 address has several colons and stays whole.
        if (colon > 0 && d.IndexOf(':') == colon) d = d[..colon]; // убираем порт, IPv6 не трогаем
        foreach (var (known, service) in Domains)
            if (d == known || d.EndsWith("." + known, StringComparison.Ordinal)) return service;
        return null;
    }

    /// <summary>
    /// Lines without a bracketed connection number of three or more digits are ignored entirely.
    /// </summary>
    private static readonly Regex Conn = new(@"\[(\d{3,})\] ", RegexOptions.Compiled);
    private static readonly Regex Host = new(@"app/dispatcher: sniffed domain: (\S+)", RegexOptions.Compiled);
    private static readonly Regex Detour = new(@"taking detour \[([^\]]+)\] for \[(?:tcp|udp):([^\]]+)\]", RegexOptions.Compiled);

    private static readonly Regex Tunnel = new(@"tunneling request to \S+ via (\S+)", RegexOptions.Compiled);
    private static readonly Regex Failed = new(@"(failed to [^>]*|connection ends)(?: > (.*))?$", RegexOptions.Compiled);

    /// <summary>Одно соединение: когда началось, через какой выход ушло и чем кончилось.</summary>
    private sealed class Open
    {
        public string Domain = "", Service = "", Via = "";
        public DateTime At;
        public bool Reported; // о конце сообщается один раз
    }

    private readonly Dictionary<string, Open> _open = new();
    private readonly List<(DateTime When, string Via)> _recent = [];
    private readonly Func<DateTime> _now = now ?? (static () => DateTime.UtcNow);

    /// <summary>
    /// Разбор строки журнала ядра. Для соединений к ИИ-сервисам сообщает, через какой
    /// выход они ушли и за сколько прошёл вход (медленный — как предупреждение),
    /// а об обрыве — один раз на соединение.
    /// </summary>
    public void Feed(string line)
    {
        var m = Conn.Match(line);
        if (!m.Success) return;
        var conn = m.Groups[1].Value;
        lock (_open)
        {
            var h = Host.Match(line);
            if (h.Success)
            {
                var svc = ServiceOf(h.Groups[1].Value);
                if (svc is null) return; // не ИИ-сервис
                // When 512 connections are tracked, the 256 oldest are evicted before a new one is
                // added.
                if (_open.Count >= MaxTracked) Trim();
                // A new sniffed line for the same connection number replaces the earlier entry and
                // restarts its timer.
                _open[conn] = new Open { Domain = h.Groups[1].Value, Service = svc, At = _now() };
                return;
            }
            if (!_open.TryGetValue(conn, out var o))
            {
                // Без sniffing домен виден только в строке маршрутизации.
                var d = Detour.Match(line);
                if (!d.Success) return;
                var svc = ServiceOf(d.Groups[2].Value);
                if (svc is null) return;
                if (_open.Count >= MaxTracked) Trim();
                o = new Open { Domain = d.Groups[2].Value, Service = svc, At = _now() };
                _open[conn] = o;
            }
            // On the routing-line path above, this same line matches again, so the exit is
            // recorded right away.
            var t = Detour.Match(line);
            if (t.Success) { o.Via = t.Groups[1].Value; return; }
            if (Tunnel.Match(line).Success)
            {
                // The dial time is measured from the first line that identified the domain, not
                // from the start of the connection.
                var ms = (int)(_now() - o.At).TotalMilliseconds;
                var slow = ms >= SlowDialMillis;
                write($"{o.Service} {o.Domain}: через {o.Via}, вход за {ms} мс" + (slow ? " — медленно" : ""), slow);
                return;
            }
            var f = Failed.Match(line);
            // Only the first failure line per connection is reported. Later ones are ignored.
            if (!f.Success || o.Reported) return;
            o.Reported = true;
            var dt = (_now() - o.At).TotalSeconds;
            // The text after " > " is preferred as the cause. If there is none, the matched
            // failure phrase itself is used.
            var cause = f.Groups[2].Success && f.Groups[2].Value.Length > 0 ? f.Groups[2].Value : f.Groups[1].Value;
            if (cause.Length > 200) cause = cause[..200];
            write($"{o.Service} {o.Domain}: обрыв через {dt:0.0} с, вход {o.Via}: {cause}", true);
            _recent.Add((_now(), o.Via));
            // Above 200 entries the oldest 100 are removed, so the list stays between 101 and 200
            // once it first overflows.
            if (_recent.Count > KeepRecent) _recent.RemoveRange(0, KeepRecent / 2);
        }
    }

    /// <summary>Сколько обрывов за окно и через какой вход их было больше всего.</summary>
    public (int Count, string Through) RecentBreaks(TimeSpan window)
    {
        lock (_open)
        {
            var cutoff = _now() - window;
            var hits = _recent.Where(x => x.When >= cutoff).ToList();
            // If the window has no breaks, the result is an empty string.
            var through = hits.GroupBy(x => x.Via).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
            return (hits.Count, through);
        }
    }

    /// <summary>Сколько соединений сейчас отслеживается.</summary>
    public int Tracked { get { lock (_open) return _open.Count; } }

    private void Trim()
    {
        // Removes the 256 entries with the oldest start time, whether they have finished or not.
        foreach (var key in _open.OrderBy(c => c.Value.At).Take(MaxTracked / 2).Select(c => c.Key).ToList())
            _open.Remove(key);
    }
}
