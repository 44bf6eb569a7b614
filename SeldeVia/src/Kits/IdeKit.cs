/*
 * Tracks and installs a fixed list of desktop code editors, either through the vendor installer or
 * as a portable zip deployed into a folder. For GitHub-hosted products, PackageAsync follows the
 * latest-release redirect to get the tag, then reads the expanded-assets page for the asset's
 * published SHA-256; Herdr instead reads a JSON manifest from its own release host. CheckAsync and
 * DownloadAsync store each result in Versions under a per-product key. InstallAsync reads that
 * stored version back to refuse downgrades and to write a version marker. Installed versions come
 * from the Windows uninstall registry, or, for Herdr and portable copies, from the executable and
 * the marker beside it.
 */
using System.Diagnostics; using System.IO.Compression; using System.Text.Json; using System.Text.RegularExpressions; using Microsoft.Win32;
using SeldeVia.Core;
using static SeldeVia.Core.Lang;
namespace SeldeVia.Kits;

public static class IdeKit
{
    /// <summary>
    /// Installer and Portable are asset file names in which {version} is replaced by the release
    /// number; an empty Portable means there is no portable release, and Exe is the executable
    /// expected in the portable folder.
    /// </summary>
    public sealed record Product(string Id, string Name, string Site, string Repo, string Installer, string Portable = "", string Exe = "");

    /// <summary>
    /// herdr has empty repo and asset fields; Installed, PackageAsync, CheckAsync and InstallAsync
    /// branch to Herdr-specific code before using them, and a portable request for it fails on the
    /// empty Portable.
    /// </summary>
    public static readonly Product[] Products =
    [
        new("bb", "bb", "https://getbb.app/", "get-bb/bb", "bb-{version}-x64.exe"),
        new("zed", "Zed", "https://zed.dev/docs/windows", "zed-industries/zed", "Zed-x86_64.exe"),
        new("passenger", "Passenger", "https://passenger-ide.net/", "Zaneris/passenger", "Passenger-windows-x64.exe", "Passenger-windows-x64-portable.zip", "Passenger.exe"),
        new("herdr", "Herdr", "https://herdr.dev/download/", "", "", "", ""),
        new("orca", "Orca", "https://orca.dev/docs/install", "stablyai/orca", "orca-windows-setup.exe"),
        new("t3code", "T3 Code", "https://t3.codes/download", "pingdotgg/t3code", "T3-Code-{version}-x64.exe"),
    ];

    public static Product? Find(string id) => Products.FirstOrDefault(p => p.Id == id);

    public static string PortableFolder(Product product) => Paths.PortableDefault(product.Name);

    static string LocalProgram(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", name);

    /// <summary>
    /// For example, "ide.zed" for the installer and "ide.passenger.zip" for the portable zip, so
    /// the two releases are stored separately.
    /// </summary>
    static string VersionKey(Product product, bool portable) => "ide." + product.Id + (portable ? ".zip" : "");

    /// <summary>
    /// Searches per-user keys before machine-wide ones and the 64-bit view before the 32-bit one.
    /// It returns the first uninstall entry whose DisplayName matches the product name, ignoring
    /// case, or empty strings if none does.
    /// </summary>
    public static (string version, string folder) Installed(Product product)
    {
        if (product.Id == "herdr") return FileState(Path.Combine(LocalProgram("herdr-app"), "herdr-app.exe"));
        // Without the Windows registry no installer has left an entry to find.
        if (!OperatingSystem.IsWindows()) return ("", "");

        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall == null) continue;
            foreach (var name in uninstall.GetSubKeyNames())
            {
                using var key = uninstall.OpenSubKey(name);
                // Skips subkeys that cannot be opened or whose DisplayName is missing or not a
                // string.
                if (key?.GetValue("DisplayName") is not string display || !display.Equals(product.Name, StringComparison.OrdinalIgnoreCase)) continue;

                return (Net.Number(key.GetValue("DisplayVersion") as string), key.GetValue("InstallLocation") as string ?? "");
            }
        }
        return ("", "");
    }

    /// <summary>
    /// Returns the version and the exe path. The marker written at deployment wins over the exe's
    /// own file version.
    /// </summary>
    static (string, string) FileState(string exe)
    {
        if (!File.Exists(exe)) return ("", "");
        var marker = Path.Combine(Path.GetDirectoryName(exe)!, ".briterel-version");
        return (File.Exists(marker) ? File.ReadAllText(marker).Trim() : Kit.FileVersion(exe), exe);
    }

    public static string? LatestVersion(Product product, bool portable) => Versions.Of(VersionKey(product, portable));

    public static async Task<Latest> PackageAsync(Product product, bool portable, CancellationToken cancel)
    {
        // A portable request for a product without a portable asset fails before any network call.
        if (portable && product.Portable.Length == 0) throw new InvalidOperationException(T("У этой среды нет портативного выпуска."));
        if (product.Id == "herdr") return await HerdrReleaseAsync("app", cancel);

        // The linked source caps the redirect request at 25 seconds while still honouring the
        // caller's token.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(TimeSpan.FromSeconds(25));
        // Only the redirect target is wanted, so stop reading at the headers.
        using var page = await Net.Client.GetAsync($"https://github.com/{product.Repo}/releases/latest", HttpCompletionOption.ResponseHeadersRead, limit.Token);
        page.EnsureSuccessStatusCode();
        // After redirects the request URI is the final release URL, so its last segment is the
        // tag; for example, .../releases/tag/v1.2.3 gives "v1.2.3".
        var tag = page.RequestMessage?.RequestUri?.Segments.LastOrDefault() ?? "";
        var version = Net.Number(tag);
        // Accepts tags such as "v0.190.5" or "desktop-v1.4", with at least two numeric parts;
        // suffixed tags like "v1.2-rc1" are rejected.
        if (!Regex.IsMatch(tag, @"^(?:desktop-)?v?\d+(?:\.\d+)+$") || version.Length == 0)
            throw new InvalidOperationException(F("Не удалось определить стабильный выпуск {0}.", product.Name));

        // For example, bb at version 1.2.3 looks for "bb-1.2.3-x64.exe".
        var asset = (portable ? product.Portable : product.Installer).Replace("{version}", version, StringComparison.Ordinal);
        var href = $"/{product.Repo}/releases/download/{tag}/{asset}";
        var html = await Net.GetTextAsync("https://github.com/" + product.Repo + "/releases/expanded_assets/" + tag, 25, cancel);
        // The asset's list item runs from its href to the next </li>. Only that slice is searched
        // for the digest, so the hash of a neighbouring asset is not picked up. end stays -1 when
        // either marker is absent.
        var start = html.IndexOf($"href=\"{href}\"", StringComparison.OrdinalIgnoreCase);
        var end = start < 0 ? -1 : html.IndexOf("</li>", start, StringComparison.OrdinalIgnoreCase);
        if (end < 0) throw new InvalidOperationException(F("В выпуске {0} нет файла {1}.", version, asset));

        var hash = Regex.Match(html[start..end], @"sha256:([a-fA-F0-9]{64})");
        if (!hash.Success) throw new InvalidOperationException(F("Для {0} источник не опубликовал SHA-256.", asset));
        return new(version, "https://github.com" + href, hash.Groups[1].Value);
    }

    /// <summary>
    /// component is "app" or "core". The version must be dotted digits and the hash 64 hex
    /// characters. The URL must sit under that component's version folder on the Herdr release
    /// host.
    /// </summary>
    static async Task<Latest> HerdrReleaseAsync(string component, CancellationToken cancel)
    {
        using var json = JsonDocument.Parse(await Net.GetTextAsync("https://releases.herdr.dev/" + component + "/latest.json", 25, cancel));
        var version = json.RootElement.GetProperty("version").GetString() ?? "";
        var target = json.RootElement.GetProperty("targets").GetProperty("windows-x86_64");
        var url = target.GetProperty("url").GetString() ?? "";
        var sha = target.GetProperty("sha256").GetString() ?? "";
        if (!Regex.IsMatch(version, @"^\d+(?:\.\d+)+$") || !Regex.IsMatch(sha, "^[a-fA-F0-9]{64}$") ||
            !url.StartsWith($"https://releases.herdr.dev/{component}/{version}/", StringComparison.Ordinal))
            throw new InvalidDataException(T("Некорректная опись выпуска Herdr."));
        return new(version, url, sha);
    }

    /// <summary>
    /// Each release is stored right after it is fetched, so if the portable fetch fails, the
    /// installer entry is already recorded.
    /// </summary>
    public static async Task CheckAsync(Product product, CancellationToken cancel)
    {
        var plain = await PackageAsync(product, false, cancel);
        Versions.Put(VersionKey(product, false), plain);
        if (product.Portable.Length > 0)
        {
            var portable = await PackageAsync(product, true, cancel);
            Versions.Put(VersionKey(product, true), portable);
        }
    }

    /// <summary>
    /// Storing the release before the fetch lets InstallAsync read the same version through
    /// LatestVersion.
    /// </summary>
    public static async Task<string> DownloadAsync(Product product, bool portable, Progress progress, CancellationToken cancel)
    {
        var release = await PackageAsync(product, portable, cancel);
        Versions.Put(VersionKey(product, portable), release);
        return await StoreAsync(product.Id, release, progress, cancel);
    }

    /// <summary>
    /// The stored name gets the id and version as a prefix; for example, zed 0.1.2 with
    /// "Zed-x86_64.exe" becomes "zed-0.1.2-Zed-x86_64.exe". ".tar.gz" is handled separately because
    /// GetExtension would return only ".gz".
    /// </summary>
    static Task<string> StoreAsync(string id, Latest release, Progress progress, CancellationToken cancel)
    {
        var name = Path.GetFileName(new Uri(release.Url).AbsolutePath);
        var extension = name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) ? ".tar.gz" : Path.GetExtension(name);
        var storedName = $"{id}-{release.Version}-{name}";
        var pattern = "^" + Regex.Escape(id) + "-(\\d+(?:\\.\\d+)+)-.*" + Regex.Escape(extension) + "$";
        return Kit.FetchAsync(release.Url, storedName, pattern, release.Sha256, progress, cancel);
    }

    public static async Task InstallAsync(Product product, bool portable, Progress progress, Action<bool> stoppable, CancellationToken cancel)
    {
        if (product.Id == "herdr" && !portable) { await InstallHerdrAsync(progress, cancel); return; }

        var file = await DownloadAsync(product, portable, progress, cancel);
        if (portable)
        {
            var folder = PortableFolder(product);
            // Compares what is deployed now, from the marker or the exe, with the version
            // DownloadAsync just stored.
            Kit.RefuseOlder(product.Name, FileState(Path.Combine(folder, product.Exe)).Item1, LatestVersion(product, true));
            if (Exec.RunningFrom(folder, Path.GetFileNameWithoutExtension(product.Exe)).Count > 0)
                throw new InvalidOperationException(F("Сначала закрой {0}.", product.Name));

            // strip is set when Exe is not an entry at the archive root, for example when
            // everything is nested under a top folder.
            bool strip;
            using (var probe = ZipFile.OpenRead(file))
                strip = !probe.Entries.Any(e => e.FullName.Equals(product.Exe, StringComparison.OrdinalIgnoreCase));
            // The stage receives the extracted files, an empty data folder and the version marker
            // that FileState reads later.
            Kit.Deploy(file, stage =>
            {
                Zip.Extract(file, stage, strip, ["data"], (done, total) => progress("unpack", done, total), cancel);
                Directory.CreateDirectory(Path.Combine(stage, "data"));
                File.WriteAllText(Path.Combine(stage, ".briterel-version"), LatestVersion(product, true)!);
            }, folder, product.Exe, ["data"]);
            Log.Ok(folder);
            return;
        }

        var current = Installed(product).version;
        Kit.RefuseOlder(product.Name, current, LatestVersion(product, false));
        // This is the last cancellation point: after stoppable(false), the installer is waited on
        // without the token.
        cancel.ThrowIfCancellationRequested();
        stoppable(false);
        progress("install", 0, 0);
        var setup = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = Paths.Downloads }) ?? throw new InvalidOperationException(T("Установщик не запустился."));
        using (setup)
        {
            await setup.WaitForExitAsync();
            // 3010 asks for a reboot: the install still succeeded.
            if (setup.ExitCode is not 0 and not 3010) throw new InvalidOperationException(F("Установщик вернул код {0}.", setup.ExitCode));
            if (setup.ExitCode == 3010) Log.Warn(T("Установщик просит перезагрузку."));
            // The uninstall entry may not be visible yet, so a missing version gives only an
            // informational message.
            var installed = Installed(product);
            if (installed.version.Length > 0) Log.Ok(F("Установлен {0} {1}.", product.Name, installed.version));
            else Log.Info(T("Установщик завершён. Версия в списке установленных программ пока не видна."));
        }
    }

    /// <summary>
    /// Herdr has two parts. The app is reinstalled from a tar.gz each time. Core is deployed from a
    /// zip only when neither its local folder nor PATH already has herdr-core.exe. Both folders are
    /// added to the user PATH.
    /// </summary>
    static async Task InstallHerdrAsync(Progress progress, CancellationToken cancel)
    {
        var app = LocalProgram("herdr-app");
        var core = LocalProgram("herdr-core");
        // Refuses before any download if herdr-app is running from the target folder.
        if (Exec.RunningFrom(app, "herdr-app").Count > 0) throw new InvalidOperationException(F("Сначала закрой {0}.", "Herdr"));

        var release = await HerdrReleaseAsync("app", cancel);
        Kit.RefuseOlder("Herdr", FileState(Path.Combine(app, "herdr-app.exe")).Item1, release.Version);
        var archive = await StoreAsync("herdr", release, progress, cancel);
        if (!File.Exists(Path.Combine(core, "herdr-core.exe")) && Exec.Which("herdr-core.exe") == null)
        {
            var coreRelease = await HerdrReleaseAsync("core", cancel);
            var coreArchive = await StoreAsync("herdr-core", coreRelease, progress, cancel);
            using (var probe = ZipFile.OpenRead(coreArchive))
            {
                var strip = !probe.Entries.Any(e => e.FullName.Equals("herdr-core.exe", StringComparison.OrdinalIgnoreCase));
                Kit.Deploy(coreArchive, core, "herdr-core.exe", strip, null, [], progress, cancel);
                AiKit.EnsureInUserPath(core);
            }
        }
        Kit.Deploy(archive, stage =>
        {
            using var gzip = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
            using var tar = new System.Formats.Tar.TarReader(gzip);
            // Entry names may carry a ./ prefix.
            while (tar.GetNextEntry() is { } entry)
            {
                cancel.ThrowIfCancellationRequested();
                var name = entry.Name.StartsWith("./", StringComparison.Ordinal) ? entry.Name[2..] : entry.Name;
                if (name.TrimEnd('/') == "herdr-app") continue;
                // Every entry must sit under herdr-app/. name[10..] drops that 10-character
                // prefix, so "./herdr-app/bin/x.dll" becomes "bin/x.dll".
                if (!name.StartsWith("herdr-app/", StringComparison.Ordinal)) throw new InvalidDataException(entry.Name);
                var destination = Path.GetFullPath(Path.Combine(stage, name[10..]));
                // Resolving the full path and checking the prefix rejects entries that would
                // escape the stage through "..".
                if (!destination.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(entry.Name);
                if (entry.EntryType == System.Formats.Tar.TarEntryType.Directory) Directory.CreateDirectory(destination);
                else if (entry.EntryType is System.Formats.Tar.TarEntryType.RegularFile or System.Formats.Tar.TarEntryType.V7RegularFile)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // CreateNew makes a duplicate file entry fail instead of overwriting the first
                    // copy; links and other entry types are rejected below.
                    using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write);
                    entry.DataStream?.CopyTo(output);
                }
                else throw new InvalidDataException(entry.Name);
            }
            // Writes the marker that FileState reads to report the installed Herdr version.
            File.WriteAllText(Path.Combine(stage, ".briterel-version"), release.Version);
        }, app, "herdr-app.exe", []);
        AiKit.EnsureInUserPath(app);
        Log.Ok(Path.Combine(app, "herdr-app.exe"));
    }
}
