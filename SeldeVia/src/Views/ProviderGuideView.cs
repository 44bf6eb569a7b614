/*
 * Shows a scrollable guide to LLM providers read from a JSON data file. A combo box lists them,
 * and each selection rebuilds a details area with three note cards and action buttons. Providers
 * whose Agent matches an AiKit agent get CLI install and sign-in buttons; the rest get OpenCode
 * buttons. The open callback switches to another view by key when a needed executable is missing.
 */
using Avalonia;
using Avalonia.Controls;
using SeldeVia.Kits;
using SeldeVia.Views;
using Avalonia.Media;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SeldeVia.Views;

sealed class ProviderGuideView : ScrollViewer
{
    /// <summary>
    /// Lets the subclass use the ScrollViewer control theme instead of one keyed to this type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ScrollViewer);
    public ProviderGuideView(Action<string> open)
    {
        var choices = new ComboBox { MinWidth = 212 };
        var root = Ui.VStack(10, Ui.Text("ПОДПИСКИ И API", "big"), choices);
        root.Margin = new Thickness(18, 14);
        Content = root;
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;

        try
        {
            // Property matching is case-sensitive by default, so JSON keys must match the record
            // parameter names. A literal null document falls back to an empty list.
            var providers = JsonSerializer.Deserialize<Provider[]>(
                File.ReadAllText(Core.Paths.Data("llm-providers.json"))) ?? Array.Empty<Provider>();
            var details = new ContentControl();
            root.Children.Add(details);
            // Every selection replaces the whole details block, and its buttons capture that
            // provider and agent.
            choices.SelectionChanged += delegate
            {
                if (choices.SelectedItem is not Provider provider) return;
                // No matching agent Id sends this provider to the OpenCode branch.
                var cli = AiKit.Agents.FirstOrDefault(item => item.Id == provider.Agent);
                var actions = Ui.Wrap(
                    Ui.Btn("ДОКУМЕНТАЦИЯ", delegate { Core.Exec.Open(provider.Docs); }),
                    Ui.Btn("РУКОВОДСТВО", delegate
                    {
                        Core.Exec.Open(System.IO.Path.Combine(Core.Paths.Root, "Docs", "LLM_PROVIDERS_RU.md"));
                    }));
                if (cli != null)
                {
                    actions.Children.Add(Ui.Btn("УСТАНОВИТЬ CLI", delegate
                    {
                        Session.RunAsync(cli.Name, (_, _, ct) => AiKit.InstallAsync(cli, false, ct));
                    }));
                    actions.Children.Add(Ui.Btn("ВОЙТИ ЧЕРЕЗ CLI", delegate
                    {
                        // An empty result means no CLI executable was found, so the user is sent
                        // to the "ai" view. The grok agent is started rather than signed in.
                        if (AiKit.FindExe(cli).Length == 0) open("ai");
                        else if (cli.Id == "grok") AiKit.Start(cli);
                        else AiKit.SignIn(cli);
                    }));
                }
                else
                {
                    actions.Children.Add(Ui.Btn("УСТАНОВИТЬ OPENCODE", delegate
                    {
                        Session.RunAsync("OpenCode", LocalAiKit.InstallOpenCodeAsync);
                    }));
                    actions.Children.Add(Ui.Btn("НАСТРОЙКА OPENCODE", delegate
                    {
                        var exe = LocalAiKit.OpenCodeExe;
                        if (exe != null) Core.Exec.Launch(exe, "auth login");
                        else open("scenario-install");
                    }));
                }
                Core.Lang.Walk(actions);
                details.Content = Ui.VStack(10,
                    Ui.Card("ШТАТНЫЙ ВХОД", Note(provider.Native)),
                    Ui.Card("API И ОПЛАТА", Note(provider.Api)),
                    Ui.Card("УСЛОВИЯ ДОСТУПА", Note(provider.Boundary)),
                    actions);
            };
            choices.ItemsSource = providers;
            // Selecting index 0 raises SelectionChanged, so the first details build runs inside
            // the try. Any exception it throws is shown as a note.
            choices.SelectedIndex = providers.Length == 0 ? -1 : 0;
        }
        catch (Exception e)
        {
            root.Children.Add(Note(e.Message));
        }
        static TextBlock Note(string text)
        {
            var block = Ui.Note(text);
            block.TextWrapping = TextWrapping.Wrap;
            return block;
        }
    }

    sealed record Provider(string Name, string Agent, string Native, string Api, string Boundary, string Docs)
    {
        /// <summary>
        /// The ComboBox labels each item through ToString, so it shows Core.Lang.T of Name.
        /// </summary>
        public override string ToString() => Core.Lang.T(Name);
    }
}
