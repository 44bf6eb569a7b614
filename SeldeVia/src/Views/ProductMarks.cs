/*
 * Builds 20×20 product mark icons from PNG assets named by id. Each asset is decoded once and the
 * bitmap is shared by every Image later returned for that id.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Collections.Generic;

namespace SeldeVia.Views;

static class ProductMarks
{
    static readonly Dictionary<string, Bitmap> Bitmaps = new();

    public static Image Icon(string id)
    {
        // The stream opens before anything is stored, so a failed load caches nothing and is
        // retried on the next call.
        if (!Bitmaps.TryGetValue(id, out var art))
        {
            using var stream = AssetLoader.Open(new Uri(
                $"avares://SeldeVia/Assets/ProductMarks/{id}.png"));
            Bitmaps[id] = art = new Bitmap(stream);
        }
        var icon = new Image
        {
            Source = art,
            Width = 20, Height = 20,
            IsHitTestVisible = false
        };
        RenderOptions.SetBitmapInterpolationMode(icon, BitmapInterpolationMode.HighQuality);
        PixelGrid.Marker(icon, 20);
        return icon;
    }
}
