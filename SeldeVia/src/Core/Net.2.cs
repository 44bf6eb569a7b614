/*
 * Wraps all network access in one shared HttpClient. It fetches text, checks with HEAD whether a
 * URL exists, finds the latest GitHub release tag, downloads files and compares version strings.
 * Every request goes through the lazily created Client, and callers pass their own
 * CancellationToken. Each call adds its own shorter timeout through a linked cancellation source.
 * Downloads land in a ".part" file and are checked for size and, when given, SHA-256. Only after
 * these checks are they moved over the target, so a broken download never leaves a
 * finished-looking file.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SeldeVia.Core;

/// Сеть через стандартный .NET.
public static class Net {
    /// <summary>
    /// Sent as User-Agent on every request; the GitHub API rejects requests without one.
    /// </summary>
    private const string UserAgent = "SeldeVia";
    /// <summary>
    /// Created on first access and then reused by every method here.
    /// </summary>
    private static HttpClient? _client;
    /// <summary>
    /// The 60-minute client timeout leaves room for long downloads; the shorter per-call limits
    /// come from the linked cancellation sources in each method.
    /// </summary>
    public static HttpClient Client => _client ??= new HttpClient(new SocketsHttpHandler {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(20),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    }) { Timeout = TimeSpan.FromMinutes(60), DefaultRequestHeaders = { { "User-Agent", UserAgent } } };

    /// Текст по адресу; на не-успешный ответ исключение с кодом.
    public static async Task<string> GetTextAsync(string url, int timeoutSeconds = 30, CancellationToken cancel = default) {
        // Either the caller's token or the timeout cancels the request, and the limit covers
        // reading the body as well as getting the headers.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Asks caches on the way not to serve a stored copy, so release data is current.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await Client.SendAsync(request, cts.Token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cts.Token);
    }

    /// Есть ли что‑то по адресу: успешный ответ на запрос HEAD.
    public static async Task<bool> ExistsAsync(string url, CancellationToken cancel = default) {
        // Any failure, including this method's own 20-second timeout, counts as "not there"; only
        // cancellation by the caller is rethrown.
        try {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            // Only the status code matters, so the call returns as soon as the headers arrive.
            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return response.IsSuccessStatusCode;
        } catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch { return false; } // таймаут, DNS, сеть — файла нет
    }

    /// Свежий тег релиза (например "v0.98.44"); null, если GitHub не ответил.
    ///
    /// Сначала переадресация releases/latest — она не тратит квоту API GitHub;
    /// к API — только если переадресация не дала тега.
    public static async Task<string?> LatestTagAsync(string repo, CancellationToken cancel = default) {
        try {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            using var request = new HttpRequestMessage(HttpMethod.Get, $"https://github.com/{repo}/releases/latest");
            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // Redirects are followed, so RequestMessage.RequestUri is the final address; for
            // ".../releases/tag/v1.2" the last segment is "v1.2".
            var last = response.RequestMessage?.RequestUri?.AbsolutePath.TrimEnd('/').Split('/').LastOrDefault() ?? "";
            // A segment that starts with a digit, or with "v" and a digit, counts as a tag; a
            // segment like "releases" does not, and the API is asked instead.
            if (Regex.IsMatch(last, @"^v?\d")) return last;
            Log.Info(Lang.F("{0}: переадресация releases/latest ничего не дала, спрашиваю API GitHub", repo));
        } catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception e) { Log.Info(Lang.F("{0}: переадресация releases/latest не сработала ({1}), спрашиваю API GitHub", repo, First(e.Message))); }

        try {
            // The API fallback has its own 25-second limit and throws on a non-success status; a
            // missing "tag_name" also throws, and both end in the null result below.
            var json = await GetTextAsync($"https://api.github.com/repos/{repo}/releases/latest", 25, cancel);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.GetProperty("tag_name").GetString();
        } catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
            throw;
        } catch (Exception e) {
            Log.Warn(Lang.F("GitHub не отвечает ({0}): {1}", repo, First(e.Message)));
            return null;
        }
    }

    /// Первая строка сообщения: у HttpRequestException текст бывает в несколько строк.
    private static string First(string message) => message.Split('\n')[0].Trim();

    /// Из тега убираем префикс под разными именами: "v0.98.44", "V10.0.5", "v.10.0.20308".
    public static string CleanTag(string tag) => Regex.Replace(tag.Trim(), @"^[vV]\.?", "");

    /// Качает во временный файл и только потом переименовывает — оборванная загрузка
    /// не должна выглядеть как готовый файл.
    ///
    /// Сумма известна не всегда — проверка выборочная, но когда сумма есть,
    /// несовпадение прерывает загрузку.
    public static async Task DownloadAsync(string url, string target, Action<long, long>? progress, CancellationToken cancel, string? sha256 = null) {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".part";
        try {
            using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel)) {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header the total is 0, meaning unknown; the size check
                // below is then skipped.
                var total = response.Content.Headers.ContentLength ?? 0L;
                await using var from = await response.Content.ReadAsStreamAsync(cancel);
                await using var to = File.Create(part);
                var buffer = new byte[256 * 1024];
                long done = 0;
                // Starting at MinValue makes the first chunk report progress at once; after that,
                // reports come at most once every 200 ms.
                var last = DateTime.MinValue;
                while (true) {
                    int read = await from.ReadAsync(buffer, cancel);
                    if (read <= 0) break;
                    await to.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    if ((DateTime.UtcNow - last).TotalMilliseconds >= 200) { last = DateTime.UtcNow; progress?.Invoke(done, total); }
                }
                // 100 % — когда всё скачано, ещё до проверок размера и суммы.
                progress?.Invoke(done, total == 0 ? done : total);
                // For example, a header of 1000 bytes with 900 bytes read throws here; the finally
                // block then deletes the partial file.
                if (total > 0 && done != total) throw new IOException(Lang.F("скачано {0} байт из {1}", done, total));
            }
            // The hash is taken after the using block has closed the write stream, so it reads the
            // complete file. The expected sum is trimmed and compared case-insensitively.
            if (!string.IsNullOrWhiteSpace(sha256)) {
                var actual = await Sha256Async(part, cancel);
                if (!actual.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new IOException(Lang.F("контрольная сумма не совпала: ждали {0}, получили {1}",
                        sha256.Trim().ToLowerInvariant(), actual));
                Log.Ok(Lang.T("Контрольная сумма SHA-256 совпала."));
            }
            // This is reached only after the size and sum checks pass. After the move the ".part"
            // file is gone, so the cleanup in finally only removes leftovers from a failed
            // attempt.
            File.Move(part, target, overwrite: true);
        } finally { try { if (File.Exists(part)) File.Delete(part); } catch { } }
    }

    /// SHA-256 файла строчными hex-символами.
    public static async Task<string> Sha256Async(string path, CancellationToken cancel = default) {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancel);
        // Always 64 lowercase hex characters, which matches the form that DownloadAsync compares
        // against.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// True only when a is strictly newer; equal versions give false.
    /// </summary>
    public static bool IsNewer(string a, string b) => Compare(a, b) > 0;

    /// Сравнивает числа по частям: "10.0.10240.1024" > "10.0.9926.19522".
    public static int Compare(string a, string b) {
        // After the prefix is removed, every run of digits is one part, so "v1.2-rc3" becomes [1,
        // 2, 3]; a run too large for int counts as 0.
        static List<int> Parts(string v) => Regex.Matches(CleanTag(v), @"\d+")
            .Select(m => int.TryParse(m.Value, out var n) ? n : 0).ToList();
        var pa = Parts(a); var pb = Parts(b);
        // A missing part counts as 0, so "1.2" equals "1.2.0". For "10.0.10240" against
        // "10.0.9926", the third part decides: 10240 > 9926.
        for (int i = 0; i < Math.Max(pa.Count, pb.Count); i++) {
            var x = i < pa.Count ? pa[i] : 0;
            var y = i < pb.Count ? pb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// "1.7.36112.2-WIN10-21H1-STABLE-AMD64.exe" → "1.7.36112.2". Пустая строка, если
    /// в имени нет версии.
    public static string Number(string text) {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Needs at least one dot, so "7z" gives "" and "setup-2.5.1.exe" gives "2.5.1"; only the
        // first match is taken.
        var m = Regex.Match(text, @"\d+(\.\d+)+");
        return m.Success ? m.Value : "";
    }
}
