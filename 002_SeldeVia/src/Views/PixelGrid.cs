using Avalonia.Controls;

namespace SeldeVia.Views;

// SKELETON (baseline only): the window helper replaces this file.
public static class PixelGrid
{
    public static double Scale { get; private set; } = 1;
    public static void Apply(double scale) => Scale = scale;
    public static void Word(TextBlock word) { }
    public static void Marker(Control control, double size) { }
    public static void Field(TextBox box) { }
}
