using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SeldeVia.Core;

public static class Net
{
    private const string UserAgent = "SeldeVia";

    /// <summary>
    /// Built on first use and then kept, so callers share one client and its connection pool.
    /// Pooled connections are renewed every five minutes so DNS changes get picked up.
    /// </summary>
    private static HttpClient? _client;
    public static HttpClient Client
    {
        get
        {
            if (_client != null) return _client;
            var client = new HttpClient(new SocketsHttpHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.All,
                ConnectTimeout = TimeSpan.FromSeconds(20),
                PooledConnectionLifetime = TimeSpan.FromMinutes(5)
            })
            {
                // The client-wide limit is an hour so a large download is not cut off. Shorter
                // limits per call come from linked tokens.
                Timeout = TimeSpan.FromMinutes(60)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            _client = client;
            return client;
        }
    }

    public static async Task<string> GetTextAsync(string url, int timeoutSeconds = 30, CancellationToken cancel = default)
    {
        // Either the caller's token or the timeout cancels the request. A timeout also shows up as
        // a cancellation exception.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // A changed release tag has to be seen as soon as it happens, even when a cache,
        // a proxy or GitHub sits in between, so an update never looks like everything is fine.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var response = await Client.SendAsync(request, cts.Token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cts.Token);
    }

    public static async Task<bool> ExistsAsync(string url, CancellationToken cancel = default)
    {
        // Only the caller's own cancellation is passed on. A timeout, a network failure or an
        // error status all come back as false.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// The tag of the release GitHub calls its latest one. A release marked "Pre-release"
    /// is not that one, so a beta tag is never announced.
    ///
    /// Two ways of being told, in this order. GitHub itself is asked first, the way a
    /// browser asks, because it answers every time. api.github.com is refused outright
    /// to unauthenticated requests past 60 an hour per address, so it cannot be the only
    /// way; it stays as the second one, for when the redirect has changed shape, and its
    /// answers are not cached either way - a cached "old version" after a release has
    /// come sends every update straight to the download that is also refused.
    /// </summary>
    public static async Task<string?> LatestTagAsync(string repo, CancellationToken cancel = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            using var request = new HttpRequestMessage(HttpMethod.Get, $"https://github.com/{repo}/releases/latest");
            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // After redirects, RequestMessage holds the final address, so
            // ".../releases/tag/v1.2.3" gives "v1.2.3". A last segment that does not start with a
            // digit, with or without a leading v, falls through to the API.
            string last = response.RequestMessage?.RequestUri?.AbsolutePath.TrimEnd('/').Split('/').LastOrDefault() ?? "";
            if (Regex.IsMatch(last, @"^v?\d"))
                return last;
            Log.Info(Lang.F("{0}: переадресация releases/latest ничего не дала, спрашиваю API GitHub", repo));
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            Log.Info(Lang.F("{0}: переадресация releases/latest не сработала ({1}), спрашиваю API GitHub", repo, First(exception.Message)));
        }
        try
        {
            var text = await GetTextAsync($"https://api.github.com/repos/{repo}/releases/latest", timeoutSeconds: 25, cancel: cancel);
            using var json = JsonDocument.Parse(text);
            return json.RootElement.GetProperty("tag_name").GetString();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            // A rate limit or a timeout is never the reason to declare every update missing.
            Log.Warn(Lang.F("GitHub не отвечает ({0}): {1}", repo, First(exception.Message)));
            return null;
        }
    }

    /// <summary>
    /// Only the first line of an exception message goes to the log.
    /// </summary>
    private static string First(string message) => message.Split('\n')[0].Trim();

    /// <summary>
    /// Strips one leading v or V and a dot after it: "v1.2" → "1.2", "V.3.0" → "3.0".
    /// </summary>
    public static string CleanTag(string tag) => Regex.Replace(tag.Trim(), @"^[vV]\.?", "");

    public static async Task DownloadAsync(string url, string target, Action<long, long>? progress, CancellationToken cancel, string? sha256 = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".part";
        try
        {
            // The response and both streams are closed at the end of this block, before the part
            // file is hashed and moved.
            using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                // This is 0 when the server sends no length. The size check is then skipped, and
                // the last progress call reports done of done.
                long total = response.Content.Headers.ContentLength ?? 0;
                await using var from = await response.Content.ReadAsStreamAsync(cancel);
                await using var to = File.Create(part);
                var buffer = new byte[1 << 18];
                long done = 0;
                var last = DateTime.MinValue;
                int read;
                while ((read = await from.ReadAsync(buffer, cancel)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    // Progress is reported at most every 200 ms. The first chunk always reports,
                    // because last starts at MinValue.
                    if ((DateTime.UtcNow - last).TotalMilliseconds >= 200)
                    {
                        last = DateTime.UtcNow;
                        progress?.Invoke(done, total);
                    }
                }
                progress?.Invoke(done, total == 0 ? done : total);
                // A connection dropped halfway must not be handed over as a finished file.
                if (total > 0 && done != total)
                    throw new IOException(Lang.F("скачано {0} байт из {1}", done, total));
            }
            // The hash is checked on the part file, so when a hash is given the target name only
            // receives a file that matched.
            if (!string.IsNullOrWhiteSpace(sha256))
            {
                var hash = await Sha256Async(part, cancel);
                if (!hash.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new IOException(Lang.F("контрольная сумма не совпала: ждали {0}, получили {1}", sha256.Trim().ToLowerInvariant(), hash));
                Log.Ok(Lang.T("Контрольная сумма SHA-256 совпала."));
            }
            // This replaces an older file of the same name.
            File.Move(part, target, true);
        }
        finally
        {
            // Removes what is left after a failure, a mismatch or a cancel; after the move there
            // is nothing left. Delete errors are ignored so they do not replace the exception
            // already in flight.
            try { if (File.Exists(part)) File.Delete(part); } catch { }
        }
    }

    public static async Task<string> Sha256Async(string path, CancellationToken cancel = default)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancel);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool IsNewer(string a, string b) => Compare(a, b) > 0;
    public static int Compare(string a, string b)
    {
        // Every run of digits is one part: "1.10.0-rc2" → 1, 10, 0, 2. A run too long for an int
        // counts as 0.
        List<int> Parts(string v) { var l = new List<int>(); foreach (Match m in Regex.Matches(CleanTag(v), @"\d+")) l.Add(int.TryParse(m.Value, out var i) ? i : 0); return l; }
        var pa = Parts(a); var pb = Parts(b);
        // A missing part counts as 0, so "1.2" equals "1.2.0" and "v2" is newer than "1.9.9".
        for (int i = 0; i < Math.Max(pa.Count, pb.Count); i++)
        {
            int x = i < pa.Count ? pa[i] : 0, y = i < pb.Count ? pb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    public static string Number(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // This needs at least one dot: "Python 3.12.4 x64" → "3.12.4", while "42" alone gives "".
        var m = Regex.Match(text, @"\d+(\.\d+)+");
        return m.Success ? m.Value : "";
    }
}
