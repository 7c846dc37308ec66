/*
 * Locates installed game, launcher and anti-cheat folders on a Windows machine and formats folder
 * paths for Xray. Detect joins the Steam libraries read from the registry and libraryfolders.vdf
 * with a fixed list of known install locations, keeps only folders that exist, then normalizes
 * their casing through RealCasing and drops duplicates. SubfoldersStartingWith picks subfolders by
 * name prefix, and ToXrayFolder turns a path into forward-slash form with a trailing slash. The
 * methods share no state, and I/O failures give empty results or the input path back instead of
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MiveNix.Core.Xray
{
    /// <summary>
    /// Автопоиск папок с играми Steam и других лаунчеров (Battle.net, Riot, Epic и др.)
    /// для маршрутизации в обход VPN.
    /// </summary>
    public static class GameFolders
    {
        /// <summary>Все обнаруженные корни игровых библиотек (с реальным регистром).</summary>
        public static IReadOnlyList<string> Detect()
        {
            // Steam libraries go in first and the fixed list after them, and Distinct keeps that
            // order.
            var roots = new List<string>();

            foreach (var lib in SteamLibraries())
            {
                // Only the steamapps\common folder of each library is added, not the library root.
                var common = Path.Combine(lib, "steamapps", "common");
                if (Directory.Exists(common))
                    roots.Add(common);
            }

            var pf=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var pfx=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            foreach (var p in new[]
            {
                Path.Combine(pf, "Epic Games"),
                Path.Combine(pfx, "Epic Games"),
                @"C:\Riot Games",
                Path.Combine(pfx, "Battle.net"),
                Path.Combine(pf, "Battle.net"),
                Path.Combine(pfx, "Ubisoft", "Ubisoft Game Launcher"),
                Path.Combine(pf, "EA Games"),
                Path.Combine(pf, "Electronic Arts"),
                Path.Combine(pfx, "Origin Games"),
                Path.Combine(pfx, "Warframe"),
                Path.Combine(pf, "WarThunder"),
                Path.Combine(local, "WarThunder"),
                Path.Combine(local, "Active Matter"),
                Path.Combine(local, "ActiveMatter"),
                Path.Combine(local, "Gaijin"),
                Path.Combine(pf, "Gaijin"),
                Path.Combine(pfx, "Gaijin"),
                Path.Combine(pf, "Active Matter"),
                Path.Combine(pfx, "EasyAntiCheat_EOS"),
                Path.Combine(pfx, "EasyAntiCheat"),
                Path.Combine(pfx, "Common Files", "BattlEye"),
                Path.Combine(pf, "Common Files", "BattlEye"),
                Path.Combine(pf, "Riot Vanguard"),
                Path.Combine(pf, "EA", "AC"),
                Path.Combine(pfx, "AntiCheatExpert"),
                Path.Combine(pfx, "Steam", "steamapps", "common"),
                Path.Combine(pf, "Rockstar Games"),
                Path.Combine(pfx, "GOG Galaxy", "Games"),
                Path.Combine(pf, "VK Play"),
                Path.Combine(pfx, "Lesta Games"),
                Path.Combine(pfx, "Wargaming.net"),
                Path.Combine(pf, "Crossout"),
                Path.Combine(pf, "HoYoPlay"),
                Path.Combine(pf, "Battlestate Games"),
            })
            {
                // A launcher that is not installed adds nothing; only existing folders are kept.
                if (Directory.Exists(p))
                    roots.Add(p);
            }

            // Distinct is ordinal, after casing has been fixed, so the same folder reached by two
            // routes, such as the Steam library and the fixed Steam path above, is listed once.
            return roots.Select(RealCasing).Distinct(StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Подпапки <paramref name="gamesDir"/>, начинающиеся с одного из префиксов.
        /// Реальный регистр файловой системы.
        /// </summary>
        public static IEnumerable<string> SubfoldersStartingWith(string gamesDir, IReadOnlyList<string> prefixes)
        {
            try
            {
                // With no prefixes nothing could match anyway, so this returns early without
                // touching the disk.
                if (prefixes.Count == 0 || !Directory.Exists(gamesDir))
                    return Array.Empty<string>();
                // Only the folder name is compared, ignoring case, so the prefix "war" matches
                // "WarThunder"; the full path is returned with the casing the file system lists.
                return Directory.GetDirectories(gamesDir)
                    .Where(d => prefixes.Any(p => Path.GetFileName(d).StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
            }
            catch
            {
                // Errors such as access denied while listing give an empty result.
                return Array.Empty<string>();
            }
        }

        /// <summary>Путь в формат Xray: реальный регистр, прямые слеши, завершающий слэш.</summary>
        public static string ToXrayFolder(string path)
        {
            // For example, "c:\games\warthunder" becomes "C:/Games/WarThunder/" when the folders
            // on disk are spelled that way.
            var p = RealCasing(path).Replace('\\', '/');
            return p.EndsWith("/", StringComparison.Ordinal) ? p : p + "/";
        }

        /// <summary>Библиотеки Steam (корень Steam и все пути из libraryfolders.vdf).</summary>
        private static IEnumerable<string> SteamLibraries()
        {
            // SteamPath is converted to backslashes so RealCasing, which splits on '\', and the
            // comparison with vdf entries both work.
            string? root = null;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                if (key?.GetValue("SteamPath") is string p)
                    root = p.Replace('/', '\\');
            }
            catch { }

            // With no registry value, or when reading it fails, no Steam libraries are returned
            // and Detect uses only the fixed list.
            if (string.IsNullOrEmpty(root))
                yield break;

            yield return root!;

            var vdf = Path.Combine(root!, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdf))
                yield break;

            string text;
            try { text = File.ReadAllText(vdf); } catch { yield break; }

            // Captures the quoted value after each "path" key, e.g. "path"  "D:\\SteamLibrary"
            // gives D:\\SteamLibrary.
            foreach (Match m in Regex.Matches(text, "\"path\"\\s+\"([^\"]+)\""))
            {
                // VDF doubles backslashes, so D:\\SteamLibrary becomes D:\SteamLibrary.
                var lib = m.Groups[1].Value.Replace("\\\\", "\\");
                // The Steam root usually appears in the vdf too; it was already returned above.
                if (!string.Equals(lib, root, StringComparison.OrdinalIgnoreCase))
                    yield return lib;
            }
        }

        /// <summary>Возвращает путь приведённый к реальному регистру файловой системы.</summary>
        public static string RealCasing(string path)
        {
            try
            {
                var full = Path.GetFullPath(path);
                var root = Path.GetPathRoot(full) ?? "";
                // For C:\Program Files\Steam\ the root is "C:\" and rel is "Program Files\Steam",
                // with no leading or trailing backslash, so any trailing slash is dropped.
                var rel = full.Substring(root.Length).Trim('\\');
                // Uppercasing the root turns a drive letter like "c:" into "C:".
                var cur = root.ToUpperInvariant();
                if (rel.Length == 0)
                    return cur;
                foreach (var seg in rel.Split('\\'))
                {
                    // Walks one segment at a time, asking the parent folder for the entry with
                    // that name; the lookup ignores case, so the name as stored on disk comes
                    // back.
                    var di = new DirectoryInfo(cur);
                    var match = di.Exists ? di.GetFileSystemInfos(seg).FirstOrDefault() : null;
                    // If the parent is missing or no entry matches, the segment stays as typed,
                    // and so do the segments after it.
                    cur = Path.Combine(cur, match?.Name ?? seg);
                }
                return cur;
            }
            catch
            {
                // Any failure, such as an invalid path, returns the input unchanged.
                return path;
            }
        }
    }
}
