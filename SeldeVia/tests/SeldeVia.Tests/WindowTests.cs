/*
 * Drives the program's MainWindow and some of its dialogs under Avalonia's headless platform; the
 * assembly attributes make this class's BuildAvaloniaApp the test application and share one
 * application across the assembly. Each test opens a window, finds controls by automation name,
 * and acts as a user would: clicks are raised as routed events, keys go through KeyPress, and
 * ticks are set directly. Dispatcher.UIThread.RunJobs then runs the queued UI work before the
 * asserts. Session, its Settings and Lang are process-wide, so tests in the Lang collection run
 * one at a time, and they undo theme, language and notice handlers in finally blocks.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Fonts;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SeldeVia.Core;
using SeldeVia.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SeldeVia.Tests.WindowTests))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace SeldeVia.Tests;

/// <summary>The window under Avalonia's headless platform, with the program's own App (App.axaml).</summary>
[Collection("Lang")] // switches the language: other tests must not read texts meanwhile
public class WindowTests
{
    /// <summary>As Program.BuildAvaloniaApp, on the headless platform with Skia drawing.</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont()
        .ConfigureFonts(fonts => fonts.AddFontCollection(new EmbeddedFontCollection(
            new Uri("fonts:JetBrainsMono"), new Uri("avares://SeldeVia/Assets/Fonts/JetBrainsMono"))));

    /// <summary>
    /// Switches the start-up check off before the window exists, shows the window, and runs pending
    /// UI jobs so its first page is built when the caller looks.
    /// </summary>
    private static MainWindow OpenWindow()
    {
        // No version check against the network from a test.
        Session.Settings.CheckOnStart = false;
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// First throws when no toggle button carries that automation name.
    /// </summary>
    private static ToggleButton Chip(Window window, string name) => window.GetVisualDescendants().OfType<ToggleButton>()
        .First(b => AutomationProperties.GetName(b) == name);

    /// <summary>Stop ends a running job; then every page opens without a failure in the status line.</summary>
    [AvaloniaFact]
    public async Task StopEndsTheRunThenEveryPageOpensOrSaysWhyInTheStatusLine()
    {
        var window = OpenWindow();
        // The stop button is found by its Russian automation name and stays hidden while no job
        // runs.
        var stop = window.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "СТОП");
        Assert.False(stop.IsVisible);
        // The job reports step 1 of 4 and then waits until it is cancelled, so it is still running
        // when Stop is clicked.
        var run = Session.RunAsync("проба", async (progress, _, cancel) =>
        {
            progress("download", 1, 4);
            await Task.Delay(Timeout.Infinite, cancel);
        });
        // Gives the job time to start and post its progress before the UI jobs are run.
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        Assert.True(stop.IsVisible);
        // Step 1 of 4 shows as 0.25 on the one visible progress bar.
        Assert.Equal(0.25, window.GetVisualDescendants().OfType<ProgressBar>().Single(p => p.IsVisible).Value);
        stop.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A run ended by Stop completes with false.
        Assert.False(await run);
        Dispatcher.UIThread.RunJobs();
        Assert.False(stop.IsVisible);

        var failed = new List<string>();
        // Only Bad notices are kept, and the list is cleared per page, so a page that reports a
        // failure while opening fails the loop.
        void Note(string text, Level level) { if (level == Level.Bad) failed.Add(text); }
        Session.Notice += Note;
        try
        {
            foreach (var id in window.Pages)
            {
                failed.Clear();
                window.Open(id);
                Dispatcher.UIThread.RunJobs();
                // Opening a page also stores it as the settings' Section.
                Assert.Equal(id, window.Current);
                Assert.Equal(id, Session.Settings.Section);
                Assert.True(window.IsVisible);
                Assert.Empty(failed);
                // Pages that derive from ScrollViewer scroll as the others do: each scroller has its template.
                Assert.All(window.GetVisualDescendants().OfType<ScrollViewer>().Where(scroller => scroller.IsEffectivelyVisible),
                    scroller => Assert.IsType<ScrollContentPresenter>(scroller.Presenter));
            }
        }
        finally { Session.Notice -= Note; window.Close(); }
        // The ids the pages' own buttons pass are all pages of the window.
        Assert.Subset(window.Pages.ToHashSet(), new HashSet<string> { "ai", "scenario-install", "dev-tools", "basalt-server",
            "wsl-engine", "wsl-distros", "ai-transfer" });
    }

    [AvaloniaFact]
    public void KeysNavigateAndToggleTheJournal()
    {
        var window = OpenWindow();
        try
        {
            // Ctrl+2 opens the terminal page and Ctrl+8 the about page; Escape then goes back to
            // the page before.
            window.KeyPress(Key.D2, RawInputModifiers.Control, PhysicalKey.Digit2, "2");
            Assert.Equal("terminal", window.Current);
            window.KeyPress(Key.D8, RawInputModifiers.Control, PhysicalKey.Digit8, "8");
            Assert.Equal("about", window.Current);
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.Equal("terminal", window.Current);
            // A line logged on the UI thread comes after a line another thread logged before it.
            var thread = new Thread(() => Log.Info("строка из потока"));
            thread.Start();
            thread.Join();
            Log.Info("строка из окна");
            Dispatcher.UIThread.RunJobs();
            var lines = window.GetVisualDescendants().OfType<SelectableTextBlock>().Select(line => line.Text ?? "").ToList();
            Assert.True(lines.FindIndex(line => line.EndsWith("строка из потока")) < lines.FindIndex(line => line.EndsWith("строка из окна")));
            // Ctrl+J flips the saved journal state, and the ЖУРНАЛ chip follows it, whatever state
            // an earlier test left.
            var journal = Session.Settings.JournalOpen;
            window.KeyPress(Key.J, RawInputModifiers.Control, PhysicalKey.J, "j");
            Assert.Equal(!journal, Session.Settings.JournalOpen);
            Assert.Equal(!journal, Chip(window, "ЖУРНАЛ").IsChecked);
        }
        finally { window.Close(); }
    }

    /// <summary>Step by step lists, and so runs, the ticked steps in the page's order.</summary>
    [AvaloniaFact]
    public void StepByStepRunsTheTickedStepsInThePagesOrder()
    {
        var window = OpenWindow();
        try
        {
            window.Open("scenario-install");
            Dispatcher.UIThread.RunJobs();
            // Leaves exactly three boxes ticked, chosen by label; the confirmation must list them
            // in the page's order, PowerShell 7, Git, Passenger.
            foreach (var box in window.GetVisualDescendants().OfType<CheckBox>())
                box.IsChecked = box.Content is TextBlock { Text: "Passenger" or "PowerShell 7" or "Git" };
            window.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "УСТАНОВИТЬ ВЫБРАННОЕ ПО ПОРЯДКУ")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            // The click opens one owned confirmation window; its first text block ends with the
            // chosen steps, one per line after a blank line.
            var confirm = window.OwnedWindows.Single();
            Assert.EndsWith("\n\nPowerShell 7\nGit\nPassenger", confirm.GetVisualDescendants().OfType<TextBlock>().First().Text);
            confirm.Close();
        }
        finally { window.Close(); }
    }

    /// <summary>Pages built before a switch follow it both ways: plain contents, texts a page translated itself,
    /// and the provider guide's buttons built after the switch.</summary>
    [AvaloniaFact]
    public void ThemeAndLanguageSwitchesTakeEffect()
    {
        var window = OpenWindow();
        // The language in effect before the test; finally clicks its upper-case chip to restore
        // it.
        var before = Lang.Language;
        T Find<T>(Func<T, bool> match) where T : Control => window.GetVisualDescendants().OfType<T>().First(match);
        // A control's content may be a TextBlock or the text itself, and Shown returns the text in
        // either case.
        static object? Shown(ContentControl control) => control.Content is TextBlock block ? block.Text : control.Content;
        try
        {
            Chip(window, "СВЕТЛАЯ").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(ThemeVariant.Light, Application.Current!.ActualThemeVariant);
            Assert.Equal("light", Session.Settings.Theme);

            Chip(window, "RU").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            window.Open("pwsh");
            Dispatcher.UIThread.RunJobs();
            // Found while the language is Russian, then checked after the switch to English, which
            // shows that a page built earlier follows the switch.
            var author = Find<CheckBox>(box => box.Content is "Настройки автора: профиль Briterel");
            Chip(window, "EN").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(("en", "en"), (Lang.Language, Session.Settings.Language));
            Assert.Equal("The maker's settings: the Briterel profile", author.Content);

            window.Open("provider-guide");
            Dispatcher.UIThread.RunJobs();
            // Selecting the second provider builds its buttons after the switch to English.
            Find<ComboBox>(_ => true).SelectedIndex = 1;
            // The automation name stays Russian in both languages, while the shown text changes.
            var install = Find<Button>(button => AutomationProperties.GetName(button) == "УСТАНОВИТЬ CLI");
            Assert.Equal("INSTALL CLI", Shown(install));
            window.Open("wsl-linux");
            Dispatcher.UIThread.RunJobs();
            // This page is first built in English, so the switch back to Russian is checked on it.
            var recommends = Find<CheckBox>(box => box.Content is "Recommended packages");

            Chip(window, "RU").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(("ru", "ru"), (Lang.Language, Session.Settings.Language));
            Assert.Equal("Рекомендуемые пакеты", recommends.Content);
            Assert.Equal("УСТАНОВИТЬ CLI", Shown(install));
            Assert.Equal("Настройки автора: профиль Briterel", author.Content);
        }
        finally
        {
            // Restores the dark theme and the earlier language so later tests read the texts they
            // expect.
            Chip(window, "ТЁМНАЯ").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Chip(window, before.ToUpperInvariant()).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            window.Close();
        }
    }

    /// <summary>
    /// At scale 1.5 a size of 13 becomes 20 device pixels, 20/1.5 layout units; at scale 2 a size
    /// of 0.2 is raised to one device pixel, 0.5 units.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(1.5, 13, 20 / 1.5)]
    [InlineData(2.0, 0.2, 0.5)]
    public void MarkersSitOnWholeDevicePixels(double scale, double size, double expected)
    {
        PixelGrid.Apply(scale);
        var mark = new Border();
        PixelGrid.Marker(mark, size);
        // The grid is set back to scale 1 before the asserts, so a failing assert does not leave
        // scale 1.5 or 2 for later tests.
        PixelGrid.Apply(1);
        Assert.Equal(expected, mark.Width, 6);
        Assert.Equal(expected, mark.Height, 6);
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ExtensionsWindowSavesTicksOnlyOnConfirm(bool confirm)
    {
        // Writes a list with one section and two ids under the test Presets; lists that other
        // tests copied there show in the dialog too, hence Last below.
        var lists = Directory.CreateDirectory(Path.Combine(Paths.Presets, "VSCode")).FullName;
        File.WriteAllLines(Path.Combine(lists, "extensions.txt"), ["# --- Editor ---", "acme.one", "acme.two"]);
        var s = Session.Settings;
        // Both lists start empty, so any recorded change comes from this dialog.
        s.ExtensionsOff.Clear();
        s.ExtensionsOn.Clear();
        var owner = new Window();
        owner.Show();
        // The returned task completes when the dialog closes, with true only after the confirm
        // button, as the asserts check.
        var ask = ExtensionsWindow.AskAsync(owner, "СОХРАНИТЬ", true, false);
        Dispatcher.UIThread.RunJobs();
        var dialog = owner.OwnedWindows.Single();
        // Both core extensions start ticked; untick the second (lists other tests laid in Presets show too).
        var box = dialog.GetVisualDescendants().OfType<CheckBox>().Last(b => b.Content is TextBlock { Text: "acme.two" });
        box.IsChecked = false;
        if (confirm)
            dialog.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "СОХРАНИТЬ")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        else dialog.Close();
        Assert.Equal(confirm, await ask);
        // Unticking acme.two is recorded in ExtensionsOff only on confirm; closing the dialog
        // leaves the list empty.
        Assert.Equal(confirm ? ["acme.two"] : Array.Empty<string>(), s.ExtensionsOff);
        owner.Close();
    }
}
