using Avalonia;
using Avalonia.Media.Imaging;
using SeldeVia.Core;

namespace SeldeVia;

/// <summary>
/// "--shots &lt;dir&gt;": the window opens each page in turn and saves a picture of it into this folder.
/// </summary>
public static class DevShots
{
    public static string? Dir { get; set; }

    /// <summary>Opens every page of the window in turn, saves the window as NN-page.png, then closes it.</summary>
    public static async Task RunAsync(MainWindow window)
    {
        var dir = Directory.CreateDirectory(Dir!).FullName;
        var n = 0;
        foreach (var id in window.Pages)
        {
            window.Open(id);
            // Pages read their state on the thread pool after they are shown; this leaves them time to draw it.
            await Task.Delay(1500);
            var scale = window.RenderScaling;
            using var picture = new RenderTargetBitmap(
                new PixelSize((int)(window.Bounds.Width * scale), (int)(window.Bounds.Height * scale)), new Vector(96 * scale, 96 * scale));
            picture.Render(window);
            var file = Path.Combine(dir, $"{++n:00}-{id}.png");
            picture.Save(file);
            Log.Info(Lang.F("Снимок: {0}", file));
        }
        window.Close();
    }
}
