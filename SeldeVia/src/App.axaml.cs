using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Styling;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Rendering.Composition;
using Avalonia.Themes.Fluent;

namespace SeldeVia;

public partial class App : Avalonia.Application
{
    public override void Initialize()
    {
        // ApplyRims reads resources defined in the XAML, so loading has to come first.
        AvaloniaXamlLoader.Load(this);
        ApplyRims();
        // Rim colours come from theme-specific resources, so they are rebuilt whenever the active
        // variant changes.
        ActualThemeVariantChanged += (_, _) => ApplyRims();

        // Tooltips open after 1.5 seconds and with no delay between neighbouring tips,
        // and each control's tip placement is chosen when the pointer enters it.
        ToolTip.TipProperty.Changed.AddClassHandler<Control>((control, _) =>
        {
            control.SetValue(ToolTip.ShowDelayProperty, 1500);
            control.SetValue(ToolTip.BetweenShowDelayProperty, 0);
            // Removing first keeps one handler per control however often its tip changes.
            control.PointerEntered -= KeepTipOffThePointer;
            control.PointerEntered += KeepTipOffThePointer;
        });

        Control.LoadedEvent.AddClassHandler<Ellipse>((dot, _) =>
        {
            // Only ellipses inside a toggle icon presenter take the Tangerine brush. Without that
            // resource they keep their fill.
            if (dot.Parent is ContentControl { Name: "PART_ToggleIconPresenter" }
                && ((Avalonia.Application.Current?.TryGetResource(
                        "Tangerine", Avalonia.Application.Current.ActualThemeVariant, out var tangerine) ?? false)
                    && tangerine is IBrush brush))
                dot.Fill = brush;
        });
    }

    // Controls taller than this keep the default tip placement.
    private const double TipMaxControlHeight = 120d;

    // Room a tip needs on a side of its control, in device-independent pixels.
    private const double TipRoom = 340d;

    // How far each rim is blended from its border/ink colour toward its background colour:
    // 0 keeps the border colour, 1 gives the background colour.
    public const double RimMute = 0.5;

    // Builds the rim brushes for the current theme by blending each border/ink colour toward
    // its background colour; the pick and active update rims blend further.
    public static void ApplyRims(double mute = RimMute)
    {
        var app = Avalonia.Application.Current;
        if (app is null) return;
        var theme = app.ActualThemeVariant;
        // Each row: rim token <- border/ink token, its background token.
        var rims = new (string rim, string inkKey, string bgKey)[]
        {
            ("RimButton",          "BorderSoft",    "ButtonBg"),
            ("RimButtonHover",     "Quasar",        "ButtonBg"),
            ("RimRun",             "RunBorder",     "RunBg"),
            ("RimWarn",            "WarnBorder",    "WarnBg"),
            ("RimDanger",          "DangerBorder",  "DangerBg"),
            ("RimDangerHover",     "BurnInk",       "DangerBg"),
            ("RimAmber",           "AmberBorder",   "ButtonBg"),
            ("RimLink",            "SeaBorder",     "SeaBg"),
            ("RimUpdate",          "UpdateBorder",  "ButtonBg"),
            ("RimUpdateAct",       "UpdateBorder",  "UpdateBg"),
            ("RimChip",            "SwitchBorder",  "SwitchBg"),
            ("RimChipHover",       "Quasar",        "SwitchBg"),
            ("RimChipOn",          "Quasar",        "SwitchOn"),
            ("RimPick",            "PinBorder",     "PinBg"),
            ("RimAppPwsh",         "AppInkPwsh",     "AppBgPwsh"),
            ("RimAppPwshHover",    "AppInkPwsh",     "SwitchBg"),
            ("RimAppTerminal",     "AppInkTerminal", "AppBgTerminal"),
            ("RimAppTerminalHover","AppInkTerminal", "SwitchBg"),
            ("RimAppPython",       "AppInkPython",   "AppBgPython"),
            ("RimAppPythonHover",  "AppInkPython",   "SwitchBg"),
            ("RimAppVsCode",       "AppInkVsCode",   "AppBgVsCode"),
            ("RimAppVsCodeHover",  "AppInkVsCode",   "SwitchBg"),
            ("RimAppGit",          "AppInkGit",      "AppBgGit"),
            ("RimAppGitHover",     "AppInkGit",      "SwitchBg"),
            ("RimAppAi",           "AppInkAi",       "AppBgAi"),
            ("RimAppAiHover",      "AppInkAi",       "SwitchBg"),
            ("RimField",           "BorderSoft",    "InputBg"),
            ("RimKey",             "BorderSoft",    "HeaderBg"),
        };
        foreach (var (rimKey, inkKey, bgKey) in rims)
        {
            // A missing or non-solid ink or background brush skips this rim, and any earlier value
            // for it is kept.
            if (!app.TryGetResource(inkKey, theme, out var inkObj) || inkObj is not ISolidColorBrush ink) continue;
            if (!app.TryGetResource(bgKey, theme, out var bgObj) || bgObj is not ISolidColorBrush bg) continue;
            // Pick and active update rims blend halfway between the shared amount and full
            // background. With mute 0.5 that is (1 + 0.5) / 2 = 0.75.
            var amount = rimKey is "RimPick" or "RimUpdateAct" ? (1 + mute) / 2 : mute;
            // Blends one channel linearly. For example, a = 200, b = 40, m = 0.5 gives 200 - 80 =
            // 120, and a midpoint such as 120.5 rounds to 121. For m between 0 and 1 the result
            // stays between a and b.
            static byte Mix(byte a, byte b, double m) => (byte)Math.Round(a + (b - a) * m, MidpointRounding.AwayFromZero);
            // FromRgb makes the rim opaque, so any alpha in the source brushes is dropped.
            app.Resources[rimKey] = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                Color.FromRgb(Mix(ink.Color.R, bg.Color.R, amount), Mix(ink.Color.G, bg.Color.G, amount), Mix(ink.Color.B, bg.Color.B, amount)));
        }
    }

    // Places a control's tip below it when there is room there, otherwise above it;
    // tall controls and controls on no known screen keep the default placement.
    private static void KeepTipOffThePointer(object? sender, PointerEventArgs e)
    {
        if (sender is not Control control) return;
        var top = TopLevel.GetTopLevel(control);
        if (top is null) return;
        var screen = top.Screens?.ScreenFromVisual(control);
        if (screen is null || control.Bounds.Height > TipMaxControlHeight)
        {
            // Clearing, rather than leaving the last choice, lets a control that has grown tall or
            // left every screen go back to the default placement.
            control.ClearValue(ToolTip.PlacementProperty);
            control.ClearValue(ToolTip.VerticalOffsetProperty);
            return;
        }
        // PointToScreen gives physical pixels, so the control height and TipRoom are multiplied by
        // the screen scaling to compare in the same units. At scaling 1.5 the needed room is 510
        // pixels.
        var point = control.PointToScreen(new Point(0, 0));
        var scale = screen.Scaling;
        var below = screen.WorkingArea.Bottom - (point.Y + control.Bounds.Height * scale);
        var above = point.Y - screen.WorkingArea.Y;
        var room = TipRoom * scale;
        // Below when it has the room; when neither side has it, the side with more
        // space (below on a tie).
        var down = below >= room || (above < room && below >= above);
        control.SetValue(ToolTip.PlacementProperty, down ? PlacementMode.Bottom : PlacementMode.Top);
        control.SetValue(ToolTip.VerticalOffsetProperty, down ? 4d : -4d);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static readonly (string Key, double Base)[] FontSizes =
    {
        ("FontBase",    13d),
        ("FontPanel",   12d),
        ("FontHeader",  11d),
        ("FontButton",  10.5),
        ("FontHint",    9d),
        ("FontSwitch",  10.5),
        ("FontCaption", 10.5),
    };

    // Sets every font size to its base shifted by a fixed amount - smaller for a negative
    // step, larger for a positive one, the base itself for 0 - and re-applies the pixel grid.
    public static void SetFontStep(int step)
    {
        var app = Avalonia.Application.Current;
        if (app is null) return;
        // Only the sign of step counts, so 3 acts like 1. FontBase becomes 12 for a negative step
        // and 14.5 for a positive one.
        var offset = step switch { < 0 => -1.0, > 0 => 1.5, _ => 0.0 };
        foreach (var (key, baseSize) in FontSizes)
            app.Resources[key] = baseSize + offset;
        // Re-applies the current grid scale after the sizes change.
        SeldeVia.Views.PixelGrid.Apply(SeldeVia.Views.PixelGrid.Scale);
    }

    // Switches the theme at runtime: "light" selects the light variant, anything else the dark one.
    public static void SetTheme(string theme)
    {
        if (Avalonia.Application.Current is not null)
            Avalonia.Application.Current.RequestedThemeVariant = theme == "light" ? Avalonia.Styling.ThemeVariant.Light : Avalonia.Styling.ThemeVariant.Dark;
    }
}
