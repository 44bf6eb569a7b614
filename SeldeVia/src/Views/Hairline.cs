/*
 * Builds 20x20 icons whose shape comes from a PNG opacity mask and whose colour comes from the
 * TextMain resource, so one mask follows the theme colour. Icon creates the border, and its local
 * Refresh chooses the mask key and loads and caches the bitmap on first use.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace SeldeVia.Views;

internal static class Hairline
{
    /// <summary>
    /// Shared by every icon, so each key is loaded from assets at most once and then reused.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Masks = new();

    public static Border Icon(string name, ToggleButton? selected = null)
    {
        var icon = new Border
        {
            Width = 20,
            Height = 20,
            IsHitTestVisible = false
        };
        icon.Bind(Border.BackgroundProperty,
            icon.GetResourceObservable("TextMain"));
        if (selected is not null)
        {
            selected.IsCheckedChanged += (_, _) => Refresh();
        }

        Refresh();
        return icon;

        void Refresh()
        {
            var isSelected = selected?.IsChecked == true;
            // A checked toggle switches to the "-solid" mask variant; without a toggle the plain
            // name is always used.
            var key = isSelected ? $"{name}-solid" : name;
            if (!Masks.TryGetValue(key, out var mask))
            {
                using var stream = AssetLoader.Open(new Uri(
                    $"avares://SeldeVia/Assets/Hairline/{key}.png"));
                mask = new Bitmap(stream);
                Masks[key] = mask;
            }

            icon.OpacityMask = new ImageBrush(mask) { Stretch = Stretch.Uniform };
        }
    }
}
