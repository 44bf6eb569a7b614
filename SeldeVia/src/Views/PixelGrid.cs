using System;
using Avalonia.Controls;

namespace SeldeVia.Views;

/// <summary>
/// Keeps small marks and text on whole device pixels. Scale is the window's render scaling (device
/// pixels per layout unit); marks get a size that is a whole number of device pixels, text and
/// fields get layout rounding.
/// </summary>
public static class PixelGrid
{
    public static double Scale { get; private set; } = 1;

    /// <summary>Takes a new render scaling; anything not above 0 counts as 1.</summary>
    public static void Apply(double scale) => Scale = scale > 0 ? scale : 1;

    /// <summary>A size rounded to whole device pixels, at least one pixel.</summary>
    static double Snap(double size) => Math.Max(1, Math.Round(size * Scale)) / Scale;

    public static void Word(TextBlock word) => word.UseLayoutRounding = true;

    public static void Marker(Control marker, double size)
    {
        marker.Width = Snap(size);
        marker.Height = Snap(size);
    }

    public static void Field(TextBox field) => field.UseLayoutRounding = true;
}
