/*
 * Downloads installer archives into the downloads folder and deploys them into working folders. It
 * also tracks the SHA-256 hashes of files and values this program wrote, so later edits can be
 * detected before anything is overwritten. Two JSON stores keep hashes: downloads.json is keyed by
 * lowercase file name and guarded by SumsGate, and presets.json is keyed by lowercase full path or
 * id and guarded by PutGate. FetchAsync checks any existing copy, downloads, records the hash and
 * then prunes older matches. Deploy unpacks into a hidden staging sibling and swaps it in, rolling
 * back on failure.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVia.Core;

namespace SeldeVia.Kits;

public static class Kit
{
    /// <summary>
    /// Any exception or a missing file gives "". The product version, passed through Net.Number, is
    /// preferred, and the file version is used only when that result is empty.
    /// </summary>
    public static string FileVersion(string path) {
        try {
            if (!File.Exists(path)) return "";
            var info = FileVersionInfo.GetVersionInfo(path);
            var product = Net.Number(info.ProductVersion);
            return product.Length > 0 ? product : Net.Number(info.FileVersion);
        } catch { return ""; }
    }

    /// <summary>
    /// Only the file name is matched, without case, and the pattern's first capture group is taken
    /// as the version. Enumeration errors are swallowed, so a missing or unreadable folder gives
    /// whatever was collected, possibly nothing.
    /// </summary>
    public static List<(string Path, string Version)> Downloaded(string pattern) {
        var regex = new Regex(pattern, RegexOptions.IgnoreCase);
        var found = new List<(string Path, string Version)>();
        try {
            foreach (var file in Directory.EnumerateFiles(Paths.Downloads))
                if (regex.Match(Path.GetFileName(file)) is { Success: true } match)
                    found.Add((file, match.Groups[1].Value));
        } catch { }
        // The arguments are swapped, so the order is the reverse of Net.Compare.
        // TakeOrDownloadAsync takes the first element as the copy to fall back on.
        found.Sort((a, b) => Net.Compare(b.Version, a.Version));
        return found;
    }

    /// <summary>
    /// Deletes every file matching the pattern except keep. The comparison is on the full path
    /// string, so keep must be written the way enumeration returns it. Failures are logged and
    /// skipped.
    /// </summary>
    public static void DropOlder(string pattern, string keep) {
        foreach (var (path, _) in Downloaded(pattern)) {
            if (path.Equals(keep, StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(path); Log.Info(Lang.F("убрана прежняя: {0}", Path.GetFileName(path))); }
            catch (Exception ex) { Log.Warn(Lang.F("не убрал {0}: {1}", Path.GetFileName(path), ex.Message)); }
        }
    }

    static object SumsGate { get; } = new();

    static string SumsFile => Path.Combine(Paths.State, "downloads.json");

    /// <summary>
    /// A missing, unreadable or malformed store becomes an empty dictionary, so a corrupt file
    /// drops all records instead of failing.
    /// </summary>
    static Dictionary<string, string> Sums() {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SumsFile)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Returns null for a file that was never recorded. The key is the lowercase file name only,
    /// not the path.
    /// </summary>
    static string? Recorded(string path) {
        lock (SumsGate) return Sums().GetValueOrDefault(Path.GetFileName(path).ToLowerInvariant());
    }

    /// <summary>
    /// A write failure is only logged, so later checks may find no record for this file.
    /// </summary>
    static void Remember(string path, string sha256) {
        lock (SumsGate) {
            try {
                var sums = Sums();
                sums[Path.GetFileName(path).ToLowerInvariant()] = sha256;
                // Drops records whose file is gone from the downloads folder. ToList is needed
                // because removing keys while enumerating them would throw.
                foreach (var gone in sums.Keys.Where(n => !File.Exists(Path.Combine(Paths.Downloads, n))).ToList()) sums.Remove(gone);
                Directory.CreateDirectory(Paths.State);
                File.WriteAllText(SumsFile, JsonSerializer.Serialize(sums, new JsonSerializerOptions { WriteIndented = true }));
            } catch (Exception ex) { Log.Warn(Lang.F("сумма загрузки не записана: {0}", ex.Message)); }
        }
    }

    /// <summary>
    /// Returns null when the file passes, otherwise a reason. A published hash must match and is
    /// then recorded. Without one, the file is compared with the recorded hash, and a file never
    /// recorded passes.
    /// </summary>
    static async Task<string?> CheckAsync(string path, string? published, CancellationToken cancel) {
        var actual = await Net.Sha256Async(path, cancel);
        if (!string.IsNullOrWhiteSpace(published)) {
            if (!actual.Equals(published.Trim(), StringComparison.OrdinalIgnoreCase)) return Lang.T("сумма SHA-256 не совпала с опубликованной");
            Log.Ok(Lang.T("Контрольная сумма SHA-256 совпала."));
            Remember(path, actual);
            return null;
        }
        var known = Recorded(path);
        return known is not null && !known.Equals(actual, StringComparison.OrdinalIgnoreCase) ? Lang.T("файл изменился после скачивания") : null;
    }

    /// <summary>
    /// An existing target that passes CheckAsync is reused without downloading. Otherwise it is
    /// deleted and fetched again, and the published hash is also handed to Net.DownloadAsync.
    /// </summary>
    public static async Task<string> FetchAsync(string url, string name, string pattern, string? sha256, Progress progress, CancellationToken cancel) {
        var target = Path.Combine(Paths.Downloads, name);
        if (File.Exists(target)) {
            var problem = await CheckAsync(target, sha256, cancel);
            if (problem is null) {
                Log.Ok(Lang.F("Уже скачан: {0} ({1})", name, Size(new FileInfo(target).Length)));
                return target;
            }
            Log.Warn(Lang.F("{0}: {1} — убираю и скачиваю заново", name, problem));
            File.Delete(target);
        }

        Log.Step(Lang.F("Качаю {0}", name));
        Log.Info(url);
        await Net.DownloadAsync(url, target,
            (done, total) => progress("download", done, total), cancel, sha256);
        // The hash is recomputed from the file on disk, so a record exists even when no hash was
        // published.
        Remember(target, await Net.Sha256Async(target, cancel));
        Log.Ok(Lang.F("Скачан: {0} ({1})", name, Size(new FileInfo(target).Length)));

        // Runs only after a successful download, so older matches survive a failed fetch and
        // TakeOrDownloadAsync can still fall back on them.
        DropOlder(pattern, target);
        return target;
    }

    /// <summary>
    /// Always tries the download first; the newer-version message is informational only. On failure
    /// other than cancellation, it falls back to the first downloaded match if it still exists. The
    /// exception filter lets errors propagate unchanged when there is nothing to fall back on.
    /// </summary>
    public static async Task<string> TakeOrDownloadAsync(string pattern, string latest, Func<Task<string>> download) {
        var have = Downloaded(pattern).FirstOrDefault();
        // When nothing matches, FirstOrDefault gives the default tuple, so have.Path is null.
        if (have.Path is not null && latest.Length > 0 && Net.IsNewer(latest, have.Version))
            Log.Info(Lang.F("в загрузках {0}, а последняя — {1}: скачиваю её", have.Version, latest));

        try { return await download(); }
        catch (Exception ex) when (have.Path is not null && File.Exists(have.Path) && ex is not OperationCanceledException) {
            var known = Recorded(have.Path);
            // A recorded hash that differs from the file turns the fallback into an
            // InvalidDataException. A file with no record is accepted with a warning.
            if (known is not null && !known.Equals(await Net.Sha256Async(have.Path), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Lang.F("{0} изменился после скачивания, а скачать заново не удалось: {1}", Path.GetFileName(have.Path), ex.Message));
            Log.Warn(Lang.F("свежую версию скачать не удалось ({0}): беру то, что есть в загрузках — {1}", ex.Message, Path.GetFileName(have.Path)));
            if (known is null) Log.Warn(Lang.T("этот файл скачан не этой программой: сверить его не с чем"));
            return have.Path;
        }
    }

    /// <summary>
    /// Empty strings skip the check. It throws only when Net.IsNewer reports that current is newer
    /// than archive.
    /// </summary>
    public static void RefuseOlder(string what, string current, string archive) {
        if (current.Length > 0 && archive.Length > 0 && Net.IsNewer(current, archive))
            throw new InvalidOperationException(Lang.F("в папке {0} {1}, а в загрузках более старый {2}: скачайте свежий", what, current, archive));
    }

    /// <summary>
    /// Uses binary units with integer division for kilobytes. For example, 1536 bytes gives 1 КБ,
    /// anything under 1024 still shows 1 КБ because of Math.Max, and 3·2^30 bytes gives 3.0 ГБ.
    /// </summary>
    public static string Size(long bytes) => bytes switch {
        >= 1L << 30 => Lang.F("{0:N1} ГБ", bytes / (double)(1L << 30)),
        >= 1L << 20 => Lang.F("{0:N1} МБ", bytes / (double)(1L << 20)),
        _ => Lang.F("{0:N0} КБ", Math.Max(1, bytes / 1024)),
    };

    /// <summary>
    /// Maps a lowercase full path or lowercase id to the lowercase hex SHA-256 of what was written
    /// there.
    /// </summary>
    static string PutFile => Path.Combine(Paths.Config, "presets.json");

    static Dictionary<string, string> Puts() {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PutFile)) ?? new(); }
        catch { return new(); }
    }

    static string Sha256(string path) {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    static object PutGate { get; } = new();

    /// <summary>
    /// True only when a hash was recorded and the file now differs. A missing file, no record or
    /// any error gives false. The store is read under the lock, but the hash is computed after the
    /// lock is released.
    /// </summary>
    public static bool ChangedSincePut(string path) {
        try {
            if (!File.Exists(path)) return false;
            string? known;
            lock (PutGate) known = Puts().GetValueOrDefault(Path.GetFullPath(path).ToLowerInvariant());
            return known is not null && !known.Equals(Sha256(path), StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }

    /// <summary>
    /// The key is built the same way as in ChangedSincePut, as a lowercase full path, so the two
    /// must stay in step.
    /// </summary>
    public static void RememberPut(string path) {
        try { Keep(Path.GetFullPath(path).ToLowerInvariant(), Sha256(path)); }
        catch (Exception ex) { Log.Warn(Lang.F("не записал, что положено в {0}: {1}", path, ex.Message)); }
    }

    /// <summary>
    /// Prunes only keys that are rooted paths with no file behind them, so value ids survive.
    /// Unlike the downloads store, it writes through SafeFile.
    /// </summary>
    static void Keep(string id, string sha256) {
        lock (PutGate) {
            try {
                var puts = Puts();
                puts[id] = sha256;
                foreach (var gone in puts.Keys.Where(p => Path.IsPathRooted(p) && !File.Exists(p)).ToList()) puts.Remove(gone);
                SafeFile.WriteAllText(PutFile, JsonSerializer.Serialize(puts, new JsonSerializerOptions { WriteIndented = true }));
            } catch (Exception ex) { Log.Warn(Lang.F("не записал, что положено в {0}: {1}", id, ex.Message)); }
        }
    }

    static string Sha256Of(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// A null value never counts as changed. Ids are lowercased to match RememberValue. An id that
    /// looks like a rooted path with no file there would be pruned by Keep.
    /// </summary>
    public static bool ValueChangedSincePut(string id, string? current) {
        if (current is null) return false;
        string? known;
        lock (PutGate) known = Puts().GetValueOrDefault(id.ToLowerInvariant());
        return known is not null && !known.Equals(Sha256Of(current), StringComparison.OrdinalIgnoreCase);
    }

    public static void RememberValue(string id, string value) => Keep(id.ToLowerInvariant(), Sha256Of(value));

    public static void SayKept(string path)
        => Log.Info(Lang.F("оставлен как есть: {0} — менялся после того, как его положила эта программа", path));

    /// <summary>
    /// Returns a message or null. A drive root is refused: "D:\" has root "D:\", and both trim to
    /// "D:". A folder that does not exist, an empty folder or one that already holds the marker is
    /// accepted. Exceptions such as an invalid path return their message.
    /// </summary>
    public static string? FolderProblem(string folder, string marker) {
        try {
            var path = Path.GetFullPath(folder);
            if (Path.GetPathRoot(path)?.TrimEnd('\\').Equals(path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) == true)
                return Lang.T("корень диска не годится: выберите папку");
            if (!Directory.Exists(path)) return null;
            if (File.Exists(Path.Combine(path, marker))) return null;
            return Directory.EnumerateFileSystemEntries(path).Any()
                ? Lang.F("папка {0} не пуста, и в ней нет {1}: выберите пустую папку или папку с этой программой", path, marker)
                : null;
        } catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Extracts the archive into the staging folder, reporting "unpack" progress and logging the
    /// file count.
    /// </summary>
    public static void Deploy(string archive, string folder, string marker, bool stripTop, IReadOnlyCollection<string> skip, string[] keep, Progress progress, CancellationToken cancel)
        => Deploy(Path.GetFileName(archive), stage => {
            var files = Zip.Extract(archive, stage, stripTop, skip, (d, t) => progress("unpack", d, t), cancel);
            Log.Info(Lang.F("файлов: {0}", files));
        }, folder, marker, keep);

    /// <summary>Распаковка идёт во вложенную временную папку и только после проверки
    /// подменяет рабочую целиком; сперва прежняя откладывается в соседнюю служебную.</summary>
    public static void Deploy(string what, Action<string> unpack, string folder, string marker, string[] keep) {
        // Trimming makes "C:\Apps\Tool\" give parent "C:\Apps" and name "Tool".
        var target = Path.GetFullPath(folder).TrimEnd('\\');
        var problem = FolderProblem(target, marker);
        if (problem is not null) throw new InvalidOperationException(problem);

        var parent = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(parent);
        // Both siblings share one stamp, for example ".Tool.stage-1a2b3c4d" and
        // ".Tool.previous-1a2b3c4d", so parallel deploys do not collide.
        var stamp = Guid.NewGuid().ToString("N")[..8];
        var stage = Path.Combine(parent, "." + Path.GetFileName(target) + ".stage-" + stamp);
        var previous = Path.Combine(parent, "." + Path.GetFileName(target) + ".previous-" + stamp);
        var swapped = false;
        var moved = new List<string>();
        try {
            Log.Step(Lang.F("Распаковываю {0}", what));
            Directory.CreateDirectory(stage);
            unpack(stage);
            // Checked before the target is touched, so an archive without the marker leaves the
            // working folder as it was.
            if (!File.Exists(Path.Combine(stage, marker))) throw new InvalidDataException(Lang.F("в архиве нет {0}", marker));

            if (Directory.Exists(target)) {
                // Renaming fails when a file inside is in use, so the error is reported before
                // anything is overwritten.
                try { Directory.Move(target, previous); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    throw new IOException(Lang.F("папку {0} не переименовать — в ней открыт файл или запущена программа; закройте и повторите ({1})", target, ex.Message), ex);
                }
                swapped = true;
                // Each keep entry is a path relative to the folder. The previous copy replaces the
                // one from the archive, and each moved name is tracked for rollback.
                foreach (var name in keep) {
                    var old = Path.Combine(previous, name);
                    if (Directory.Exists(old) || File.Exists(old)) {
                        var fresh = Path.Combine(stage, name);
                        if (Directory.Exists(fresh)) RemoveTree(fresh); else if (File.Exists(fresh)) File.Delete(fresh);
                        Directory.CreateDirectory(Path.GetDirectoryName(fresh)!);
                        if (Directory.Exists(old)) Directory.Move(old, fresh); else File.Move(old, fresh);
                        moved.Add(name);
                        Log.Info(Lang.F("переношу в новую сборку: {0}", name));
                    }
                }
            }
            Directory.Move(stage, target);
        } catch {
            // Moved entries go back into previous in reverse order, and each one returned is
            // removed from moved. Then previous is renamed back only if the target name is still
            // free.
            if (swapped) {
                foreach (var name in Enumerable.Reverse(moved)) {
                    var fresh = Path.Combine(stage, name);
                    try {
                        if (Directory.Exists(fresh)) Directory.Move(fresh, Path.Combine(previous, name));
                        else File.Move(fresh, Path.Combine(previous, name));
                        moved.Remove(name);
                    } catch (Exception ex) { Log.Error(Lang.F("не вернул на место {0}: оно в {1} ({2})", name, fresh, ex.Message)); }
                }
                if (!Directory.Exists(target)) {
                    try { Directory.Move(previous, target); swapped = false; Log.Warn(Lang.F("прежняя сборка на месте: {0}", target)); }
                    catch (Exception restoreError) { Log.Error(Lang.F("прежняя сборка осталась в {0}: {1}", previous, restoreError.Message)); }
                }
            }
            throw;
        } finally {
            // Staging is removed only when no kept item is left inside it, so user data that could
            // not be returned is not deleted. After success, staging has already become the
            // target.
            if (moved.Count == 0 && Directory.Exists(stage)) try { RemoveTree(stage); } catch { }
        }
        // A failed cleanup only warns, leaving the hidden previous folder beside the target.
        if (swapped) try { RemoveTree(previous); } catch (Exception ex) { Log.Warn(Lang.F("прежняя сборка не убрана: {0} ({1})", previous, ex.Message)); }
        Log.Ok(Lang.F("готово: {0}", target));
    }

    // reparse-точки не разворачиваются: rmdir убирает только ссылку,
    // а содержимое связки лежит по ту сторону
    public static void RemoveTree(string folder) {
        var dir = new DirectoryInfo(folder);
        if (!dir.Exists) return;
        if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) { dir.Delete(false); return; }
        foreach (var entry in dir.EnumerateFileSystemInfos()) {
            if (entry is DirectoryInfo child) RemoveTree(child.FullName);
            else {
                // Read-only files are cleared first, because deleting them would otherwise fail.
                if (entry.Attributes.HasFlag(FileAttributes.ReadOnly)) entry.Attributes &= ~FileAttributes.ReadOnly;
                entry.Delete();
            }
        }
        // Non-recursive delete, because the folder has just been emptied.
        dir.Delete(false);
    }

    /// <summary>
    /// Returns null when there is no file. Ordinal ordering of names in the
    /// path.yyyy-MM-dd_HHmmss.bak format puts the newest first. A byte-identical newest backup is
    /// reused instead of making another copy.
    /// </summary>
    public static string? Backup(string path) {
        if (!File.Exists(path)) return null;
        var name = Path.GetFileName(path);
        var last = Directory.EnumerateFiles(Path.GetDirectoryName(Path.GetFullPath(path))!, name + ".*.bak")
            .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        if (last is not null && File.ReadAllBytes(last).SequenceEqual(File.ReadAllBytes(path))) {
            Log.Info(Lang.F("прежние уже отложены: {0}", Path.GetFileName(last)));
            return last;
        }
        var stamp = $"{path}.{DateTime.Now:yyyy-MM-dd_HHmmss}";
        var backup = stamp + ".bak";
        // Within the same second, _2, _3 and so on are appended until the name is free.
        for (var n = 2; File.Exists(backup); n++) backup = $"{stamp}_{n}.bak";
        File.Copy(path, backup);
        Log.Info(Lang.F("прежние отложены: {0}", Path.GetFileName(backup)));
        return backup;
    }

    /// <summary>Возвращает текст ошибки или null.</summary>
    public static string? JsonProblem(string path) {
        // Comments and trailing commas are tolerated. A missing or unreadable file also returns
        // its exception message.
        try { using var data = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }); return null; }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Returns the last max matching lines, trimmed and non-empty. Matching ignores case, and a
    /// missing or unreadable log gives an empty sequence.
    /// </summary>
    public static IEnumerable<string> LogErrors(string log, int max = 6) {
        try {
            if (!File.Exists(log)) return Array.Empty<string>();
            return File.ReadAllLines(log).Where(l => Regex.IsMatch(l, @"(Error \d{4}|error|ошибка|Return value 3|failed|0x8007)", RegexOptions.IgnoreCase))
                .Select(l => l.Trim()).Where(l => l.Length > 0).TakeLast(max).ToList();
        } catch { return Array.Empty<string>(); }
    }
}
