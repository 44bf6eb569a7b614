using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views;

/// <summary>
/// The About page has the brand logo, source links, a settings card, key bindings and licence text.
/// Settings, keys and licence sit in the right column.
/// </summary>
public sealed class AboutView : UserControl
{
    private readonly Image _lockup;

    public static string Version
        => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}" : "0";

    public AboutView()
    {
        // trn: about — sources and authors
        static Control Site(string text, string url, string tip, string icon)
            => Ui.Btn(text, () => Exec.Open(url), "small link", tip, icon);

        static Control Link(string text, string url, string tip, string icon)
            => Ui.Btn(text, () => Exec.Open(url), "small link", tip, icon);

        // The width is fixed, and the height follows from the logo's aspect ratio under Uniform
        // stretch. The image stays empty until UpdateLockup sets a source.
        _lockup = new Image { Width = 189, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Uniform };
        var about = Ui.Card("О ПРОГРАММЕ", Ui.VStack(8,
            _lockup,
            Ui.Text("Briterel Dev Manager " + Version, "big"),
            // trn: about: what the program does
            Ui.Note("Одно окно для рабочего окружения разработчика на Windows: PowerShell 7, Windows Terminal, Python 3.12–3.14, VS Code, Git с GitHub CLI — каждый установленным в систему или портативной папкой, со всеми опциями, которых не даёт менеджер пакетов, и с настройками Briterel; и агенты в консоли — Claude Code, Codex, Grok Build, Antigravity CLI — со входом по подписке. Скачать, установить, развернуть, обновить, войти — кнопкой, без чёрного окна и ключей командной строки."),
            // trn: about: what the program does and does not do with the network and data
            Ui.Note("Программа ничего не собирает и никуда не отправляет. Она обращается только к источникам самих программ — GitHub, python.org, сервису обновлений Microsoft, WinGet, установщикам агентов — узнать версии и скачать их; меняет только то, о чём вы попросили кнопкой, и спрашивает права администратора только для установки на всю машину. Всё, что она делает, записывается в журнал."),
            // trn: about: where the programs are downloaded from
            Ui.VStack(6,
                Ui.Text("Откуда берётся:", "caption"),
                Ui.Wrap(
                    // trn: about — where tools come from
                    Link("POWERSHELL", "https://github.com/PowerShell/PowerShell/releases", "PowerShell 7: релизы на GitHub (MSI и zip), суммы — hashes.sha256 релиза.", "brand:github"),
                    // trn: about — where tools come from
                    Link("WINDOWS TERMINAL", "https://github.com/microsoft/terminal/releases", "Windows Terminal: релизы на GitHub (портативный zip); установленный — из Магазина Windows через WinGet.", "brand:github"),
                    Link("PYTHON.ORG", "https://www.python.org/downloads/windows/", "Python: установщик и полный архив с python.org.", "external-link"),
                    // trn: about — where tools come from
                    Link("VS CODE", "https://code.visualstudio.com/Download", "VS Code: сервис обновлений Microsoft (версия, адрес и сумма SHA-256).", "external-link"),
                    Link("GIT FOR WINDOWS", "https://github.com/git-for-windows/git/releases", "Git for Windows: релизы на GitHub (установщик и PortableGit), суммы — из описания файлов релиза.", "brand:github"),
                    Link("GITHUB CLI", "https://github.com/cli/cli/releases", "GitHub CLI: релизы на GitHub (MSI и zip), суммы — checksums.txt релиза.", "brand:github"),
                    // trn: about — where tools come from (Microsoft's GitHub repository for Cascadia Code)
                    Link("CASCADIA", "https://github.com/microsoft/cascadia-code/releases", "Шрифт Cascadia: релизы на GitHub.", "brand:github"),
                    // trn: about — where tools come from
                    Link("CLAUDE CODE", "https://code.claude.com/docs", "Claude Code: установщик Anthropic claude.ai/install.ps1.", "external-link"),
                    Link("CODEX", "https://developers.openai.com/codex/cli", "Codex: установщик OpenAI chatgpt.com/codex/install.ps1.", "external-link"),
                    // trn: about — where tools come from (GROK BUILD links)
                    Link("GROK BUILD", "https://x.ai/cli", "Grok Build: установщик xAI x.ai/cli/install.ps1.", "external-link"),
                    Link("ANTIGRAVITY CLI", "https://antigravity.google/docs/install/", "Antigravity CLI: установщик Google antigravity.google/cli/install.ps1.", "external-link")
                ))),
            // trn: about — where downloaded files, portable builds and settings live
            "Скачанное лежит в папке Download, портативные сборки — в Portable (или там, где вы указали), настройки — в config рядом с программой: папку можно унести на другую машину целиком.",
            Ui.Wrap(
                Site("APPS.EXAMPLE", "https://apps.example", "Сайт Briterel: приложения и загрузки.", "external-link"),
                Site("MAKER.EXAMPLE", "https://maker.example", "Сайт Privedor — автора программы.", "external-link"),
                Site("GITHUB", "https://github.com/example-maker", "Privedor на GitHub: исходные тексты и релизы.", "brand:github")));

        var checkOnStart = Ui.Chip("ПРОВЕРЯТЬ ВЕРСИИ ПРИ ЗАПУСКЕ", "При запуске узнавать последние версии у GitHub, python.org, Microsoft и авторов агентов (ответ хранится шесть часов). Выключите — и программа не обратится к сети, пока вы сами не нажмёте ПРОВЕРИТЬ.", true);
        // The chip shows the saved value. Each click writes it straight to disk, and only an
        // explicit true counts as on.
        checkOnStart.IsChecked = Session.Settings.CheckOnStart;
        checkOnStart.Click += (_, _) => { Session.Settings.CheckOnStart = checkOnStart.IsChecked == true; Session.Settings.Save(); };

        var openSettings = Ui.Btn("ПАПКА НАСТРОЕК BRITEREL", () => Exec.Open(Paths.Presets),
            "small", "Открыть Presets: настройки Windows Terminal и VS Code и списки расширений, которые переносит программа. Их можно править: что в файлах, то и переносится.", "folder-open");
        // The ids are the FontStep values as strings. Changed parses them back with int.Parse, so
        // every id here must be an integer.
        var ordered = new[] { ("-1", "a", "Мельче"), ("0", "A", "Обычный размер шрифта"), ("1", "A+", "Крупнее") };
        var fontChips = new Ui.ChipGroup(ordered, Session.Settings.FontStep.ToString(), false);
        fontChips.Changed += id =>
        {
            // The step is saved before it is applied, so the new size persists even if applying it
            // fails.
            Session.Settings.FontStep = int.Parse(id);
            Session.Settings.Save();
            App.SetFontStep(Session.Settings.FontStep);
        };
        fontChips.Panel.VerticalAlignment = VerticalAlignment.Center;
        var settings = Ui.Card("НАСТРОЙКИ",
            Ui.VStack(10,
                Ui.HStack(10, Ui.Text("Размер шрифта:", "caption"), fontChips.Panel),
                Ui.Wrap(checkOnStart, openSettings)),
            "Настройки программы хранятся в config\\settings.json рядом с ней.");
        var keys = Ui.Card("КЛАВИШИ", Ui.VStack(4,
            Key("F1", "документация"),
            // trn: about — keyboard navigation (section names stay as they are)
            Key("Ctrl+1 … 6", "разделы POWERSHELL 7, TERMINAL, PYTHON, VS CODE, GIT, AI CLI"),
            Key("Ctrl+7, Ctrl+8", "ЗАГРУЗКИ, ABOUT"),
            // trn: about, JOURNAL = section name
            Key("Ctrl+J", "журнал"),
            Key("Esc", "назад к разделу")));
        // trn: about — licence card (TM = trademark sign)
        var license = Ui.Card("ЛИЦЕНЗИЯ И ТОВАРНЫЙ ЗНАК",
            Ui.VStack(8,
                Ui.HStack(10, Ui.Text("Briterel Dev Manager © 2026 Privedor", "big"), Ui.Text("Apache License 2.0", "caption")),
                Ui.Note("Программа распространяется по лицензии Apache 2.0: её можно использовать, изменять и распространять на условиях лицензии; полный текст — в файле LICENSE рядом с программой."),
                Ui.Note("«Briterel» и знак Briterel — товарные знаки автора (Privedor). Лицензия Apache 2.0 (раздел 6) не даёт права использовать это название и знак: копия или изменённая версия программы не должна выдаваться за Briterel."),
                // trn: about — license and notice file buttons (LICENSE, NOTICE are root file names)
                Ui.Wrap(
                    Ui.Btn("ЛИЦЕНЗИЯ", () => OpenRootFile("LICENSE"), "small link", "Открыть текст лицензии Apache 2.0 (файл LICENSE).", "file-text"),
                    Ui.Btn("NOTICE", () => OpenRootFile("NOTICE"), "small link", "Открыть уведомление об авторстве, товарном знаке и чужих программах (файл NOTICE).", "file-text")
                )),
            // trn: about — note on third-party software and licences
            "PowerShell, Windows Terminal, Python, VS Code, Git, GitHub CLI, Cascadia и агенты в консоли скачиваются у своих авторов по вашей кнопке и ставятся со своими лицензиями; программа лишь скачивает, ставит и настраивает их.");

        // Settings, keys and licence go to the right column; the about card stays on the left
        foreach (var card in new Control[] { settings, keys, license }) Columns.SetRight(card, true);
        // With the horizontal scroll bar disabled, the content is held to the view's width, so the
        // columns and text fit the window instead of scrolling sideways.
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(14, 12, 18, 14),
                Spacing = 12,
                Children =
                {
                    new Columns { Children = { about, settings, keys, license } },
                },
            },
        };

        // A theme switch swaps the light and dark logo. Attaching covers the first display, when
        // the actual theme variant is known.
        ActualThemeVariantChanged += (_, _) => UpdateLockup();
        AttachedToVisualTree += (_, _) => UpdateLockup();
    }

    private static Control Key(string key, string what)
    {
        var badge = new Border { Child = new TextBlock { Text = key, FontWeight = FontWeight.SemiBold }, VerticalAlignment = VerticalAlignment.Center, Classes = { "kbd", "pxbox" } };
        // Child was set to a TextBlock just above; the pattern only gives a typed handle to it.
        if (badge.Child is TextBlock keyText) { keyText.VerticalAlignment = VerticalAlignment.Center; PixelGrid.Word(keyText); }
        return Ui.HStack(10, badge, Ui.Text(what));
    }

    /// <summary>Open a file that ships in the program folder (LICENSE, NOTICE) in its default application.</summary>
    private static void OpenRootFile(string name)
    {
        // LICENSE and NOTICE are looked up beside the program. A missing file becomes a warning in
        // the status line, not an exception.
        var path = Path.Combine(Paths.Root, name);
        if (File.Exists(path)) Exec.OpenText(path);
        else Session.Notify(Lang.F("Файла нет: {0}", path), Level.Warn);
    }

    /// <summary>
    /// Only the Light variant gets the light logo. Dark and any custom variant get the dark one.
    /// </summary>
    private void UpdateLockup() => _lockup.Source = Load(ActualThemeVariant == ThemeVariant.Light ? "Briterel_Logo_Light_1600.png" : "Briterel_Logo_Dark_1600.png");

    /// <summary>Null when the logo cannot be loaded: a missing logo must not take the About screen down.</summary>
    private static Bitmap? Load(string name)
    {
        // Any failure to open or decode the asset yields null, which leaves the Image blank. The bitmap is
        // decoded at once, so the asset stream is closed after it.
        try { using var stream = AssetLoader.Open(new Uri($"avares://SeldeVia/Assets/brand/{name}")); return new Bitmap(stream); }
        catch { return null; }
    }
}
