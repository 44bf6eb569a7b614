using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views;

public sealed partial class LocalAiView
{
    /// <summary>
    /// Looks for a drive with room and offers its folder. One search at a time; the offer button
    /// shows only when the suggestion differs from the saved folder.
    /// </summary>
    private async Task SuggestAsync()
    {
        _searchStarted = true;
        if (_searching) return;
        _searching = true;
        _suggestionText.Text = Lang.T("Ищу диск с местом для моделей…");
        try
        {
            _suggestion = await LocalAiStorage.SuggestAsync(CancellationToken.None);
            _suggestionText.Text = _suggestion is { } volume
                ? Lang.F("Предложение: {0} · свободно {1:N1} ГБ", volume.Folder, LocalAiStorage.DataDrive(volume.Folder).AvailableFreeSpace / 1_000_000_000d)
                : Lang.T("Диск с местом для моделей не найден.");
        }
        catch (Exception error) { _suggestion = null; _suggestionText.Text = error.Message; }
        finally { _searching = false; }
        if (_useSuggestion is not null) _useSuggestion.IsVisible = _suggestion is not null && _suggestion.Folder != ModelFolder;
    }
}
