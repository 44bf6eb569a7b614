/*
 * Builds Avalonia controls in code for the views: buttons, toggle chips, icons, text, stack, wrap
 * and card layouts, dots and input fields, plus helpers for theme brushes and relative-time
 * strings. A button label may start with an "icon:", "brand:" or "logo:" spec before a '|'.
 * BuildContent splits that spec into a glyph and text, LabelOf strips it for the automation name,
 * and SetLabel later swaps only the text part. IconOf routes each glyph to Icon, Brand or Logo,
 * and glyphs without an explicit colour bind to the Foreground of the nearest ContentPresenter, so
 * they follow the button's colour. IconBitmap renders Lucide icons into bitmaps that are cached
 * per name, ink, pixel size and theme, and ChipGroup ties toggle chips into a single-choice set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace SeldeVia.Views;

/// <summary>
/// Static and without instances; the only mutable shared state is the IconPictures bitmap cache.
/// </summary>
public static class Ui
{
    // Отступ после подписи-заголовка в начале строки HStack.
    private const double CaptionGap = 10;

    // Значок по подписи кнопки: каждому вызову не нужно задавать его отдельно.
    // Явный значок или спецификация «icon:…|текст» в подписи важнее этой таблицы.
    private static string? Auto(string text) => AutoIcons.TryGetValue(text, out var icon) ? icon : null;

    /// <summary>
    /// Keys are whole labels matched exactly and case-sensitively, so "Скачать", or a label
    /// carrying an icon spec, gets no automatic icon. A "brand:" value is resolved by IconOf into a
    /// brand mark instead of a Lucide icon.
    /// </summary>
    private static readonly Dictionary<string, string> AutoIcons = new()
    {
        ["СКАЧАТЬ"] = "download", ["СКАЧАТЬ MSI"] = "download", ["СКАЧАТЬ ZIP"] = "download",
        ["СКАЧАТЬ УСТАНОВЩИК"] = "download",
        ["УСТАНОВИТЬ"] = "package-check", ["ПЕРЕУСТАНОВИТЬ"] = "package-check",
        ["ОБНОВИТЬ"] = "refresh-cw", ["РАЗВЕРНУТЬ"] = "package-check", ["РАЗВЕРНУТЬ ЗАНОВО"] = "package-check",
        ["ЗАПУСТИТЬ"] = "play", ["ПРОВЕРИТЬ"] = "search", ["ОБНОВИТЬ PIP"] = "refresh-cw",
        ["ОБНОВИТЬ PIP У ВСЕХ"] = "refresh-cw", ["ПЕРЕНЕСТИ НАСТРОЙКИ"] = "sliders-horizontal",
        ["ТОЛЬКО НАСТРОЙКИ"] = "sliders-horizontal", ["ТОЛЬКО РАСШИРЕНИЯ"] = "puzzle",
        ["НАСТРОЙКИ И РАСШИРЕНИЯ"] = "puzzle",
        ["ВЫБРАТЬ…"] = "folder-open", ["ОТКРЫТЬ"] = "folder-open", ["ПАПКА"] = "folder-open",
        ["ПАПКА ЖУРНАЛОВ"] = "folder-open", ["ПАПКА ЗАГРУЗОК"] = "folder-open",
        ["ПО УМОЛЧАНИЮ"] = "rotate-ccw", ["В КОРЗИНУ"] = "trash", ["ОЧИСТИТЬ"] = "trash", ["ВСЁ В КОРЗИНУ"] = "trash",
        ["В БЛОКНОТЕ"] = "file-text", ["ОТКРЫТЬ ФАЙЛ"] = "file-text", ["КОПИРОВАТЬ"] = "copy",
        ["ВЗЯТЬ С МАШИНЫ"] = "import", ["ВОЙТИ"] = "log-in", ["ВЫЙТИ"] = "log-out",
        ["УСТАНОВИТЬ ШРИФТ"] = "type", ["ОБНОВИТЬ РАСШИРЕНИЯ"] = "refresh-cw",
        ["ПЕРЕНЕСТИ ПРОФИЛЬ"] = "sliders-horizontal", ["ОТКРЫТЬ ПРОФИЛЬ"] = "file-text",
        ["ОБНОВИТЬ ВСЕ"] = "refresh-cw", ["F1 DOCS"] = "book-open", ["ДОКУМЕНТАЦИЯ"] = "book-open",
        ["РЕЛИЗЫ"] = "brand:github", ["РЕПОЗИТОРИЙ"] = "brand:github",
    };

    /// <summary>Обычная кнопка: значок ставится сам по подписи, если есть в
    /// <see cref="AutoIcons"/> и контент не задан значком явно.</summary>
    public static Button Btn(string text, Action click, string? classes = null, string? tip = null, string? icon = null)
    {
        // The icon argument beats the table, but a spec written in the text itself beats both,
        // because BuildContent overwrites icon when it parses one. Btn("СКАЧАТЬ", …) gets
        // "download" from the table and becomes a horizontal glyph-plus-label panel.
        var b = new Button { Content = BuildContent(text, icon ?? Auto(text)) };
        // The automation name drops any spec, so "icon:copy|КОПИРОВАТЬ" is announced as
        // "КОПИРОВАТЬ".
        SetAutomationName(b, LabelOf(text));
        // The classes string is a space-separated list, and each word becomes one style class.
        if (classes != null)
            foreach (var cls in classes.Split(' ')) b.Classes.Add(cls);
        if (tip != null) ToolTip.SetTip(b, tip);
        // Sender and event arguments are discarded; callers only supply a parameterless action.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Кнопка с подсказкой под текстом. То же, что
    /// <see cref="Btn"/>, но в столбик, подпись по центру.</summary>
    public static Button Btn2(string text, string hint, Action click, string? classes = null, string? tip = null, string? icon = null)
    {
        // Btn already sets classes, tooltip, click handler and automation name; its content is
        // replaced at the end by the two-line panel.
        var b = Btn(text, click, classes, tip, icon);
        // A fresh content tree is built here so the column panel owns its own controls rather than
        // the ones Btn put on the button.
        var content = BuildContent(text, icon ?? Auto(text));
        // The title row is centred above the hint. SetLabel later finds its TextBlock either
        // directly or inside this row when it holds an icon.
        var head = content as Control ?? new TextBlock { Text = (string)content };
        head.HorizontalAlignment = HorizontalAlignment.Center;
        var panel = new StackPanel();
        panel.Children.Add(head);
        panel.Children.Add(HintLine(hint));
        b.Content = panel;
        return b;
    }

    /// <summary>Подсказка под подписью кнопки, класс hint.</summary>
    private static TextBlock HintLine(string hint)
    {
        var t = new TextBlock { Text = hint };
        t.Classes.Add("hint");
        return t;
    }

    /// <summary>Имя элемента для автоматики — видимая подпись.</summary>
    static void SetAutomationName(Control c, string name) => Avalonia.Automation.AutomationProperties.SetName(c, name);

    /// <summary>Переключатель-чип (класс switch; pick — вариант выбора).</summary>
    public static ToggleButton Chip(string text, string? tip = null, bool pick = false)
    {
        // Chips get no automatic icon, but a spec inside the text is still parsed.
        var b = new ToggleButton { Content = BuildContent(text, null) };
        b.Classes.Add("switch");
        if (pick) b.Classes.Add("pick");
        SetAutomationName(b, LabelOf(text));
        if (tip != null) ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>Строит содержимое кнопки. "icon:имя|текст", "brand:бренд|текст"
    /// и "logo:слаг|текст" дают кнопке значок; текста нет — только значок. Цвет
    /// повторяет цвет кнопки.</summary>
    public static object BuildContent(string text, string? icon, double size = 13)
    {
        // Parses "spec|text". For "icon:copy|Копировать" the bar sits at index 9, so spec is
        // "icon:copy", text is "Копировать" and icon is "copy".
        if (text.StartsWith("icon:", StringComparison.Ordinal)
            || text.StartsWith("brand:", StringComparison.Ordinal)
            || text.StartsWith("logo:", StringComparison.Ordinal))
        {
            var bar = text.IndexOf('|');
            var spec = bar < 0 ? text : text[..bar];
            text = bar < 0 ? "" : text[(bar + 1)..];
            // Only the "icon:" prefix is cut off. A "brand:" or "logo:" spec keeps its prefix so
            // that IconOf can route it. "brand:github" with no bar leaves text empty and produces
            // an icon-only result.
            icon = spec.StartsWith("icon:", StringComparison.Ordinal) ? spec[5..] : spec;
        }
        // With no icon at all, the content is just a centred label TextBlock.
        if (icon == null) return Label(text);
        var glyph = IconOf(icon, size);
        if (text.Length == 0) return glyph;   // «icon:имя» без текста — только значок
        // Glyph first, then text, with 6 units between them.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(glyph);
        panel.Children.Add(Label(text));
        return panel;
    }

    /// <summary>Ставит подпись на пиксельную сетку.</summary>
    public static void PixelWord(TextBlock word)
    {
        PixelGrid.Word(word);
    }

    /// <summary>Подпись, выровненная по центру высоты и поставленная на пиксельную сетку.</summary>
    public static TextBlock Label(string text)
    {
        var t = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        PixelGrid.Word(t);
        return t;
    }

    /// <summary>Подпись для автоматики без "icon:"-префикса.</summary>
    static string LabelOf(string text)
    {
        if (text.StartsWith("icon:", StringComparison.Ordinal)
            || text.StartsWith("brand:", StringComparison.Ordinal)
            || text.StartsWith("logo:", StringComparison.Ordinal))
        {
            var bar = text.IndexOf('|');
            // With a bar, the name is the text after it. Without one, it is what follows the first
            // colon, so "icon:trash" is named "trash" and "brand:github" is named "github".
            return bar >= 0 ? text[(bar + 1)..] : text[(text.IndexOf(':') + 1)..];
        }
        return text;
    }

    /// <summary>Разбирает "brand:бренд" или "logo:файл" в значок бренда или логотип;
    /// остальное — линейный значок Lucide.</summary>
    private static Control IconOf(string spec, double size)
    {
        // The prefix lengths are 6 for "brand:" and 5 for "logo:"; anything else is taken as a
        // bare Lucide name.
        if (spec.StartsWith("brand:", StringComparison.Ordinal)) return Brand(spec[6..], size);
        if (spec.StartsWith("logo:", StringComparison.Ordinal)) return Logo(spec[5..], size);
        return Icon(spec, size);
    }

    /// <summary>Значок по спецификации, как в <see cref="BuildContent"/>, без подписи.</summary>
    public static Control Glyph(string spec, double size = 13) => IconOf(spec, size);

    /// <summary>Меняет подпись кнопки, сохраняя значок, если он есть.</summary>
    public static void SetLabel(ContentControl button, string text)
    {
        // В панели со значком меняется только текстовая часть; у двухстрочной кнопки — в её
        // первой строке, над подсказкой.
        if (button.Content is TextBlock tb) tb.Text = text;
        else if (button.Content is Panel panel
            && (panel.Children.FirstOrDefault() as Panel ?? panel).Children.OfType<TextBlock>().FirstOrDefault() is { } inner)
            inner.Text = text;
        else button.Content = text;
        // The automation name is refreshed with the new text, minus any spec, so it keeps matching
        // what is shown.
        SetAutomationName(button, LabelOf(text));
    }

    /// <summary>Линейный значок Lucide в поле 24×24, скруглённые концы и углы.
    /// Без ink цвет берётся у кнопки.</summary>
    public static Control Icon(string name, double size = 13, bool filled = false, string? ink = null)
    {
        // Lucide paths are drawn in a 24-unit field. A stroke of 2 there shrinks with the Viewbox,
        // so at size 13 the line is about 2 × 13 / 24 ≈ 1.08 pixels.
        var path = new Path { Data = Geometry.Parse(Icons.Lucide[name]),
            StrokeThickness = 2, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
        // ink is a theme resource key. Binding it through Paint keeps the icon in step when the
        // resource changes.
        if (ink != null)
        {
            Paint(path, Shape.StrokeProperty, ink);
            if (filled) Paint(path, Shape.FillProperty, ink);
        }
        else
        {
            // Without ink, stroke and optional fill track the hosting presenter's Foreground, so
            // hover, pressed and disabled colours carry over to the icon.
            path.Bind(Shape.StrokeProperty, FollowPresenter());
            if (filled) path.Bind(Shape.FillProperty, FollowPresenter());
        }
        return Frame(path, size);
    }

    /// <summary>Значок бренда в его цвете; слишком тёмный цвет заменяется
    /// цветом текста кнопки.</summary>
    public static Control Brand(string slug, double size = 13)
    {
        var (hex, data) = Icons.Brands[slug];
        var brand = Color.Parse(hex);
        var glyph = new Path { Data = Geometry.Parse(data) };
        // Weighted brightness of the brand colour on a 0–255 scale. Black (0,0,0) gives 0 and
        // follows the button's text colour; grey (100,100,100) gives 100 and keeps its own colour.
        if (0.299 * brand.R + 0.587 * brand.G + 0.114 * brand.B < 70)
        {
            glyph.Bind(Shape.FillProperty, FollowPresenter());
        }
        else glyph.Fill = new SolidColorBrush(brand);
        return Frame(glyph, size);
    }

    /// <summary>Многоцветный логотип в поле 600×600: каждый слой в своём цвете,
    /// слишком тёмные слои берут цвет текста темы.</summary>
    public static Control Logo(string name, double size = 13)
    {
        // Logo paths use a 600-unit field. Layers are added in list order, so later layers draw
        // over earlier ones.
        var field = new Avalonia.Controls.Canvas { Width = 600, Height = 600 };
        foreach (var (hex, data) in Icons.Logos[name])
        {
            var layer = new Path { Data = Geometry.Parse(data) };
            var brand = Color.Parse(hex);
            if (0.299 * brand.R + 0.587 * brand.G + 0.114 * brand.B < 70)
            {
                // Unlike Brand, dark layers take the theme resource "TextMain" rather than the
                // presenter's Foreground.
                Paint(layer, Shape.FillProperty, "TextMain");
            }
            else layer.Fill = new SolidColorBrush(brand);
            field.Children.Add(layer);
        }
        var viewbox = new Viewbox { Width = size, Height = size,
            Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
            Child = field };
        PixelGrid.Marker(viewbox, size);
        return viewbox;
    }

    /// <summary>Путь в поле двадцать четыре, Viewbox ужимает до точного размера кнопки.</summary>
    static Control Frame(Path path, double size)
    {
        // Uniform stretch keeps the aspect ratio, and the Viewbox scales its child down to exactly
        // size × size.
        var viewbox = new Viewbox { Width = size, Height = size,
            Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        // The fixed 24×24 canvas, not the path's own bounds, is what gets scaled. This keeps each
        // icon's inner padding the same as in its source field.
        var artboard = new Avalonia.Controls.Canvas { Width = 24, Height = 24 };
        artboard.Children.Add(path);
        viewbox.Child = artboard;
        PixelGrid.Marker(viewbox, size);
        return viewbox;
    }

    /// <summary>
    /// A new Binding is made on each call because every bound property gets its own. Gray is used
    /// while no ContentPresenter ancestor is found, for example before the control is attached.
    /// </summary>
    static Avalonia.Data.Binding FollowPresenter() => new("Foreground")
    { RelativeSource = new Avalonia.Data.RelativeSource(
        Avalonia.Data.RelativeSourceMode.FindAncestor)
      { AncestorType = typeof(Avalonia.Controls.Presenters.ContentPresenter) },
      FallbackValue = Brushes.Gray };

    /// <summary>Значок, заранее отрисованный в растр нужного размера и цвета
    /// (для меню в трее). Кэш ведётся отдельно для каждой темы.</summary>
    static readonly Dictionary<(string Icon, string Ink, int Px, string? Theme), Bitmap> IconPictures = new();

    /// <summary>
    /// Entries are never removed. A change of display scale or theme produces a new key and a new
    /// bitmap instead of reusing an old one.
    /// </summary>
    public static Bitmap? IconBitmap(string name, string ink, double points = 16)
    {
        try
        {
            if (Avalonia.Application.Current is not { } app) return null;
            // Points are converted to device pixels, e.g. 16 points at scale 1.5 give 24 px.
            // Math.Max keeps at least 1 pixel.
            var px = Math.Max(1, (int)Math.Round(points * PixelGrid.Scale));
            // The theme key is part of the cache key, so each theme variant gets its own bitmap in
            // its own ink colour.
            var key = (name, ink, px, app.ActualThemeVariant.Key?.ToString());
            if (IconPictures.TryGetValue(key, out var hit)) return hit;
            // The ink is looked up for the current theme variant. A missing resource, or one that
            // is not a brush, falls back to gray.
            var brush = app.TryGetResource(ink, app.ActualThemeVariant, out var res)
                ? res as IBrush ?? Brushes.Gray : Brushes.Gray;
            var geo = Geometry.Parse(Icons.Lucide[name]);
            // The geometry is scaled from the 24-unit field to px, and the stroke is scaled to
            // match: at 24 px the stroke is 2 × 24 / 24 = 2 pixels.
            geo.Transform = new ScaleTransform(px / 24.0, px / 24.0);
            var path = new Path { Data = geo, Stroke = brush,
                StrokeThickness = 2.0 * px / 24, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
            var canvas = new Avalonia.Controls.Canvas { Width = px, Height = px };
            canvas.Children.Add(path);
            // The canvas belongs to no window, so it is measured and arranged by hand to give the
            // path bounds before rendering.
            canvas.Measure(new Size(px, px));
            canvas.Arrange(new Rect(0, 0, px, px));
            // At 96 DPI, one layout unit equals one bitmap pixel.
            var target = new RenderTargetBitmap(
                new PixelSize(px, px), new Avalonia.Vector(96, 96));
            target.Render(canvas);
            // The assignment stores the bitmap in the cache and also returns it.
            return IconPictures[key] = target;
        }
        catch
        {
            // Any failure, such as an unknown icon name or no application, yields null and caches
            // nothing, so a later call tries again.
            return null;
        }
    }

    /// <summary>Кнопка-значок без текста, класс glyph. Имя для автоматики — имя значка.</summary>
    public static Button IconBtn(string icon, Action click, string? classes = null,
        string? tip = null, bool filled = false, double size = 15)
    {
        // Bypasses BuildContent, so icon must be a bare Lucide name; no spec or text is parsed
        // here.
        var b = new Button { Content = Icon(icon, size, filled) };
        b.Classes.Add("glyph");
        if (classes != null)
            foreach (var cls in classes.Split(' ')) b.Classes.Add(cls);
        // With no visible text, the icon name itself, e.g. "trash", becomes the automation name.
        SetAutomationName(b, icon);
        if (tip != null) ToolTip.SetTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }

    // ─── Текст ─────────────────────────────────────────────────────────
    public static TextBlock Text(string text, string? classes = null)
    {
        // Classes are a space-separated list, handled the same way as in Btn.
        var t = new TextBlock { Text = text };
        if (classes != null)
            foreach (var cls in classes.Split(' ')) t.Classes.Add(cls);
        // Текст переключается вместе с языком интерфейса.
        SeldeVia.Core.Lang.Follow(t);
        return t;
    }

    /// <summary>Внутренняя заметка: шрифт и цвет — класс note.</summary>
    public static TextBlock Note(string text) => Text(text, "note");

    // ─── Компоновка ────────────────────────────────────────────────────
    public static StackPanel VStack(double spacing = 6,
        params Control[] children)
    {
        // Because spacing comes first, children can only be passed after it, as in VStack(6, a,
        // b).
        var sp = new StackPanel { Spacing = spacing };
        foreach (var c in children) sp.Children.Add(c);
        return sp;
    }

    public static StackPanel HStack(double spacing = 6,
        params Control[] children)
    {
        // The "hrow" class marks the row for styling.
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        sp.Classes.Add("hrow");
        foreach (var c in children)
        {
            // Все дети выравниваются по середине строки.
            c.VerticalAlignment = VerticalAlignment.Center;
            // A bare TextBlock in the row is placed on the pixel grid here, so callers need not do
            // it themselves.
            if (c is TextBlock fragment) PixelGrid.Word(fragment);
            // Подпись с классом caption в начале строки встаёт в общий столбец
            // (SharedSizeGroup "caption"), чтобы подписи соседних строк были одной ширины.
            if (sp.Children.Count == 0 && c is TextBlock word && word.Classes.Contains("caption"))
            {
                // Only a first child with class caption is wrapped. Its right margin tops the
                // spacing up to CaptionGap: with spacing 6 it adds 4, for 10 in total; with
                // spacing 10 or more it adds 0.
                var cell = new Grid { VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, Math.Max(0, CaptionGap - spacing), 0),
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Auto) {
                        // The shared column sizes only inside an enclosing size scope, such as the
                        // one Card sets, so caption widths line up across rows of one card.
                        SharedSizeGroup = "caption" } } };
                cell.Classes.Add("hcell");
                cell.Children.Add(word);
                sp.Children.Add(cell);
            }
            else sp.Children.Add(c);
        }
        return sp;
    }

    /// <summary>Горизонтальная строка с переносом элементов, <see cref="WrapPanel"/>.</summary>
    public static WrapPanel Wrap(params Control[] children)
    {
        // Children keep the order they are given and wrap onto new lines when the width runs out.
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) wrap.Children.Add(child);
        return wrap;
    }

    /// <summary>
    /// body goes under the header. right, if given, sits at the far end of the header row, and icon
    /// precedes the title.
    /// </summary>
    public static Border Card(string title, Control body, string? tip = null,
        Control? right = null, Control? icon = null)
    {
        var head = Text(title, "cardtitle");
        if (tip != null) ToolTip.SetTip(head, tip);
        // Знак продукта, если есть, стоит перед заголовком.
        Control heading = icon == null ? head : new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { icon, head } };
        var panel = new StackPanel { Spacing = 8 };
        if (right == null)
        {
            panel.Children.Add(heading);
        }
        else
        {
            // With a right-hand control, title and control are both centred vertically in the
            // shared row, and the control gets the "head" class.
            head.VerticalAlignment = VerticalAlignment.Center;
            right.HorizontalAlignment = HorizontalAlignment.Right;
            right.VerticalAlignment = VerticalAlignment.Center;
            right.Classes.Add("head");
            // Заголовок слева, дополнительный элемент справа.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12 };
            row.Classes.Add("hrow");
            // The title goes on the pixel grid only in this row layout; the plain-heading branch
            // leaves it as Text built it.
            PixelGrid.Word(head);
            // The column goes on heading, which is the icon-and-title stack when an icon is given,
            // so the whole group stays in the star column.
            Grid.SetColumn(heading, 0);
            Grid.SetColumn(right, 1);
            row.Children.Add(heading);
            row.Children.Add(right);
            panel.Children.Add(row);
        }
        panel.Children.Add(body);
        var border = new Border { Child = panel };
        border.Classes.Add("card");
        // Общая ширина столбца подписей внутри карточки.
        Grid.SetIsSharedSizeScope(border, true);
        return border;
    }

    public static Border Rule()
    {
        var b = new Border();
        b.Classes.Add("rule");
        return b;
    }

    public static Ellipse Dot(string resource, double size = 9)
    {
        // The size is the same in both directions, so the dot is a circle that is centred
        // vertically in its row.
        var dot = new Ellipse { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        Paint(dot, Shape.FillProperty, resource);
        PixelGrid.Marker(dot, size);
        return dot;
    }

    /// <summary>
    /// Only the resource key is swapped, for example when a status changes level.
    /// </summary>
    public static void SetDot(Ellipse e, string resource) => Paint(e, Shape.FillProperty, resource);

    /// <summary>Привязка на кисть темы (ключ ресурса).</summary>
    public static void Paint(Control c, AvaloniaProperty property, string resource)
        => c.Bind(property, c.GetResourceObservable(resource));

    /// <summary>Цвет текста из ресурса темы.</summary>
    public static void Ink(TextBlock t, string resource) => Paint(t, TextBlock.ForegroundProperty, resource);

    /// <summary>Включает или выключает класс элемента.</summary>
    public static void SetClass(Control c, string name, bool on)
    {
        // The Contains checks make repeated calls with the same value harmless.
        if (on && !c.Classes.Contains(name)) c.Classes.Add(name);
        else if (!on && c.Classes.Contains(name)) c.Classes.Remove(name);
    }

    /// <summary>Ключ ресурса цвета для уровня.</summary>
    public static string LevelInk(Level level) => level switch
    {
        Level.Ok => "Run", Level.Note => "SeaInk", Level.Warn => "AmberInk",
        _ => "BurnInk",
    };

    /// <summary>Поле ввода: многострочное — класс field, однострочное — класс quick
    /// на пиксельной сетке.</summary>
    public static TextBox Field(bool multi = false, double height = 0)
    {
        // A height of zero or less leaves the height to layout; only multi-line fields accept
        // Enter as a line break.
        var t = new TextBox();
        if (multi) { t.Classes.Add("field"); t.AcceptsReturn = true; }
        else { t.Classes.Add("quick"); PixelGrid.Field(t); }
        if (height > 0) t.Height = height;
        return t;
    }
    public static void Tip(Control c, string text) => ToolTip.SetTip(c, text);

    /// <summary>Человеческое «N назад» для отметок в интерфейсе.</summary>
    public static string Ago(DateTime when)
    {
        // Uses local time. A span under a minute, including a future time, reads "только что".
        // Hours and minutes are truncated, so 90 minutes gives "1 ч назад".
        var span = DateTime.Now - when;
        if (span.TotalMinutes < 1) return SeldeVia.Core.Lang.T("только что");
        if (span.TotalHours < 1) return SeldeVia.Core.Lang.F("{0} мин назад", (int)span.TotalMinutes);
        if (span.TotalDays < 1) return SeldeVia.Core.Lang.F("{0} ч назад", (int)span.TotalHours);
        // Up to 59 days is shown as a day count; from 60 days the absolute date is shown.
        if (span.TotalDays < 60) return SeldeVia.Core.Lang.F("{0} дн назад", (int)span.TotalDays);
        return when.ToString("dd.MM.yyyy");
    }

    /// <summary>Группа чипов с выбором одного варианта.</summary>
    public sealed class ChipGroup
    {
        /// <summary>
        /// Raised only by Select with raise true; chip clicks do this, while construction and Clear
        /// do not.
        /// </summary>
        public event Action<string>? Changed;

        /// <summary>
        /// The order matches the panel's children, and the first entry is the fallback choice.
        /// </summary>
        private readonly List<(string Id, ToggleButton Chip)> _items = new();

        public WrapPanel Panel { get; } = new WrapPanel();

        /// <summary>
        /// Stays empty only for a group with no items, or after Clear.
        /// </summary>
        public string Selected { get; private set; } = "";

        /// <summary>
        /// The starting choice is applied without raising Changed; an unknown selected id falls
        /// back to the first item.
        /// </summary>
        public ChipGroup(IEnumerable<(string Id, string Text, string? Tip)> items, string selected, bool pick = false)
        {
            foreach (var (id, text, tip) in items)
            {
                var chip = Ui.Chip(text, tip, pick);
                // The ToggleButton toggles itself on click, then Select re-checks only the chosen
                // chip. Clicking the already selected chip therefore leaves it checked and still
                // raises Changed.
                chip.Click += (_, _) => Select(id, true);
                _items.Add((id, chip));
                Panel.Children.Add(chip);
            }
            Select(selected, false);
        }

        public void Select(string id, bool raise)
        {
            // Неизвестный вариант — выбирается первый.
            if (_items.All(i => i.Id != id)) id = _items.Count > 0 ? _items[0].Id : "";
            Selected = id;
            // Every chip whose id equals the choice is checked and all others are unchecked, so
            // duplicate ids are checked together.
            foreach (var (itemId, chip) in _items) chip.IsChecked = itemId == id;
            if (raise) Changed?.Invoke(id);
        }

        /// <summary>
        /// Applies to every chip; the selection and Selected are left as they are.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            foreach (var item in _items) item.Chip.IsEnabled = enabled;
        }

        public void Clear()
        {
            // Leaves no chip checked and raises no event; a later Select restores a choice.
            Selected = "";
            foreach (var item in _items) item.Chip.IsChecked = false;
        }
    }
}
