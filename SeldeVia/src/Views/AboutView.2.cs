/*
 * Parts of the About page: link buttons that open a URL, a helper that opens a text file from the
 * program directory, the version string, and a brand lockup image. Handlers reload that image from
 * embedded assets when the theme variant changes or the control joins the visual tree.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using SeldeVia.Core;

namespace SeldeVia.Views;

public sealed class AboutView : UserControl
{
    /// <summary>
    /// RepoLink and PageLink build the same small link button; nothing but the name tells them
    /// apart.
    /// </summary>
    internal static Control RepoLink(string text, string url, string tip, string icon)
        => Ui.Btn(text, () => Exec.Open(url), "small link", tip, icon);

    internal static Control PageLink(string text, string url, string tip, string icon)
        => Ui.Btn(text, () => Exec.Open(url), "small link", tip, icon);

    private void OnThemeVariantChanged(object? sender, EventArgs e) => UpdateLockup();

    private void OnAttachedToTree(object? sender, VisualTreeAttachmentEventArgs e) => UpdateLockup();

    private static void OpenRootFile(string name)
    {
        var path = Path.Combine(Paths.Root, name);
        // A missing file produces a warning with its full path, not an exception.
        if (File.Exists(path)) Exec.OpenText(path);
        else Session.Notify(Lang.F("Файла нет: {0}", path), Level.Warn);
    }

    private readonly Image _lockup;

    /// <summary>Номер версии: major.minor.build.</summary>
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    private static Bitmap? Load(string name)
    {
        // Any failure to open or decode the asset yields null, which leaves the image empty
        // instead of throwing.
        try { using var stream = AssetLoader.Open(new Uri("avares://SeldeVia/Assets/brand/" + name)); return new Bitmap(stream); }
        catch { return null; }
    }

    private void UpdateLockup()
    {
        // Only the Light variant picks the light lockup; Dark and any other variant pick the dark
        // one.
        _lockup.Source = Load(ActualThemeVariant == ThemeVariant.Light
            ? "Briterel_Lockup_Light_1800.png"
            : "Briterel_Lockup_Dark_1800.png");
    }

    /// <summary>
    /// Builds one shortcut row: the key in a bordered box, then its description, spaced 10 apart.
    /// </summary>
    private static Control Key(string key, string what) => Ui.HStack(10,
        new Border { Classes = { "kbd", "pxbox" }, Child = new TextBlock { Text = key, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }.Also(t => t.VerticalAlignment = VerticalAlignment.Center).Also(PixelGrid.Word), VerticalAlignment = VerticalAlignment.Center },
        Ui.Text(what));
}
