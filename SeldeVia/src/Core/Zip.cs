using System.IO.Compression;

namespace SeldeVia.Core;

public static class Zip
{
    /// <summary>Общая верхняя папка архива (у портативного Python — python/), иначе пусто.</summary>
    public static string TopFolder(ZipArchive archive)
    {
        string? top = null;
        foreach (var e in archive.Entries)
        {
            var name = e.FullName.Replace('\\', '/');
            var cut = name.IndexOf('/');
            // An entry at the root, or a name starting with '/', means there is no single top
            // folder.
            if (cut <= 0) return "";            // файл в корне — папки нет
            var part = name[..cut];
            if (top == null) top = part;
            else if (!top.Equals(part, StringComparison.OrdinalIgnoreCase)) return "";
        }
        return top ?? "";
    }

    /// <summary>
    /// Распаковать в папку. stripTop — сбросить верхнюю папку (общую).
    /// skip — пути (относительно верхней папки), которые не трогать
    /// даже если есть в архиве (например, user-data/ у VS Code).
    /// Проверяет, что распакованный файл действительно лежит внутри папки:
    /// имя в архиве может идти на выход по «..» или через корень диска.
    /// </summary>
    public static int Extract(string archive, string target, bool stripTop,
                              IReadOnlyCollection<string>? skip, Action<long, long>? progress,
                              CancellationToken cancel)
    {
        using var zip = ZipFile.OpenRead(archive);
        string top = stripTop ? TopFolder(zip) : "";
        // The trailing separator keeps a sibling such as "target2" from passing the prefix check
        // below.
        var root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);

        var entries = zip.Entries.ToList();
        long total = entries.Sum(e => e.Length);
        long done = 0; int files = 0;
        foreach (var e in entries)
        {
            cancel.ThrowIfCancellationRequested();
            var name = e.FullName.Replace('\\', '/');
            // Safe when top is set: every entry then begins with top plus '/'.
            if (top.Length > 0) name = name[(top.Length + 1)..];   // без верхней папки
            if (name.Length == 0) continue;                        // сама папка верхнего уровня
            if (skip != null && skip.Any(s => name.StartsWith(s.TrimEnd('/') + "/",
                                                              StringComparison.OrdinalIgnoreCase)))
                continue;
            var dest = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
            // Entries that resolve outside root through ".." or an absolute path abort the whole
            // extraction.
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Lang.F("в архиве имя вне папки: {0}", e.FullName));
            if (name.EndsWith('/'))
                Directory.CreateDirectory(dest);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                e.ExtractToFile(dest, overwrite: true);
                files++;
                done += e.Length;
                // Reported every 50 files to limit callback traffic; the final call always reports
                // total.
                if (files % 50 == 0) progress?.Invoke(done, total);
            }
        }
        progress?.Invoke(total, total);
        return files;
    }

    /// <summary>Есть ли в архиве файл с таким именем (без учёта верхней папки).</summary>
    public static bool Holds(string archive, string file)
    {
        using var zip = ZipFile.OpenRead(archive);
        var top = TopFolder(zip);
        // Matches the name both under the top folder and as given.
        var want = (top.Length > 0 ? top + "/" : "") + file.Replace('\\', '/');
        return zip.Entries.Any(e => e.FullName.Replace('\\', '/')
                                     .Equals(want, StringComparison.OrdinalIgnoreCase)
                                 || e.FullName.Replace('\\', '/')
                                     .Equals(file.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
    }
}
