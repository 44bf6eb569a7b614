/*
 * Provides static helpers for modal windows owned by a caller's Window and for the platform
 * storage pickers. Confirm and Info build a fixed-size, centered window, pass it to Lang.Walk, and
 * await ShowDialog, so the caller resumes only after the window closes. The picker methods return
 * a local file-system path, or null when the user cancels or the chosen item has no local path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SeldeVia.Core;

namespace SeldeVia.Views;

// Модальные диалоги и выбор файлов и папок.
public static class Dialogs
{
    public static async Task<bool> Confirm(Window owner, string text, string yes, bool danger = false)
    {
        // Only the affirm button sets this, so Escape, the cancel button or the title-bar close
        // all return false.
        var result = false;
        var window = new Window
        {
            Title = "Briterel Dev Manager", SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 420, MaxWidth = 640, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        // 580 keeps the text inside the 640 window limit after the 20 px margins on each side.
        var message = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 580 };
        Lang.Follow(message);
        // danger switches the button to the "danger" style class instead of "run".
        var affirm = Ui.Btn(yes, () => { result = true; window.Close(); }, danger ? "danger" : "run");
        var cancel = Ui.Btn("ОТМЕНА", window.Close);
        window.Content = new StackPanel
        {
            Margin = new Thickness(20, 18), Spacing = 16,
            Children =
            {
                message,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { affirm, cancel },
                },
            },
        };
        Lang.Walk(window);
        // Escape behaves like the cancel button and leaves result false.
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
        await window.ShowDialog(owner);
        return result;
    }

    public static async Task Info(Window owner, string text)
    {
        var window = new Window
        {
            Title = "Briterel Dev Manager", SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 420, MaxWidth = 720, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        // A read-only TextBox lets the user select and copy long text, and MaxHeight 420 caps its
        // height.
        var box = new TextBox
        {
            Text = text, TextWrapping = TextWrapping.Wrap, IsReadOnly = true,
            MaxWidth = 660, MaxHeight = 420, AcceptsReturn = true,
        };
        box.Classes.Add("field");
        box.TextWrapping = TextWrapping.Wrap;
        window.Content = new StackPanel
        {
            Margin = new Thickness(20, 18), Spacing = 16,
            Children =
            {
                box,
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { Ui.Btn("ПОНЯТНО", window.Close, "run") },
                },
            },
        };
        Lang.Walk(window);
        // Info has no result, so both Enter and Escape simply close the window.
        window.KeyDown += (_, e) => { if (e.Key is Key.Escape or Key.Enter) window.Close(); };
        await window.ShowDialog(owner);
    }

    public static async Task<string?> PickFolder(Window owner, string title)
    {
        var folders = await owner.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        // Cancelling yields an empty list and so null; TryGetLocalPath can also return null for
        // items that are not on the local disk.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public static async Task<string?> PickFile(Window owner, string title, string filterName, params string[] patterns)
    {
        // The caller's filter is listed first so it is preselected, and the All entry remains as a
        // fallback; patterns are passed in the form "*.json".
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title, AllowMultiple = false,
            FileTypeFilter = new FilePickerFileType[]
            {
                new(Lang.T(filterName)) { Patterns = patterns },
                FilePickerFileTypes.All,
            },
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public static async Task<string?> SaveFile(Window owner, string title, string suggestedName, string extension, string filterName)
    {
        var options = new FilePickerSaveOptions
        {
            Title = title, SuggestedFileName = suggestedName, DefaultExtension = extension,
            FileTypeChoices = new FilePickerFileType[] { new(Lang.T(filterName)) { Patterns = [$"*.{extension}"] } },
        };
        var file = await owner.StorageProvider.SaveFilePickerAsync(options);
        // SaveFilePickerAsync returns null on cancel, and the null-conditional call turns that
        // into a null path.
        return file?.TryGetLocalPath();
    }
}
