/*
 * Builds the settings dialog. The full constructor fills each control from the given AppSettings,
 * SystemProfile and SettingsStore, and BuildSection adds one bordered card per provider. Provider
 * fields are not written back as they are edited: each card registers closures in _apply, and the
 * Save handler runs those closures and then copies the remaining controls into the same settings
 * object before closing with it as the result. Cancel and Escape close with null, and nothing
 * shown here writes to the settings before Save. _closing is cancelled once the window has closed,
 * so a pending connection check can stop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AiOsController.Core.Config;
using AiOsController.Core.Platform;
using AiOsController.Core.Privacy;
using AiOsController.Core.Providers;

namespace AiOsController.Desktop.Views;

/// <summary>Edits the given settings object; the dialog result is that object on Save, null otherwise.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>Indexed by <see cref="ApprovalMode"/>.</summary>
    public static readonly string[] ApprovalLabels =
        ["Ask me before every command", "Auto-run safe commands, ask for risky ones", "Chat only — never run commands"];

    /// <summary>Indexed by <see cref="MaskingMode"/>.</summary>
    public static readonly string[] MaskModeLabels =
        ["Off — send everything as is", "Only for cloud AI (Gemini, Claude)", "Always, also for local AI"];

    /// <summary>
    /// Stored theme values, in the same order as the ThemeBox labels, so a combo index maps
    /// straight to a value. A stored theme missing from this list gives IndexOf -1, which is
    /// clamped to 0 ("system").
    /// </summary>
    private static readonly string[] Themes = ["system", "light", "dark"];

    // Copies the provider fields back into the settings on Save.
    private readonly List<Action> _apply = new();
    /// <summary>
    /// Its token goes to every connection check started from an ollama card.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>
    /// The full constructor chains to this one with : this(), so the named controls exist before
    /// they are filled.
    /// </summary>
    public SettingsWindow()
    {
        InitializeComponent();
    }

    public SettingsWindow(AppSettings settings, SystemProfile profile, SettingsStore store, int tab) : this()
    {
        // tab picks the tab page that is shown first.
        Tabs.SelectedIndex = tab;
        ActiveBox.ItemsSource = AiProvider.All.Select(p => p.DisplayName).ToList();
        // The list follows AiProvider.All order. A stored ActiveProvider that is not in that list
        // gives FindIndex -1, which is clamped so the first provider is selected.
        ActiveBox.SelectedIndex = Math.Max(0, AiProvider.All.ToList().FindIndex(p => p.Id == settings.ActiveProvider));
        // Cards are added in the same order, and each BuildSection call also appends its closures
        // to _apply.
        foreach (var d in AiProvider.All) ProviderPanel.Children.Add(BuildSection(settings, d));

        ProfileCheck.IsChecked = settings.IncludeSystemProfile;
        ProfileText.Text = profile.ToDisplayText();
        ApprovalBox.ItemsSource = ApprovalLabels;
        // The cast to an index relies on the ApprovalMode values lining up with ApprovalLabels, as
        // that array's summary states.
        ApprovalBox.SelectedIndex = (int)settings.ApprovalMode;
        EnterSendsCheck.IsChecked = settings.EnterSends;
        MarkdownCheck.IsChecked = settings.RenderMarkdown;
        // The stored size is clamped for display only. A stored 30 shows as 24 and is written back
        // as 24 only if Save is pressed.
        FontSizeBox.Value = (decimal)Math.Clamp(settings.FontSize, 10, 24);
        ThemeBox.ItemsSource = new[] { "Follow the system", "Light", "Dark" };
        ThemeBox.SelectedIndex = Math.Max(0, Array.IndexOf(Themes, settings.Theme));
        MaskBox.ItemsSource = MaskModeLabels;
        MaskBox.SelectedIndex = (int)settings.Privacy.Mode;
        PathBox.Text = store.SettingsPath;

        // SelectedIndex is -1 when nothing is selected, so every index is clamped to 0 before use.
        // Provider closures run first, then the shared fields. All writes go into the object
        // passed in, which Close then returns as the dialog result.
        SaveButton.Click += (_, _) =>
        {
            settings.ActiveProvider = AiProvider.All[Math.Max(0, ActiveBox.SelectedIndex)].Id;
            foreach (var apply in _apply) apply();
            settings.IncludeSystemProfile = ProfileCheck.IsChecked == true;
            settings.ApprovalMode = (ApprovalMode)Math.Max(0, ApprovalBox.SelectedIndex);
            settings.EnterSends = EnterSendsCheck.IsChecked == true;
            settings.RenderMarkdown = MarkdownCheck.IsChecked == true;
            // A cleared numeric box has a null Value, which is saved as 14.
            settings.FontSize = (double)(FontSizeBox.Value ?? 14);
            settings.Theme = Themes[Math.Max(0, ThemeBox.SelectedIndex)];
            settings.Privacy.Mode = (MaskingMode)Math.Max(0, MaskBox.SelectedIndex);
            Close(settings);
        };
        CancelButton.Click += (_, _) => Close(null);
        // Escape behaves exactly like Cancel.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(null); };
        // Hooking Closed covers every way the window can close, including the title bar, not just
        // the two buttons.
        Closed += (_, _) => _closing.Cancel();
    }

    /// <summary>
    /// Builds one provider's card: a header spanning both columns, then label/control rows. ps is
    /// the per-provider settings object; the Save closures capture it and write into it.
    /// </summary>
    private Control BuildSection(AppSettings settings, ProviderDescriptor d)
    {
        var ps = settings.ForProvider(d.Id);
        var grid = new Grid { ColumnDefinitions = new("110,*"), RowSpacing = 8, ColumnSpacing = 10 };
        // Each call appends an Auto row and puts the label in column 0 and the control in column 1
        // of that new row. The header already holds row 0, so the first call uses row 1.
        void Row(string label, Control c)
        {
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var t = new TextBlock { Text = label, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            Grid.SetRow(t, r); Grid.SetRow(c, r); Grid.SetColumn(c, 1);
            grid.Children.Add(t); grid.Children.Add(c);
        }

        var header = new DockPanel();
        // The link text depends on whether the provider needs a key; either way it opens d.KeyUrl.
        var link = new HyperlinkButton { Content = d.RequiresApiKey ? "Get a key" : "Download" };
        link.Click += (_, _) => Dialogs.ShellOpen(d.KeyUrl);
        DockPanel.SetDock(link, Dock.Right);
        header.Children.Add(link);
        header.Children.Add(new TextBlock { Text = d.DisplayName, FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        Grid.SetColumnSpan(header, 2);
        // The header gets no Grid.Row, so it sits in row 0; adding the row by hand here keeps
        // later Row indices in step.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.Children.Add(header);

        if (d.RequiresApiKey)
        {
            // A missing key shows an empty box. Save passes the box's text even if it was cleared.
            var key = new TextBox { PasswordChar = '•', Text = SettingsStore.GetApiKey(settings, d.Id) ?? "", Watermark = "Paste your API key here" };
            Row("API key", key);
            _apply.Add(() => SettingsStore.SetApiKey(settings, d.Id, key.Text));
        }

        var model = new ComboBox
        {
            IsEditable = true, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            ItemsSource = ps.CustomModels.Concat(d.SuggestedModels).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        };
        model.Text = ps.Model;
        Row("Model", model);
        // Blank text leaves the stored model unchanged; otherwise the text is trimmed, so " m1 "
        // saves as "m1".
        _apply.Add(() => { if (!string.IsNullOrWhiteSpace(model.Text)) ps.Model = model.Text.Trim(); });

        // Only the provider with id "ollama" gets an endpoint field and a connection check.
        if (d.Id == "ollama")
        {
            var endpoint = new TextBox { Text = ps.Endpoint, Watermark = "http://localhost:11434" };
            Row("Endpoint", endpoint);
            // Unlike the model field, a blank endpoint is saved as an empty string.
            _apply.Add(() => ps.Endpoint = endpoint.Text?.Trim() ?? "");

            var check = new Button { Content = "Check connection" };
            var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8, IsVisible = false };
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(check);
            panel.Children.Add(result);
            // An empty label puts the button and result text in column 1, under the endpoint box.
            Row("", panel);
            // Checks the current, unsaved endpoint and model text. The button stays disabled while
            // the check runs, and finally re-enables it even on failure. Any exception, including
            // cancellation from _closing, is shown as "Connection failed".
            check.Click += async (_, _) =>
            {
                var m = model.Text?.Trim() ?? "";
                check.IsEnabled = false;
                result.Text = "Checking…";
                result.IsVisible = true;
                try
                {
                    var (models, tools) = await OllamaClient.CheckConnectionAsync(endpoint.Text?.Trim() ?? "", m, _closing.Token);
                    // models lists the installed models. tools is null when the typed model is not
                    // installed, otherwise whether it supports tools. The result text is two
                    // lines: an installation summary, then a line about tools.
                    result.Text = (models.Count == 0
                        ? "Connected, but no models are installed (ollama pull <model>)."
                        : "Connected. Installed models: " + string.Join(", ", models) + ".") + "\n" + tools switch
                    {
                        null => $"'{m}' is not installed — run: ollama pull {m}",
                        true => $"'{m}' supports tools: commands run directly.",
                        false => $"'{m}' does not support tools: commands then run via ```run blocks.",
                    };
                }
                catch (Exception ex) { result.Text = "Connection failed: " + ex.Message; }
                finally { check.IsEnabled = true; }
            };
        }

        // The card border wraps the whole grid.
        return new Border
        {
            Child = grid, Padding = new Thickness(12), CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.Parse("#30808080")),
        };
    }
}
