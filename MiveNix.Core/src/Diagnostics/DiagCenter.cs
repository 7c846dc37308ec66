using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MiveNix.Core.Model;
using MiveNix.Core.Storage;

namespace MiveNix.Core.Diagnostics;

/// <summary>
/// Отчёты разработчику: собирает текст, вычищает из него подписки, ключи и пароли, кладёт в
/// очередь на диске (DiagQueue) и отправляет очередь на адрес отчётов из sources.json рядом с
/// программой. Без этого адреса отправки нет: Enabled ложно, и отчёты не ставятся в очередь.
/// </summary>
public sealed class DiagCenter
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Share links of every scheme the parser knows, and the app's own import links.</summary>
    private static readonly Regex ShareLink = new(@"\b(vless|vmess|trojan|ss|ssr|hysteria2|hysteria|hy2|tuic|mivenix)://[^\s""'<>]+", RegexOptions.IgnoreCase);

    /// <summary>Subscription links hide their token in the path or query: only the host stays.</summary>
    private static readonly Regex WebLink = new(@"\b(https?://[^/\s?#""'<>]+)[/?#][^\s""'<>]*", RegexOptions.IgnoreCase);

    private static readonly Regex Uuid = new(@"\b[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}\b", RegexOptions.IgnoreCase);

    /// <summary>"password=…", "pbk: …", "\"uuid\": \"…\"" and the like: the name stays, the value goes.</summary>
    private static readonly Regex KeyValue = new(@"\b([\w-]*(?:password|passwd|pwd|psk|key|token|secret|uuid|pbk|sid|auth))(""?\s*[=:]\s*""?)[^\s""&,;]+", RegexOptions.IgnoreCase);

    private readonly string dataDir;
    private readonly SettingsStore store;
    private readonly string platform;
    private readonly string version;
    private readonly Action<string> note;
    private readonly DiagQueue queue;
    private readonly string reportUrl;
    private readonly object sync = new();
    private int flushing;
    private string secretsKey = "";
    private IReadOnlyList<string> secrets = Array.Empty<string>();

    public DiagCenter(string dataDir, SettingsStore store, string platform, string version, Action<string> note)
    {
        this.dataDir = dataDir;
        this.store = store;
        this.platform = platform;
        this.version = version;
        this.note = note;
        queue = new DiagQueue(Path.Combine(dataDir, "diag-queue"));
        reportUrl = Sources.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sources.json")).ReportUrl ?? "";
    }

    /// <summary>Отправка настроена в этой сборке: в sources.json есть адрес отчётов.</summary>
    public bool Enabled => reportUrl.Trim().Length > 0;

    public bool TesterMode => store.Current.TesterMode;

    /// <summary>Текст для разработчика о состоянии обхода DPI; его добавляет в отчёты супервизор.</summary>
    public Func<string>? Dpi { get; set; }

    /// <summary>
    /// Ставит отчёт в очередь и запускает отправку. Отчёты, которые программа шлёт сама, уходят
    /// только в режиме тестера; manual — человек нажал кнопку, и очередь не сдерживает его
    /// частотой.
    /// </summary>
    public bool Report(DiagKind kind, string text, bool manual = false)
    {
        if (!Enabled || (!manual && !TesterMode)) return false;
        var body = new StringBuilder();
        body.AppendLine($"MiveNix {version} ({platform}), отчёт «{kind.Header()}», {LogFormat.Stamp()}");
        body.AppendLine($"{Environment.OSVersion}, .NET {Environment.Version}");
        if (Dpi != null)
        {
            string dpi;
            try { dpi = Dpi(); }
            catch (Exception ex) { dpi = "недоступно: " + ex.Message; }
            body.AppendLine("--- обход DPI ---").AppendLine(dpi);
        }
        body.AppendLine("---").Append(text);
        var path = queue.Enqueue(kind, Encoding.UTF8.GetBytes(Redact(body.ToString())), zip: false, manual: manual);
        if (path == null) return false;
        note($"отчёт «{kind.Header()}» поставлен в очередь");
        FlushSoon();
        return true;
    }

    /// <summary>Ставит в очередь готовый архив диагностики (он уже вычищен при сборке).</summary>
    public bool ReportArchive(string path)
    {
        if (!Enabled) return false;
        var queued = queue.Enqueue(DiagKind.User, File.ReadAllBytes(path), zip: true, manual: true);
        if (queued == null) return false;
        note("архив диагностики " + Path.GetFileName(path) + " поставлен в очередь");
        FlushSoon();
        return true;
    }

    /// <summary>
    /// Запись о падении в &lt;data&gt;/crashes; в режиме тестера она же уходит отчётом. Вызывается из
    /// обработчиков необработанных ошибок, поэтому сама не бросает.
    /// </summary>
    public void WriteCrash(Exception exception, string where, IReadOnlyList<string> coreTail)
    {
        try
        {
            var text = new StringBuilder();
            text.AppendLine($"падение: {where}, {LogFormat.Stamp()}, MiveNix {version} ({platform})");
            text.AppendLine(exception.ToString());
            text.AppendLine("--- журнал приложения, последние строки ---");
            foreach (var line in AppLog.Tail(100)) text.AppendLine(line);
            text.AppendLine("--- журнал ядра, последние строки ---");
            foreach (var line in coreTail ?? Array.Empty<string>()) text.AppendLine(line);
            var dir = Path.Combine(dataDir, "crashes");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt"), text.ToString());
            AppLog.E("crash", where, exception);
            Report(DiagKind.Crash, text.ToString());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ссылки подписок, пароли и uuid входов, ключи Reality — всё, что сейчас известно
    /// программе и не должно покидать компьютер. Список пересобирается, только когда подписки
    /// изменились.
    /// </summary>
    public IReadOnlyList<string> SecretsNow()
    {
        var s = store.Current;
        var key = $"{s.SubscriptionUrl}|{s.FetchedAtEpochMillis}|{s.CachedBody.Length}|{string.Join(",", s.Profiles.Select(p => p.Id + ":" + p.FetchedAtEpochMillis))}";
        lock (sync)
        {
            if (key == secretsKey) return secrets;
        }
        var found = new List<string> { s.SubscriptionUrl };
        var entries = new List<Entry>(s.Profile?.Entries ?? []);
        foreach (var record in s.Profiles)
        {
            found.Add(record.Url);
            entries.AddRange(record.Parse()?.Entries ?? []);
        }
        foreach (var e in entries)
        {
            switch (e)
            {
                case Entry.Vless v: found.Add(v.Uuid); break;
                case Entry.Trojan t: found.Add(t.Password); break;
                case Entry.Shadowsocks ss: found.Add(ss.Password); break;
                case Entry.Hysteria2 h: found.Add(h.Password); break;
                case Entry.Tuic t: found.Add(t.Uuid); found.Add(t.Password); break;
            }
            if (e.Tls?.Reality is { } reality) { found.Add(reality.PublicKey); found.Add(reality.ShortId); }
        }
        // Very short values would blank ordinary words; longer secrets go first so a secret that
        // contains another is hidden whole.
        var list = found.Where(x => !string.IsNullOrEmpty(x) && x.Length >= 4).Distinct().OrderByDescending(x => x.Length).ToArray();
        lock (sync)
        {
            secretsKey = key;
            secrets = list;
        }
        return list;
    }

    /// <summary>
    /// Убирает из текста то, что обещано не отправлять: подписки и ссылки на входы, ключи, пароли,
    /// uuid.
    /// </summary>
    public string Redact(string text)
    {
        foreach (var secret in SecretsNow())
        {
            text = text.Replace(secret, "***");
        }
        text = ShareLink.Replace(text, "$1://***");
        text = WebLink.Replace(text, "$1/***");
        text = KeyValue.Replace(text, "$1$2***");
        return Uuid.Replace(text, "***");
    }

    /// <summary>
    /// Отправляет очередь в фоне через пару секунд. Пока одна отправка идёт, новая не начинается:
    /// идущая забирает и то, что встало в очередь после неё.
    /// </summary>
    public void FlushSoon()
    {
        if (!Enabled || Interlocked.Exchange(ref flushing, 1) == 1) return;
        Task.Run(async () =>
        {
            bool sent = false;
            try
            {
                await Task.Delay(2000).ConfigureAwait(false);
                sent = await FlushAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                note("отправка отчётов: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref flushing, 0);
            }
            // A report queued after the last look at the queue but before the flag dropped would
            // otherwise wait for the next report.
            if (sent && queue.Pending().Count > 0) FlushSoon();
        });
    }

    /// <summary>
    /// Each file goes as one POST of its bytes, oldest first, with its kind and name in the X-Kind
    /// and X-Name headers. A file leaves the queue once the server took it (2xx); any other answer
    /// or a network failure stops the round and keeps the file and the rest for the next one.
    /// </summary>
    private async Task<bool> FlushAsync()
    {
        while (queue.Pending().FirstOrDefault() is { } path)
        {
            var name = Path.GetFileName(path);
            using var content = new ByteArrayContent(File.ReadAllBytes(path));
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(DiagQueue.IsZip(path) ? "application/zip" : "text/plain") { CharSet = DiagQueue.IsZip(path) ? null : "utf-8" };
            using var request = new HttpRequestMessage(HttpMethod.Post, reportUrl) { Content = content };
            request.Headers.Add("X-Kind", (DiagQueue.KindOf(path) ?? DiagKind.Log).Header());
            request.Headers.Add("X-Name", name);
            HttpResponseMessage response;
            try
            {
                response = await Http.SendAsync(request).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                note("отчёт " + name + " не отправлен, попробую позже: " + ex.Message);
                return false;
            }
            using (response)
            {
                int code = (int)response.StatusCode;
                if (code < 200 || code >= 300)
                {
                    note($"отчёт {name} не отправлен, сервер ответил {code}; попробую позже");
                    return false;
                }
                queue.Remove(path);
                note($"отчёт {name} отправлен");
            }
        }
        return true;
    }
}
