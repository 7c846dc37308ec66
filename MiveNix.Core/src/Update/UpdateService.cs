using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Storage;

namespace MiveNix.Core.Update;

/// <summary>Что сейчас с обновлением; строку в настройках и карточку на главной рисуют по нему.</summary>
public sealed record UpdateState
{
    /// <summary>Более новая версия для этой платформы, если нашлась.</summary>
    public Release? Available { get; init; }
    public bool Checking { get; init; }
    /// <summary>Доля скачанного 0..1, пока идёт скачивание.</summary>
    public double? Progress { get; init; }
    /// <summary>Пакет Available скачан и совпал с подписанным списком.</summary>
    public bool Ready { get; init; }
    /// <summary>Почему не вышло, для человека; пусто — ошибки нет.</summary>
    public string Error { get; init; } = "";
    /// <summary>Когда последний раз получен проверенный список версий.</summary>
    public DateTime? CheckedAt { get; init; }
}

/// <summary>
/// Обновления: список версий берётся с адреса обновлений из sources.json рядом с программой и
/// принимается, только если его подпись сходится с ключом, который несёт программа. Пакет
/// скачивается в &lt;data&gt;/updates и принимается, только если его SHA-256 совпал со списком.
/// Ставит пакет установщик производителя: Apply запускает его, он ждёт выхода программы и
/// запускает её снова с --updated (или --update-failed &lt;причина&gt;).
/// </summary>
public sealed class UpdateService : IDisposable
{
    const string PublicKey = "BHlrx24bboeG9LmKdjhKclumknsMRQdn2TMeuVwkgJjj752UmIKjO31REMNMFER09aZp2Mdob/NQx4ckfmds/Ss=";
    static readonly TimeSpan TickEvery = TimeSpan.FromMinutes(1);
    static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);

    readonly string _platform, _version, _baseDir, _exeName, _updatesDir, _updateUrl, _publicKey;
    readonly SettingsStore _store;
    readonly HttpClient _http;
    readonly CancellationTokenSource _cts = new();
    readonly object _sync = new();
    UpdateState _state = new();
    Timer? _timer;
    Func<bool>? _mayInstall;
    Action<string>? _install;
    DateTime _triedAt = DateTime.MinValue;
    string _installCalled = "";
    int _ticking, _downloading;

    /// <param name="publicKey">Ключ проверки списка версий; null — ключ, который несёт программа.</param>
    public UpdateService(string platform, string version, string baseDir, string dataDir, string exeName, SettingsStore store, string? publicKey)
    {
        _platform = platform;
        _version = version;
        _baseDir = baseDir;
        _exeName = exeName;
        _store = store;
        _publicKey = publicKey ?? PublicKey;
        _updatesDir = Path.Combine(dataDir, "updates");
        _updateUrl = (Sources.Load(Path.Combine(baseDir, "sources.json")).UpdateUrl ?? "").Trim();
        _http = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
            { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MiveNix/" + version);
    }

    public event Action? Changed;

    public UpdateState State => _state;

    void Set(Func<UpdateState, UpdateState> change)
    {
        lock (_sync) _state = change(_state);
        Changed?.Invoke();
    }

    /// <summary>
    /// Фон: раз в минуту; раз в час проверяет (если разработчик не отказался от обновлений),
    /// при автообновлении скачивает новую версию и ставит её, когда mayInstall разрешает.
    /// </summary>
    public void Start(Func<bool> mayInstall, Action<string> install)
    {
        _mayInstall = mayInstall;
        _install = install;
        _timer ??= new Timer(_ => _ = TickAsync(), null, TimeSpan.Zero, TickEvery);
    }

    async Task TickAsync()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var settings = _store.Current;
            if (!settings.UpdatesOff && DateTime.Now - _triedAt >= CheckEvery)
            {
                _triedAt = DateTime.Now;
                var release = await CheckAsync("раз в час", _cts.Token).ConfigureAwait(false);
                if (release is not null && settings.AutoUpdate && !_state.Ready)
                    await DownloadAsync(release, _cts.Token).ConfigureAwait(false);
            }
            var state = _state;
            if (state.Available is { } ready && state.Ready && _store.Current.AutoUpdate
                && _installCalled != ready.Version && _mayInstall?.Invoke() == true)
            {
                _installCalled = ready.Version;
                _install?.Invoke(ready.Version);
            }
        }
        catch (Exception e) when (!_cts.IsCancellationRequested)
        {
            AppLog.W("update", "фоновая проверка обновлений: " + e.Message);
        }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    /// <summary>Проверяет список версий; возвращает более новую версию для этой платформы или null.</summary>
    public async Task<Release?> CheckAsync(string reason, CancellationToken ct)
    {
        AppLog.I("update", "проверка обновлений: " + reason);
        Set(s => s with { Checking = true, Error = "" });
        try
        {
            if (_updateUrl.Length == 0) throw new InvalidOperationException("в этой сборке не задан адрес обновлений");
            var from = new Uri(_updateUrl);
            using var response = await _http.GetAsync(from, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("сервер ответил " + (int)response.StatusCode + " " + response.ReasonPhrase);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var current = Releases.Number(_version);
            var newest = Releases.Parse(text, from, _publicKey)
                .Where(r => string.Equals(r.Platform, _platform, StringComparison.OrdinalIgnoreCase)
                            && Releases.Number(r.Version) is { } v && current is not null && v > current)
                .OrderByDescending(r => Releases.Number(r.Version))
                .FirstOrDefault();
            // Пакет, скачанный раньше (например, до перезапуска), снова не качается.
            var ready = newest is not null && await Task.Run(() => PackageMatches(newest), ct).ConfigureAwait(false);
            AppLog.I("update", newest is null ? "стоит последняя " + _version : "доступна версия " + newest.Version + (ready ? ", уже скачана" : ""));
            Set(s => s with { Checking = false, Available = newest, Ready = ready, CheckedAt = DateTime.Now });
            return newest;
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            var why = e switch
            {
                CryptographicException => "Обновление отклонено: подпись списка версий не сходится",
                TaskCanceledException => "Не удалось проверить обновления: сервер не ответил",
                _ => "Не удалось проверить обновления: " + (e.InnerException?.Message ?? e.Message),
            };
            AppLog.W("update", why);
            Set(s => s with { Checking = false, Error = why });
            return null;
        }
        finally
        {
            if (_state.Checking) Set(s => s with { Checking = false });
        }
    }

    /// <summary>Скачивает пакет в &lt;data&gt;/updates; пакет, не совпавший с подписанным SHA-256, выбрасывается.</summary>
    public async Task<bool> DownloadAsync(Release release, CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref _downloading, 1) == 1) return false;
        var path = PackagePath(release);
        var part = path + ".part";
        AppLog.I("update", "скачиваю " + release.Version);
        Set(s => s with { Progress = 0, Ready = false, Error = "" });
        try
        {
            Directory.CreateDirectory(_updatesDir);
            using var response = await _http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("сервер ответил " + (int)response.StatusCode + " " + response.ReasonPhrase);
            var length = response.Content.Headers.ContentLength;
            string hash;
            using (var sha = SHA256.Create())
            {
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = File.Create(part))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    double shown = 0;
                    int n;
                    while ((n = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                        sha.TransformBlock(buffer, 0, n, null, 0);
                        total += n;
                        // Событие — не чаще чем на каждый процент.
                        if (length > 0 && (double)total / length.Value - shown >= 0.01)
                        {
                            shown = Math.Min(1, (double)total / length.Value);
                            Set(s => s with { Progress = shown });
                        }
                    }
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                hash = Hex(sha.Hash);
            }
            if (!string.Equals(hash, release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("скачанный пакет не совпадает с подписанным списком версий и отброшен");
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
            AppLog.I("update", "версия " + release.Version + " скачана");
            Set(s => s with { Progress = null, Ready = s.Available?.Version == release.Version });
            return true;
        }
        catch (Exception e)
        {
            var why = "Обновление не скачалось: " + (e is CryptographicException ? e.Message : e.InnerException?.Message ?? e.Message);
            AppLog.W("update", why);
            try { File.Delete(part); } catch (IOException) { }
            Set(s => s with { Progress = null, Error = why });
            return false;
        }
        finally
        {
            if (_state.Progress is not null) Set(s => s with { Progress = null });
            Interlocked.Exchange(ref _downloading, 0);
        }
    }

    /// <summary>
    /// Передаёт установку установщику: запускает скачанный пакет с путём программы, номером этого
    /// процесса (его выхода установщик ждёт) и аргументом для нового запуска. True — запущен.
    /// </summary>
    public bool Apply(string version, string arg, string? reason)
    {
        var state = _state;
        if (state.Available is not { } release || release.Version != version || !state.Ready)
        {
            Set(s => s with { Error = "Обновление " + version + " ещё не скачано" });
            return false;
        }
        var package = PackagePath(release);
        var args = $"--run \"{Path.Combine(_baseDir, _exeName)}\" --wait {Process.GetCurrentProcess().Id}" + (arg.Length > 0 ? " " + arg : "");
        AppLog.I("update", "ставлю " + version + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
        try
        {
            // Под Mono пакет — исполняемый файл Unix, а скачанному файлу бит исполнения не ставится.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                using (var chmod = Process.Start(new ProcessStartInfo("chmod", $"+x \"{package}\"") { UseShellExecute = false }))
                    chmod?.WaitForExit();
            // Через оболочку: установщику Windows может понадобиться запрос прав администратора.
            using var process = Process.Start(new ProcessStartInfo(package, args) { UseShellExecute = true, WorkingDirectory = _updatesDir });
            return process is not null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            var why = "Установщик не запустился: " + e.Message;
            AppLog.W("update", why);
            Set(s => s with { Error = why });
            return false;
        }
    }

    string PackagePath(Release release)
    {
        var name = Path.GetFileName(new Uri(release.Url).LocalPath);
        return Path.Combine(_updatesDir, name.Length > 0 ? name : Path.GetFileNameWithoutExtension(_exeName) + "-" + release.Version + "-setup.exe");
    }

    bool PackageMatches(Release release)
    {
        var path = PackagePath(release);
        if (!File.Exists(path)) return false;
        using var sha = SHA256.Create();
        using var file = File.OpenRead(path);
        return string.Equals(Hex(sha.ComputeHash(file)), release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

    public void Dispose()
    {
        _timer?.Dispose();
        _cts.Cancel();
        _http.Dispose();
    }
}
