/*
 * Shows one IDE product's installed and latest versions and offers system and portable downloads
 * and installs. Each button starts a job through Session.RunAsync. The local Update rereads the
 * versions and sets labels and enabled states; it runs on construction, on attach, and on session
 * refresh, busy and language events. The portable card and its three buttons exist only when
 * product.Portable is non-empty.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using SeldeVia.Core;
using SeldeVia.Kits;
using IdeKit = SeldeVia.Kits.IdeKit;

namespace SeldeVia.Views;

public sealed class IdeView : ScrollViewer
{
    /// <summary>
    /// Reports ScrollViewer as the style key so this subclass still receives the ScrollViewer
    /// theme.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ScrollViewer);
    public IdeView(IdeKit.Product product)
    {
        var state = Ui.Note("");
        var latest = Ui.Note("");
        // The check job ignores progress and stop and passes only the cancellation token.
        var check = Ui.Btn("ПРОВЕРИТЬ", () => Session.RunAsync(product.Name,
            (_, _, token) => IdeKit.CheckAsync(product, token)), "small");
        var site = Ui.Btn("САЙТ", () => Exec.Open(product.Site), "small");
        var download = Ui.Btn("СКАЧАТЬ", () => DownloadSystem(), "update");
        var install = Ui.Btn("УСТАНОВИТЬ", () => InstallSystem(), "run");
        // These buttons stay null when product.Portable is empty; the card below is added under
        // the same condition, which is why the null-forgiving operators there hold.
        var archive = product.Portable.Length == 0
            ? null
            : Ui.Btn("СКАЧАТЬ ZIP", () => DownloadPortable(), "small");
        var deploy = product.Portable.Length == 0
            ? null
            : Ui.Btn("РАЗВЕРНУТЬ", () => InstallPortable(), "run");
        var openFolder = product.Portable.Length == 0
            ? null
            : Ui.Btn("ПАПКА", () => Exec.Open(IdeKit.PortableFolder(product)), "small");
        var content = Ui.VStack(12,
            Ui.Text(product.Name, "big"),
            Ui.Card("СОСТОЯНИЕ", Ui.VStack(7, state, latest,
                Ui.Wrap(check, site))),
            Ui.Card("В СИСТЕМУ", Ui.VStack(7,
                Ui.Note(Description(product.Id)), Ui.Wrap(download, install))));
        if (product.Portable.Length > 0)
        {
            content.Children.Add(Ui.Card("ПОРТАТИВНО",
                Ui.VStack(7,
                    Ui.Note(IdeKit.PortableFolder(product)),
                    Ui.Note("Настройки портативной копии хранятся в папке data."),
                    Ui.Wrap(archive!, deploy!, openFolder!))));
        }

        Content = content;
        content.Margin = new Avalonia.Thickness(18, 14);
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;

        // Running Update on attach keeps the text current when the view is shown again.
        AttachedToVisualTree += (_, _) => Update();
        Session.Refresh += Update;
        Session.BusyChanged += Update;
        Lang.Changed += Update;
        Update();

        void Update()
        {
            var installed = IdeKit.Installed(product);
            state.Text = installed.version.Length == 0
                ? Lang.T("не установлен")
                : Lang.F("Установлен {0} {1}.", product.Name, installed.version);
            var newest = IdeKit.LatestVersion(product, false);
            // An empty latest version is shown as not yet checked.
            latest.Text = Lang.F("Последняя версия: {0}",
                newest.Length == 0 ? Lang.T("не проверена") : newest);
            // While a session job is busy, the buttons that start jobs are disabled, so none can
            // be started from here until it ends.
            check.IsEnabled = install.IsEnabled = download.IsEnabled = !Session.Busy;
            // The install button shows the update wording only when a version is installed and
            // Net.IsNewer ranks the newest version above it.
            Ui.SetLabel(install, Lang.T(installed.version.Length > 0 &&
                Net.IsNewer(newest, installed.version)
                    ? "ОБНОВИТЬ"
                    : "УСТАНОВИТЬ"));
            if (archive is not null) archive.IsEnabled = !Session.Busy;
            if (deploy is not null) deploy.IsEnabled = !Session.Busy;
            // The folder button ignores Busy and is enabled only while the portable folder exists
            // on disk.
            if (openFolder is not null)
            {
                openFolder.IsEnabled =
                    Directory.Exists(IdeKit.PortableFolder(product));
            }
        }

        // Any id not listed falls back to the generic Windows x64 installer text.
        static string Description(string id) => id switch
        {
            "bb" => "Альфа для Windows x64. Для работы нужен Git for Windows.",
            "passenger" => "Среда C# и .NET. Для проектов требуется .NET SDK.",
            "herdr" => "Настольный Herdr для Windows x64. При необходимости устанавливается herdr-core.",
            _ => "Официальный установщик Windows x64 из стабильного канала."
        };

        // The system and portable variants differ only in the portable flag. Install jobs receive
        // the stop callback; download jobs ignore it and pass DownloadAsync's result to Log.Ok.
        void InstallSystem() => Session.RunAsync(
            Lang.F("{0}: установить", product.Name),
            (progress, stop, token) => IdeKit.InstallAsync(
                product, portable: false, progress, stop, token));

        void DownloadSystem() => Session.RunAsync(
            Lang.F("{0}: скачать", product.Name),
            async (progress, _, token) =>
            {
                Log.Ok(await IdeKit.DownloadAsync(
                    product, portable: false, progress, token));
            });

        void InstallPortable() => Session.RunAsync(
            Lang.F("{0}: установить", product.Name),
            (progress, stop, token) => IdeKit.InstallAsync(
                product, portable: true, progress, stop, token));

        void DownloadPortable() => Session.RunAsync(
            Lang.F("{0}: скачать", product.Name),
            async (progress, _, token) =>
            {
                Log.Ok(await IdeKit.DownloadAsync(
                    product, portable: true, progress, token));
            });
    }
}
