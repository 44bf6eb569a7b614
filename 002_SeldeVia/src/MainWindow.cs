using Avalonia.Controls;

namespace SeldeVia;

// SKELETON (baseline only): the window helper replaces this file.
public sealed class MainWindow : Window
{
}
