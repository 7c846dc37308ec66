using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Update;

namespace MiveNix.Core.Recon;

/// <summary>
/// Набор целей разведки приходит с сервера, а не зашивается в exe: цель разведки - это переменная,
/// а не код, и её смена не должна требовать пересборки.
///
/// Подписанный файл целей сохраняется в каталоге данных и читается оттуда при следующем запуске.
/// </summary>
public static class ReconTargets {

    public const string Url = "https://recon.example/dl/recon.json";
    public const int Max = 60;

    const string FileName = "recon-targets.json";

    public static ReconTargetsFile Parse(string text, string publicKey = "BHlrx24bboeG9LmKdjhKclumknsMRQdn2TMeuVwkgJjj752UmIKjO31REMNMFER09aZp2Mdob/NQx4ckfmds/Ss=") {
        var env = JsonSerializer.Deserialize<SignedIndex>(text) ?? throw new InvalidDataException("пустой файл целей разведки");
        var payload = Convert.FromBase64String((env.Payload ?? "").Trim());
        var sig = Convert.FromBase64String((env.Signature ?? "").Trim());
        // The signature covers the raw payload bytes, so verification happens before the payload
        // is parsed; a missing field decodes to an empty array and fails here rather than throwing
        // a null error.
        if (!Releases.Verify(payload, sig, publicKey))
            throw new CryptographicException("подпись целей разведки не сходится");
        var file = JsonSerializer.Deserialize<ReconTargetsFile>(System.Text.Encoding.UTF8.GetString(payload))
                   ?? throw new InvalidDataException("пустой список целей разведки");
        // Only schema 1 is accepted; a newer schema fails the whole file instead of being
        // half-read, so the saved copy stays unused until the client understands it.
        if (file.Schema != 1) throw new InvalidDataException($"цели разведки схемы {file.Schema}, клиент понимает только 1");
        return file;
    }

    public static List<ReconTarget> ToTargets(ReconTargetsFile file)
    {
        var result = new List<ReconTarget>();
        foreach (var e in file.Targets ?? new List<ReconTargetEntry>()) {
            // Caps the result at Max entries counted after skipping bad records: with 100 entries
            // of which 10 are broken, the first 60 valid ones are kept.
            if (result.Count >= Max) break;
            if (e is null || string.IsNullOrWhiteSpace(e.Host) || string.IsNullOrWhiteSpace(e.Label)
                          || e.Port is < 1 or > 65535) continue;   // кривая запись не роняет остальные
            // неизвестная группа - в Candidates, а не теряется: новый набор целей не обязан требовать
            // обновления клиента только ради того, что появилась ещё одна группа
            var g = Enum.GetValues(typeof(ReconGroup)).Cast<ReconGroup>().Where(c => string.Equals(c.ToString(), e.Group, StringComparison.OrdinalIgnoreCase)).Select<ReconGroup, ReconGroup?>(c => c).FirstOrDefault()
                    ?? ReconGroup.Candidates;
            // An unknown or empty kind falls back to Tls rather than dropping the target.
            var kind = (e.Kind ?? "").ToLowerInvariant() switch {
                "download" or "data" => ProbeKind.Download,
                "tcp"                => ProbeKind.Tcp,
                "quic"               => ProbeKind.Quic,
                "http"               => ProbeKind.Http,
                _                    => ProbeKind.Tls,
            };
            // Labels are cut to 80 characters; Bytes is clamped to 1024..262144, so 0 becomes 1024
            // and 1000000 becomes 262144.
            result.Add(new ReconTarget(g, e.Label.Length > 80 ? e.Label.Substring(0, 80) : e.Label, e.Host, e.Port,
                                       string.IsNullOrWhiteSpace(e.Sni) ? null : e.Sni, kind,
                                       string.IsNullOrEmpty(e.Path) ? "/" : e.Path,
                                       Math.Min(Math.Max(e.Bytes, 1024), ReconPlan.DownloadBytes), 0));
        }
        return result;
    }

    static string FilePath(string dataDir) => Path.Combine(dataDir, FileName);

    // тихо: в offline-сборке сети нет, и это нормально. Не обломается - проверка подписи не
    // пропустит то, что подписано другим ключом.
    // ничего не перетираем, если сервер недоступен или подпись не сошлась
    /// <summary>синхронно и недолго - для prefetch в фоне, когда нужно быть не обязательно</summary>
    public static void Refresh(string dataDir, int timeoutMillis = 8000) {
        try {
            using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { UseProxy = false })
                { Timeout = TimeSpan.FromMilliseconds(timeoutMillis) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MiveNix-Windows");
            using var resp = http.GetAsync(Url).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) return;
            var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Parse runs before writing so that only a verified text reaches disk; a throw here
            // leaves the previous file untouched.
            var file = Parse(text);
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(FilePath(dataDir), text);
            AppLog.I("recon", $"цели с сервера обновлены: {file.Targets!.Count} ({file.Issued})");
        }
        catch (CryptographicException ex) { AppLog.W("recon", "цели с сервера отброшены: " + ex.Message); }
        catch { }
    }

    /// <summary>
    /// Цели из сохранённого файла; пусто, если файла нет или он не прошёл проверку.
    /// </summary>
    public static (List<ReconTarget> targets, string issued) Load(string dataDir)
    {
        try {
            var path = FilePath(dataDir);
            if (!File.Exists(path)) return (new List<ReconTarget>(), "");
            // The saved file is verified again on every load, so a copy edited on disk is rejected
            // the same way as a bad download.
            var file = Parse(File.ReadAllText(path));
            return (ToTargets(file), file.Issued ?? "");
        }
        catch { return (new List<ReconTarget>(), ""); }   // файл битый - не повод ломать разведку
    }

    /// <summary>В фоне, чтобы открытие окна и остальной запуск не ждали сети.</summary>
    public static void Prefetch(string dataDir)
    {
        // The task is discarded on purpose; Refresh catches its own exceptions, so nothing goes
        // unobserved.
        _ = Task.Run(() => Refresh(dataDir));
    }
}
