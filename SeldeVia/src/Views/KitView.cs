/*
 * Provides the abstract base for a kit panel. It builds a scrollable page with two mode toggles
 * ("system" and "portable") above one shared Columns page. Derived panels add their cards to this
 * page through three card groups. The mode is stored in Session.Settings under KitId, and ShowMode
 * derives button state and group visibility from that stored value alone. Derived classes supply
 * Read, which runs off the UI thread and returns a snapshot, and Show, which renders that
 * snapshot. RefreshAsync connects the two and is started by session, busy, version and language
 * events, a five-second timer, and attachment to the visual tree. The remaining static helpers
 * build rows, the folder card, chips, checkboxes and the guarded move-to-Recycle-Bin action.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views;

/// <summary>
/// Общий каркас панели сборки: переключатель режима, группы карточек и общее чтение состояния.
/// Режим хранится в настройках под ключом сборки.
/// </summary>
public abstract class KitView : UserControl
{
    /// <summary>
    /// KitId is the settings key for the mode. It is also added as a style class on the mode
    /// buttons and forms part of their Name.
    /// </summary>
    protected readonly string KitId;

    private readonly ToggleButton _system;
    private readonly ToggleButton _portable;
    /// <summary>
    /// All three card groups add their cards into this one host, so cards appear in the order of
    /// their Add calls. Each group hides or shows only its own cards.
    /// </summary>
    private readonly Columns _page;

    protected KitView(string kit, string systemHint, string systemTip, string portableHint, string portableTip)
    {
        // The page must exist before the groups are created, because each CardGroup captures its
        // host panel.
        _page = new Columns();
        KitId = kit;
        SystemPanel = new CardGroup(_page);
        PortablePanel = new CardGroup(_page);
        SharedPanel = new CardGroup(_page);

        // ModeButton reads KitId for the button's class and Name, so KitId has to be assigned
        // before these calls.
        _system = ModeButton("monitor", "В СИСТЕМУ", systemHint, systemTip, "system");
        _portable = ModeButton("usb", "ПОРТАТИВНО", portableHint, portableTip, "portable");
        Grid.SetColumn(_system, 0);
        Grid.SetColumn(_portable, 1);
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(14, 12, 18, 14),
                Spacing = 12,
                Children =
                {
                    new Border { Classes = { "modes" }, Child = new Grid
                    {
                        ColumnSpacing = 4,
                        ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                        Children = { _system, _portable },
                    }, HorizontalAlignment = HorizontalAlignment.Left },
                    _page,
                },
            },
        };
        // Sets the initial checked and visible state from the saved mode. This relies on both
        // buttons and both mode groups already being assigned.
        ShowMode();

        // Each trigger discards the returned task. Triggers that arrive while a read is running
        // are folded into a single extra pass by the guard in RefreshAsync.
        Session.Refresh += () => _ = RefreshAsync();
        // The busy change and the timer refresh only while the panel is effectively visible. The
        // timer also skips refreshing while the session is busy.
        Session.BusyChanged += () => { if (IsEffectivelyVisible) _ = RefreshAsync(); };
        // Version changes go through Session.UI before refreshing. RefreshAsync changes controls,
        // and its guard flags are plain fields with no synchronization.
        Versions.Changed += () => Session.UI(() => _ = RefreshAsync());
        Lang.Changed += () => _ = RefreshAsync();
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) => { if (IsEffectivelyVisible && !Session.Busy) _ = RefreshAsync(); };
        timer.Start();
        AttachedToVisualTree += (_, _) => _ = RefreshAsync();
    }

    /// <summary>Текущий режим сборки, сохранённый в настройках.</summary>
    public bool Portable => Session.Settings.Mode(KitId) == "portable";

    /// <summary>
    /// The mode argument is the string written to settings. Portable compares only against
    /// "portable", so any other stored value shows as system mode.
    /// </summary>
    private ToggleButton ModeButton(string icon, string name, string hint, string tip, string mode)
    {
        var button = new ToggleButton
        {
            Classes = { "mode", "twoline", KitId },
            Name = $"Mode_{KitId}_{mode}",
            MinWidth = 250,
            Content = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center,
                        Children = { Ui.Icon(icon, 15), Ui.Label(name) } },
                    new TextBlock { Text = hint, Classes = { "hint" }, HorizontalAlignment = HorizontalAlignment.Center },
                },
            },
        };
        AutomationProperties.SetName(button, name);
        ToolTip.SetTip(button, tip);
        // The mode is saved first so that ShowMode reads the new value. ShowMode then overrides
        // the toggle's own IsChecked flip, so clicking the already active button leaves it checked
        // instead of unchecking it.
        button.Click += (_, _) =>
        {
            Session.Settings.SetMode(KitId, mode);
            ShowMode();
            Session.Changed();
        };
        return button;
    }

    /// <summary>
    /// Button checks and group visibility are recomputed from settings every time. SharedPanel is
    /// never touched here, so it stays visible in both modes.
    /// </summary>
    private void ShowMode()
    {
        var portable = Portable;
        _system.IsChecked = !portable;
        _portable.IsChecked = portable;
        SystemPanel.IsVisible = !portable;
        PortablePanel.IsVisible = portable;
    }

    /// <summary>Наследники раскладывают свои карточки в SystemPanel / PortablePanel / SharedPanel.</summary>
    protected readonly CardGroup SystemPanel;
    protected readonly CardGroup PortablePanel;
    protected readonly CardGroup SharedPanel;

    /// <summary>Группа карточек на общей странице: показывает и скрывает свои карточки разом.</summary>
    protected sealed class CardGroup(Panel host)
    {
        /// <summary>
        /// Starts visible. A card added later takes the group's current visibility, so a hidden
        /// group hides new cards immediately.
        /// </summary>
        private bool _visible = true;

        /// <summary>
        /// Returns the group itself, so callers can write SystemPanel.Children.Add(card) as they
        /// would with a Panel, and the card still goes through Add.
        /// </summary>
        public CardGroup Children => this;

        /// <summary>
        /// Visibility is set before the card enters the host, and the group keeps its own list
        /// because the host also holds other groups' cards.
        /// </summary>
        public void Add(Control card)
        {
            card.IsVisible = _visible;
            _cards.Add(card);
            host.Children.Add(card);
        }

        public bool IsVisible
        {
            get => _visible;
            set
            {
                _visible = value;
                // Applies the value to every card of this group, even when the value has not
                // changed.
                foreach (var card in _cards) card.IsVisible = value;
            }
        }

        private readonly System.Collections.Generic.List<Control> _cards = [];
    }

    /// <summary>
    /// Unlike a button click, this refreshes the panel directly and does not call Session.Changed.
    /// </summary>
    public void SetMode(string mode)
    {
        Session.Settings.SetMode(KitId, mode);
        ShowMode();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Marks the card for the right-hand column of Columns and returns it, so the call can wrap a
    /// card inline.
    /// </summary>
    protected static T Right<T>(T card) where T : Control
    {
        Columns.SetRight(card, true);
        return card;
    }

    protected static Border DeployCard(params Control[] parts) => Right(
        Ui.Card("РАЗВЁРТЫВАНИЕ", Ui.VStack(8, parts), "Портативная сборка в папке выше: как она разворачивается из свежего архива в Download и что с ней можно сделать."));

    /// <summary>
    /// _reading is true while a refresh loop is running. _again records that another refresh was
    /// requested during that loop.
    /// </summary>
    private bool _reading, _again;

    /// <summary>
    /// A call made during a running loop only sets _again and returns at once; its task does not
    /// wait for the data. For example, three triggers during one Read produce exactly one extra
    /// pass. Each pass re-applies the mode, runs Read on the thread pool, and then calls Show after
    /// the await. An exception logs a warning and ends the loop, and finally always clears _reading
    /// so later calls can start again.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_reading) { _again = true; return; }
        _reading = true;
        try
        {
            do
            {
                _again = false;
                ShowMode();
                var snapshot = await Task.Run(Read);
                Show(snapshot);
            }
            while (_again);
        }
        catch (Exception ex)
        {
            Log.Warn(Lang.F("{0}: состояние не прочитано ({1})", KitId, ex.Message));
        }
        finally { _reading = false; }
    }

    protected static bool Free => !Session.Busy;

    /// <summary>Состояние версии: обновлять или достаточно.</summary>
    protected static string VersionInk(KitState s) =>
        !s.Installed ? "UpdateInk" : s.Newer == true ? "UpdateInk" : s.Newer == false ? "Run" : "CrumbInk";

    /// <summary>Установленная версия и место; при наличии новой версии — со стрелкой к ней.</summary>
    protected static string InstalledText(KitState s, string missing) =>
        s.Installed ? (s.Newer == true ? Lang.F("{0} → {1} — {2}", s.Version, s.Latest, s.Where) : Lang.F("{0} — {1}", s.Version, s.Where))
                    : Lang.T(missing);

    /// <summary>
    /// An empty Latest means the latest version could not be determined, so the text reports it as
    /// unknown.
    /// </summary>
    protected static string LatestText(KitState s, string source) =>
        s.Latest.Length > 0 ? Lang.F("{0}: {1}", source, s.Latest) : Lang.F("{0}: неизвестно", source);

    /// <summary>
    /// Shows the archive file name and its size, plus a note when DownloadDue says a newer archive
    /// exists. An empty Downloaded path shows the "downloads at install" text instead.
    /// </summary>
    protected static string DownloadedText(KitState s) =>
        s.Downloaded.Length == 0 ? Lang.T("пусто: скачается при установке")
                                 : Lang.F("{0} · {1}{2}", Path.GetFileName(s.Downloaded), Kit.Size(SizeOf(s.Downloaded)),
                                          s.DownloadDue ? Lang.T(" · есть новее") : "");

    /// <summary>
    /// Any failure, such as a missing file or denied access, yields a size of 0 instead of
    /// throwing.
    /// </summary>
    private static long SizeOf(string path) { try { return new FileInfo(path).Length; } catch { return 0; } }

    /// <summary>
    /// Returns a neutral "CrumbInk" status dot with empty text, for a derived panel to fill in
    /// later with Row and Show.
    /// </summary>
    protected static (Avalonia.Controls.Shapes.Ellipse Dot, TextBlock Text) Light() =>
        (Ui.Dot("CrumbInk", 9), Ui.Text(""));

    /// <summary>
    /// Builds one status row. The caption cell uses the shared size group "caption", so rows can
    /// line their captions up. The text is the row's Flex element and is trimmed with an ellipsis.
    /// Its tooltip mirrors the text, so trimmed text can still be read in full; empty text removes
    /// the tooltip.
    /// </summary>
    protected static TrimRow Row(string caption, Avalonia.Controls.Shapes.Ellipse? dot, TextBlock text,
        params Control[] buttons)
    {
        var label = Ui.Text(caption, "caption");
        label.VerticalAlignment = VerticalAlignment.Center;
        PixelGrid.Word(label);
        var captionCell = new Grid { VerticalAlignment = VerticalAlignment.Center, ColumnDefinitions =
            { new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "caption" } },
            Classes = { "hcell" }, Children = { label } };
        var row = new TrimRow { Spacing = 10, Flex = text, Classes = { "hrow" }, Children = { captionCell } };
        if (dot != null) row.Children.Add(dot);
        // Отточия печатает сам элемент через TextTrimming.
        text.TextWrapping = TextWrapping.NoWrap;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty)
                ToolTip.SetTip(text, string.IsNullOrEmpty(text.Text) ? null : text.Text);
        };
        PixelGrid.Word(text);
        row.Children.Add(text);
        foreach (var button in buttons)
        {
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Margin = new Thickness(0);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// Each tuple becomes a small link button that opens its Url through Exec.Open, with Tip as its
    /// tooltip and Lead passed to Ui.Btn.
    /// </summary>
    protected static Control Links(params (string Text, string Url, string Tip, string Lead)[] links)
    {
        var wrap = new WrapPanel();
        foreach (var (text, url, tip, lead) in links)
            wrap.Children.Add(Ui.Btn(text, () => Exec.Open(url), "small link", tip, lead));
        return wrap;
    }

    /// <summary>
    /// Карточка папки сборки: поле пути с кнопками выбора, показа и возврата к папке по умолчанию.
    /// </summary>
    protected Border FolderCard(string key, Func<string> current, string fallback, string tip)
    {
        var field = Ui.Field(false, 0);
        field.Text = current();
        Ui.Tip(field, tip);

        async Task Choose()
        {
            // Without an owner window there is nothing to anchor the dialog to, so choosing does
            // nothing. Cancelling the dialog returns null and also changes nothing.
            if (Session.Owner is not { } window) return;
            var picked = await Dialogs.PickFolder(window, Lang.T("Папка портативной сборки"));
            if (picked == null) return;
            field.Text = picked;
            Commit();
        }
        void Open()
        {
            var folder = current();
            if (Directory.Exists(folder)) Exec.Open(folder);
            else Session.Notify(Lang.F("Папки ещё нет: {0}", folder), Level.Note);
        }
        void Default()
        {
            // Clears the override, then shows whatever current() now resolves to.
            Session.Settings.SetFolder(key, null);
            field.Text = current();
            Session.Changed();
        }

        void Commit()
        {
            // Пустая строка и значение по умолчанию означают «без переопределения».
            var text = field.Text?.Trim() ?? "";
            // The fallback comparison ignores case, so typing the default path in a different case
            // stores no override.
            string? custom = text.Length == 0 || string.Equals(text, fallback, StringComparison.OrdinalIgnoreCase) ? null : text;
            // This check is ordinal, and it is what makes a repeated commit a no-op. Pressing
            // Enter and then leaving the field writes settings only once when current() already
            // equals the committed value.
            if ((custom ?? fallback) == current()) return;
            Session.Settings.SetFolder(key, custom);
            // The field is reset from current(), so it shows the stored, resolved path rather than
            // the raw typed text.
            field.Text = current();
            Session.Changed();
        }
        field.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        field.LostFocus += (_, _) => Commit();

        Control Btn(string text, Action run, string tip) => Ui.Btn(text, run, "small", tip);
        var buttons = new[]
        {
            Btn("ВЫБРАТЬ…", () => _ = Choose(), "Выбрать другую папку. Подходит пустая папка или папка, где эта программа уже развёрнута: при обновлении программа заменяет её файлы."),
            Btn("ОТКРЫТЬ", Open, "Открыть папку в Проводнике."),
            Btn("ПО УМОЛЧАНИЮ", Default, Lang.F("Вернуть папку по умолчанию: {0}", fallback)),
        };
        // Пока поле не в фокусе, оно следует за текущей папкой при общем обновлении.
        Session.Refresh += () => { if (!field.IsFocused) field.Text = current(); };
        return Ui.Card("ПАПКА", FolderRow(field, buttons), tip);
    }

    /// <summary>Строка папки: подпись, поле пути и кнопки справа.</summary>
    protected static Grid FolderRow(TextBox field, params Control[] buttons)
    {
        // The label gets an Auto column and the field a star column with a 200 px minimum. Each
        // button appends one more Auto column and is placed in the last one. With three buttons
        // this makes five columns, indexed 0 to 4.
        var row = new Grid { Classes = { "hrow" }, ColumnSpacing = 8 };
        var label = Ui.Text("Папка:", "caption");
        label.VerticalAlignment = VerticalAlignment.Center;
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 200 });
        Grid.SetColumn(label, 0);
        row.Children.Add(label);
        Grid.SetColumn(field, 1);
        row.Children.Add(field);
        field.VerticalAlignment = VerticalAlignment.Center;
        foreach (var button in buttons)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            button.Margin = new Thickness(0);
            button.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(button, row.ColumnDefinitions.Count - 1);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>Переносит папку в Корзину: только если это папка портативной сборки (есть её маркер) и её программа не запущена.</summary>
    protected static async Task RemoveFolderAsync(string folder, string marker, params string[] processes)
    {
        // The checks run in order: the folder must exist, Kit.FolderProblem must report no problem
        // with the marker, no listed process may be running from the folder, an owner window must
        // be present, and the user must confirm. Any failed check returns before anything is
        // removed.
        if (!Directory.Exists(folder))
        {
            Session.Notify(Lang.F("Папки нет: {0}", folder), Level.Note);
            return;
        }
        if (Kit.FolderProblem(folder, marker) != null)
        {
            Session.Notify(Lang.F("В папке {0} нет {1}: она не похожа на портативную сборку и не удаляется", folder, marker), Level.Warn);
            return;
        }
        if (Exec.RunningFrom(folder, processes).Count > 0)
        {
            Session.Notify(Lang.T("Программа из этой папки запущена — закройте её и повторите"), Level.Warn);
            return;
        }
        if (Session.Owner is not { } window) return;
        if (!await Dialogs.Confirm(window, Lang.F("Переместить папку {0} в Корзину? Вместе с ней уйдут её настройки и всё, что в ней лежит.", folder), "В КОРЗИНУ", true))
            return;
        if (Exec.ToRecycleBin(folder))
            Session.Notify(Lang.F("В Корзине: {0}", folder), Level.Ok);
        else
            Session.Notify(Lang.F("Не удалось переместить в Корзину: {0}", folder), Level.Bad);
        // Runs after every recycle attempt, whether it succeeded or failed, but not after an early
        // return.
        Session.Changed();
    }

    /// <summary>Переключатель-чип, записывающий своё состояние через обратный вызов.</summary>
    protected static ToggleButton OptionChip(string label, string tip, Func<bool> get, Action<bool> set)
    {
        // The chip takes its state from get only once. Later changes to the underlying value are
        // not pulled back into the chip.
        var chip = Ui.Chip(label, tip, true);
        chip.IsChecked = get();
        chip.Click += (_, _) => { set(chip.IsChecked == true); Session.Changed(); };
        return chip;
    }

    /// <summary>Галочка параметра установки с подсказкой, записывающая себя в настройки.</summary>
    protected static CheckBox SettingsBox(string text, string tip, Func<bool> get, Action<bool> set)
    {
        // The box is initialised once from get. Each click writes IsChecked, with null counted as
        // false, and then calls Session.Changed.
        var box = new CheckBox { Content = text, IsChecked = get() };
        ToolTip.SetTip(box, tip);
        box.Click += (_, _) =>
        {
            set(box.IsChecked == true);
            Session.Changed();
        };
        return box;
    }

    /// <summary>
    /// Runs on a thread-pool thread through Task.Run. Its result is passed unchanged to Show.
    /// </summary>
    protected abstract object Read();

    /// <summary>
    /// Receives the snapshot from Read after the await in RefreshAsync. RefreshAsync is started
    /// from UI events, so this is where controls get updated.
    /// </summary>
    protected abstract void Show(object snapshot);
}
