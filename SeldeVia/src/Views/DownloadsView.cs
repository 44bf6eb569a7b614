/*
 * Lists the files in the program's Download folder, one row each with an icon, name, size and
 * change time, plus buttons to reveal a file or move it to the Recycle Bin. A header shows the
 * total size and offers a button that moves everything to the Recycle Bin. The constructor builds
 * the fixed layout once. Refresh rebuilds the rows from a fresh directory listing when the view is
 * attached, when it becomes visible, or when Session.Refresh fires while it is visible. Remove and
 * ClearAsync report through Session.Notify, then call Session.Changed and Refresh so the list
 * matches the folder.
 */
using SeldeVia.Core;
using SeldeVia.Kits;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace SeldeVia.Views;

public sealed class DownloadsView : UserControl
{
    readonly StackPanel _rows;
    readonly TextBlock _total;
    readonly Button _clear;

    public DownloadsView()
    {
        _rows = new StackPanel { Spacing = 0 };
        _total = Ui.Text("");
        var folder = Ui.Btn("ПАПКА ЗАГРУЗОК", () => Exec.Open(Paths.Downloads), "small", "Открыть папку Download в Проводнике.");
        _clear = Ui.Btn("ВСЁ В КОРЗИНУ", () => _ = ClearAsync(), "small danger",
            "Переместить всё, что лежит в Download, в Корзину. Нужное скачается снова при установке.");
        var head = Ui.HStack(10, Ui.Text("Всего:", "caption"), _total, folder, _clear);
        var card = Ui.Card("ЗАГРУЗКИ",
            Ui.VStack(8, head, _rows),
            "Папка Download рядом с программой: установщики и портативные архивы, которые скачали кнопки "
            + "СКАЧАТЬ, УСТАНОВИТЬ и РАЗВЕРНУТЬ. Разделы берут из неё самый свежий файл своего вида, а прежний "
            + "того же вида убирают, когда скачан новый. Папку можно унести на другую машину вместе с "
            + "программой — ставить можно будет без сети.");
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Avalonia.Thickness(14, 12, 18, 14), Spacing = 12, Children = { card } }
        };
        // Hidden views skip session refreshes; the IsVisible handler below rebuilds them when they
        // are shown again.
        Session.Refresh += () => { if (IsEffectivelyVisible) Refresh(); };
        AttachedToVisualTree += (_, _) => Refresh();
        PropertyChanged += (_, e) => { if (e.Property == IsVisibleProperty && IsVisible) Refresh(); };
    }

    /// <summary>
    /// Kit is the empty string for files that match no known prefix.
    /// </summary>
    sealed record Item(string Path, string Name, long Size, DateTime Changed, string Kit);

    // раздел, к которому относится файл, — по началу его имени; без совпадений — пустая строка
    static string KitOf(string name)
    {
        // Prefixes are checked in order and the first match wins, ignoring case, so
        // "PYTHON-setup.exe" gives "python".
        if (name.StartsWith("PowerShell-", StringComparison.OrdinalIgnoreCase)) return "pwsh";
        if (name.StartsWith("Microsoft.WindowsTerminal", StringComparison.OrdinalIgnoreCase)) return "terminal";
        if (name.StartsWith("python-", StringComparison.OrdinalIgnoreCase)) return "python";
        if (name.StartsWith("VSCode", StringComparison.OrdinalIgnoreCase)) return "vscode";
        return "";
    }
    void Refresh()
    {
        var items = new List<Item>();
        try
        {
            // If the folder is missing or unreadable, the catch keeps whatever was listed so far,
            // which may be nothing, so the empty note appears.
            foreach (var f in new DirectoryInfo(Paths.Downloads).EnumerateFiles())
                items.Add(new Item(f.FullName, f.Name, f.Length, f.LastWriteTime, KitOf(f.Name)));
        }
        catch { }
        // разделы сверху по порядку разделов, внутри раздела — по имени; чужое — внизу
        items = items.OrderBy(i => { var at = Array.IndexOf(Actions.Kits, i.Kit); return at >= 0 ? at : 99; })
                     .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Rows are rebuilt from scratch each time, and each row's buttons capture that row's file
        // path.
        _rows.Children.Clear();
        if (items.Count == 0)
            _rows.Children.Add(Ui.Note("Пусто. Установщики и архивы появятся здесь, когда их скачают разделы."));
        foreach (var it in items)
        {
            // значок раздела; чужой файл — нейтральный значок файла
            var icon = it.Kit.Length > 0 ? Actions.Icon(it.Kit, 15) : Ui.Icon("file-text", 15, ink: "TextMuted");
            var name = Ui.Text(it.Name, "mono");
            var info = Ui.Text(Lang.F("{0} · {1:dd.MM.yyyy HH:mm}", Kits.Kit.Size(it.Size), it.Changed), "caption");
            var show = Ui.Btn("ПОКАЗАТЬ", () => Exec.Reveal(it.Path), "small", "Показать файл в Проводнике.", icon: "folder-open");
            var del = Ui.Btn("В КОРЗИНУ", () => Remove(it.Path), "small", "Переместить файл в Корзину.");
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"), ColumnSpacing = 10,
                Children = { icon, name, info, show, del }
            };
            // значок и тексты выравниваются по центру строки
            icon.VerticalAlignment = name.VerticalAlignment = info.VerticalAlignment = VerticalAlignment.Center;
            show.Margin = del.Margin = new Avalonia.Thickness(0);
            // The name sits in the only star column, so it takes the leftover width while the
            // icon, info and buttons keep their natural size.
            Grid.SetColumn(icon, 0); Grid.SetColumn(name, 1); Grid.SetColumn(info, 2);
            Grid.SetColumn(show, 3); Grid.SetColumn(del, 4);
            var row = new Border { Child = grid };
            row.Classes.Add("row");
            _rows.Children.Add(row);
        }
        // With no files this reads as zero bytes in 0 files.
        _total.Text = Lang.F("{0} в {1} файлах", Kits.Kit.Size(items.Sum(i => i.Size)), items.Count);
        // Busy is read only at refresh time, so the button state can lag until the next refresh.
        _clear.IsEnabled = items.Count > 0 && !Session.Busy;
        // Called after every row has been added, so it reaches each newly built control.
        Lang.Walk(_rows);
    }

    void Remove(string path)
    {
        // While another operation runs, nothing is moved; the user is told what is busy.
        if (Session.Busy) { Session.Notify(Lang.F("Занято: {0}", Session.BusyText), Level.Warn); return; }
        if (Exec.ToRecycleBin(path))
            Session.Notify(Lang.F("В Корзине: {0}", Path.GetFileName(path)), Level.Ok);
        else
            Session.Notify(Lang.F("Не удалось переместить в Корзину: {0}", Path.GetFileName(path)), Level.Bad);
        // Called whether or not the move succeeded, so other views re-check the folder either way.
        Session.Changed();
        Refresh();
    }

    async Task ClearAsync()
    {
        var owner = Session.Owner;
        // The confirmation dialog needs an owner window; without one the clear does nothing.
        if (owner is null) return;
        if (!await Dialogs.Confirm(owner, Lang.T("Переместить всё содержимое папки Download в Корзину?"), "В КОРЗИНУ", true))
            return;
        // ToList snapshots the listing before any file is moved; each file is tried in turn, and
        // the names of those that could not be moved are collected for the message.
        var failed = Directory.EnumerateFiles(Paths.Downloads).ToList().Where(f => !Exec.ToRecycleBin(f)).Select(Path.GetFileName).ToList();
        if (failed.Count > 0)
            Session.Notify(Lang.F("Не удалось переместить в Корзину: {0}", string.Join(", ", failed)), Level.Bad);
        else Session.Notify(Lang.T("Папка Download очищена: файлы в Корзине."), Level.Ok);
        Session.Changed();
        Refresh();
    }
}
