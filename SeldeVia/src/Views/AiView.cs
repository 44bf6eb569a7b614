/*
 * Builds a scrollable page with one card per agent in AiKit.Agents, plus a fixed card explaining
 * how agents are installed, signed in to and updated. Each card shows version and sign-in state as
 * a coloured dot with text, and holds buttons to install or update, sign in, sign out and start
 * the agent, and a chip choosing whether the bottom install button includes it. RefreshAsync reads
 * every agent's state on a pool thread through AiKit.States and hands the list to Show, which
 * rewrites texts, dot colours, labels and enabled flags. Session refresh, busy changes, version
 * changes, language changes, a five-second timer and attachment to the visual tree all start a
 * refresh; _reading and _again merge overlapping requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SeldeVia.Core;
using SeldeVia.Kits;

namespace SeldeVia.Views
{
    /// <summary>ИИ: агенты в CLI - их стоящая версия, вход по подписке, запуск.</summary>
    public sealed class AiView : UserControl
    {
        /// <summary>
        /// Keeps the controls of one agent card so Show can update them later; Version and Signed
        /// each pair a status dot with its text.
        /// </summary>
        sealed class Row
        {
            public required AiKit.Agent Agent;
            public (Ellipse Light, TextBlock Text) Version, Signed;
            public Button Install = null!, SignIn = null!, SignOut = null!, Start = null!;
            public ToggleButton Pick = null!;
        }

        /// <summary>
        /// Filled in AiKit.Agents order; its count before each add also picks the column of the
        /// next card.
        /// </summary>
        readonly List<Row> _rows = new();
        readonly List<Button> _busyButtons = new();

        /// <summary>Состояние уже читается: повторный запрос запоминается и не теряется.</summary>
        bool _reading, _again;

        public AiView()
        {
            var s = Session.Settings;

            var grid = new Columns();
            foreach (var a in AiKit.Agents)
            {
                var row = new Row
                {
                    Agent = a,
                    Version = (Ui.Dot("CrumbInk", 9), Ui.Text("")),
                    Signed = (Ui.Dot("CrumbInk", 9), Ui.Text("")),
                };
                // Installing runs as a Session job with force false; the tooltip names the
                // installer command built from "irm " and the agent's Script.
                row.Install = Btn("УСТАНОВИТЬ", () => Session.RunAsync(Lang.F("{0}: установить", a.Name),
                    (p, set, cancel) => AiKit.InstallAsync(a, force: false, cancel: cancel)),
                    "run", Lang.F("Ставит {0} установщиком его авторов ({1} | iex: в профиль пользователя, папка программы — в PATH пользователя, без прав администратора) или обновляет стоящий его собственной командой. Последняя версия уже стоит — ничего не делает.", a.Name, "irm " + a.Script));
                row.SignIn = Btn("ВОЙТИ", () =>
                {
                    // The notice appears only when AiKit.SignIn reports true.
                    if (AiKit.SignIn(a))
                        Session.Notify(Lang.F("{0}: вход открыт в отдельном окне консоли и в браузере.", a.Name), Level.Note);
                },
                    "small link", a.Login.Length > 0
                        ? Lang.F("Вход в {0} через браузер (OAuth): в отдельном окне консоли запускается {1} {2}, он открывает страницу входа. Если CLI о чём-то спросит — ответ там же.", a.Name, a.ExeName, a.Login)
                        : Lang.F("Вход в {0} через браузер: в отдельном окне консоли запускается {1}; без сохранённого входа он сам открывает страницу входа.", a.Name, a.ExeName));
                // Goes through SignOutAsync, which asks for confirmation first; the button is
                // hidden for agents with an empty Logout command.
                row.SignOut = Btn("ВЫЙТИ", () => SignOutAsync(a), "small",
                    Lang.F("Выход из аккаунта в {0} ({1} {2}).", a.Name, a.ExeName, a.Logout));
                row.SignOut.IsVisible = a.Logout.Length > 0;
                // Made with Ui.Btn rather than Btn, so it is not added to _busyButtons, and Show
                // enables it from Installed alone.
                row.Start = Ui.Btn("ЗАПУСТИТЬ", () =>
                {
                    if (!AiKit.Start(a))
                        Session.Notify(Lang.F("{0} не установлен", a.Name), Level.Warn);
                }, "small", Lang.F("Открыть {0} в отдельном окне консоли, в папке пользователя.", a.Name));
                row.Pick = Ui.Chip("КНОПКОЙ ВНИЗУ",
                    Lang.F("Ставить и обновлять {0} кнопкой УСТАНОВИТЬ внизу окна вместе с остальными отмеченными.", a.Name));
                row.Pick.IsChecked = AiKit.Picked(s, a);
                row.Pick.Click += (_, _) =>
                {
                    // Stores the choice under "ai." plus the agent Id, with a default of checked
                    // for agents that are not Exotic, then announces the settings change.
                    s.SetOption("ai." + a.Id, row.Pick.IsChecked == true, fallback: !a.Exotic);
                    Session.Changed();
                };

                // A Logo starting with the five-character "icon:" prefix names a built-in icon by
                // the rest of the string; any other value is passed to Ui.Logo whole.
                Control mark = a.Logo.StartsWith("icon:", StringComparison.Ordinal)
                    ? Ui.Icon(a.Logo[5..], 22, filled: false)
                    : Ui.Logo(a.Logo, 22);
                mark.VerticalAlignment = VerticalAlignment.Top;
                mark.Margin = new Thickness(0, 2, 0, 0);

                var body = Ui.VStack(8,
                    RowOf("Версия:", row.Version, row.Install, row.Start),
                    RowOf("Вход:", row.Signed, row.SignIn, row.SignOut),
                    Ui.Note(a.Note),
                    Ui.Wrap(row.Pick));
                var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
                Grid.SetColumn(mark, 0);
                Grid.SetColumn(body, 1);
                inner.Children.Add(mark);
                inner.Children.Add(body);

                var card = Ui.Card(a.Name.ToUpperInvariant(), inner,
                    Lang.F("{0}: агент в консоли. Ставится в профиль пользователя.", a.Name),
                    new WrapPanel { Children =
                    {
                        Ui.Btn("САЙТ", () => Exec.Open(a.Site), "small link",
                            Lang.F("Документация {0}.", a.Name), "external-link"),
                    } });
                // Counted before this card is added: the first agent (count 0) goes left, the
                // second (count 1) right, the third left again.
                Columns.SetRight(card, _rows.Count % 2 == 1);
                grid.Children.Add(card);
                _rows.Add(row);
            }

            var how = Ui.Card("КАК ЭТО УСТРОЕНО", Ui.VStack(6,
                Ui.Note("Каждый агент ставится так, как его ставят авторы: их установщиком (PowerShell, irm … | iex) — в профиль пользователя, без прав администратора; его папка добавляется в PATH пользователя, новые консоли видят команду сразу."),
                Ui.Note("Вход — OAuth в браузере по вашей подписке: кнопка ВОЙТИ запускает команду входа самого CLI в отдельном окне консоли. Есть ли вход, программа видит по файлу, где CLI хранит вход, — только по тому, что файл есть; сам файл не читается и никуда не передаётся. Antigravity CLI хранит вход в диспетчере учётных данных Windows — его программа не проверяет.")),
                "Обновление: Claude Code, Grok и Antigravity — своими командами (claude update, grok update, agy update), Codex — тем же установщиком. Версия после обновления сверяется с последней: не сдвинулась — ещё раз установщиком авторов, и тогда старая версия — отказ, а не «готово».");
            // The explanatory card is always put in the right column.
            Columns.SetRight(how, true);
            grid.Children.Add(how);

            Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = new StackPanel
                {
                    Margin = new Thickness(14, 12, 18, 14),
                    Spacing = 12,
                    Children = { grid },
                },
            };

            // The returned tasks are not awaited; RefreshAsync catches and logs its own
            // exceptions.
            Session.Refresh += () => RefreshAsync();
            // Busy changes only trigger a read while the page is visible, because Show bases most
            // enabled flags on Session.Busy.
            Session.BusyChanged += () => { if (IsEffectivelyVisible) RefreshAsync(); };
            // Version change events go through Session.UI before refreshing.
            Versions.Changed += () => Session.UI(() => RefreshAsync());
            Lang.Changed += () => RefreshAsync();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // Polls every five seconds only while visible and no job is running.
            timer.Tick += (_, _) => { if (IsEffectivelyVisible && !Session.Busy) RefreshAsync(); };
            timer.Start();
            AttachedToVisualTree += (_, _) => RefreshAsync();
        }

        /// <summary>Подпись | значение | кнопки: подписи стоят в общей колонке и не сдвигаются с длиной слов.</summary>
        static TrimRow RowOf(string caption, (Ellipse Light, TextBlock Text) light, params Control[] buttons)
        {
            var label = Ui.Text(caption, "caption");
            label.VerticalAlignment = VerticalAlignment.Center;
            PixelGrid.Word(label);
            // The caption sits in an Auto column of the shared size group "caption", so captions
            // of different rows can share one width.
            var head = new Grid { VerticalAlignment = VerticalAlignment.Center, ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "caption" },
            } };
            head.Classes.Add("hcell");
            head.Children.Add(label);
            // The status text is the row's Flex element and gets character-ellipsis trimming, so
            // long version strings shorten with an ellipsis.
            var row = new TrimRow { Spacing = 10, Flex = light.Text };
            row.Classes.Add("hrow");
            row.Children.Add(head);
            row.Children.Add(light.Light);
            light.Text.TextTrimming = TextTrimming.CharacterEllipsis;
            light.Text.VerticalAlignment = VerticalAlignment.Center;
            PixelGrid.Word(light.Text);
            row.Children.Add(light.Text);
            foreach (var c in buttons)
            {
                c.VerticalAlignment = VerticalAlignment.Center;
                // Margins are zeroed so the row's Spacing alone separates the buttons.
                c.Margin = new Thickness(0);
                row.Children.Add(c);
            }
            return row;
        }

        /// <summary>
        /// Wraps Ui.Btn and records each button made this way in _busyButtons.
        /// </summary>
        Button Btn(string text, Action click, string classes, string tip)
        {
            var b = Ui.Btn(text, click, classes, tip);
            _busyButtons.Add(b);
            return b;
        }

        /// <summary>Выход из аккаунта агента после подтверждения.</summary>
        async System.Threading.Tasks.Task SignOutAsync(AiKit.Agent a)
        {
            // Without an owner window no dialog can be shown, so nothing happens.
            if (Session.Owner is not { } owner) return;
            if (!await Dialogs.Confirm(owner, Lang.F("Выйти из аккаунта в {0}? Чтобы снова работать, нужно будет войти через браузер.", a.Name), "ВЫЙТИ", true))
                return;
            await Session.RunAsync(Lang.F("{0}: выйти", a.Name),
                (p, set, cancel) => AiKit.SignOutAsync(a, cancel: cancel));
        }

        public async System.Threading.Tasks.Task RefreshAsync()
        {
            // When a read is already running, the request only sets _again; the running loop then
            // makes one more pass, so three calls during one read still cause just one extra read.
            if (_reading) { _again = true; return; }
            _reading = true;
            try
            {
                // Repeats while a request arrived during the last read; an exception leaves the
                // loop, is logged as a warning, and finally clears _reading so the next call
                // starts afresh.
                do
                {
                    _again = false;
                    // AiKit.States runs on a pool thread; Show then runs after the await in the
                    // caller's context.
                    var states = await System.Threading.Tasks.Task.Run(AiKit.States);
                    Show(states);
                } while (_again);
            }
            catch (Exception e) { Log.Warn(Lang.F("{0}: состояние не прочитано ({1})", "ai", e.Message)); }
            finally { _reading = false; }
        }

        void Show(List<AiKit.AgentState> states)
        {
            var idle = !Session.Busy;
            foreach (var row in _rows)
            {
                // First throws when an agent has no state in the list; that exception ends the
                // refresh in RefreshAsync's catch.
                var s = states.First(x => x.Agent.Id == row.Agent.Id);
                // Installed with Newer true gives UpdateInk, Newer false gives Run, unknown Newer
                // gives CrumbInk; an agent that is not installed always gets UpdateInk.
                Ui.SetDot(row.Version.Light, s.Installed
                    ? (s.Newer is true ? "UpdateInk" : s.Newer is false ? "Run" : "CrumbInk")
                    : "UpdateInk");
                // Installed and not known to be outdated shows "1.2 — path", with "?" for an empty
                // version; outdated shows "1.2 → 1.3 — path"; not installed adds the latest
                // version only when one is known.
                row.Version.Text.Text = s.Installed
                    ? (s.Newer is not true
                        ? Lang.F("{0} — {1}", s.Version.Length > 0 ? s.Version : "?", s.Exe)
                        : Lang.F("{0} → {1} — {2}", s.Version, s.Latest, s.Exe))
                    : (s.Latest.Length > 0
                        ? Lang.F("не установлен · последняя {0}", s.Latest)
                        : Lang.T("не установлен"));
                // A null SignedIn means the sign-in state is not checked, which gets its own text
                // instead of "not signed in".
                Ui.SetDot(row.Signed.Light, s.SignedIn is true ? "Run" : "CrumbInk");
                row.Signed.Text.Text = s.SignedIn is true ? Lang.T("вход выполнен")
                    : s.SignedIn is false ? Lang.T("вход не выполнен") : Lang.T("не проверяется: вход хранится в диспетчере учётных данных Windows");
                // The label switches to ОБНОВИТЬ only for an installed agent known to be outdated.
                Ui.SetLabel(row.Install, Lang.T(s.Installed && s.Newer is true ? "ОБНОВИТЬ" : "УСТАНОВИТЬ"));
                // Install stays enabled while Newer is unknown; it is disabled only when the agent
                // is installed and known to be current, or when a job is running.
                row.Install.IsEnabled = idle && !(s.Installed && s.Newer is false);
                row.SignIn.IsEnabled = idle && s.Installed;
                // Sign-out needs a confirmed sign-in, so an unknown state keeps it disabled.
                row.SignOut.IsEnabled = idle && s.Installed && s.SignedIn is true;
                row.Start.IsEnabled = s.Installed;
                row.Pick.IsEnabled = idle;
            }
        }
    }
}
