/*
 * Runs the main chat window: at startup it loads settings, lets command-line options override
 * them, detects the system and connects a ChatSession to the UI through the nested UiObserver and
 * the AskApprovalAsync callback. Sent messages, diagnostics and commands the user runs all go
 * through RunGuardedAsync. While that runs, _cts is non-null, and most other actions check it
 * first and back out. Provider, model, approval and masking changes are saved and pushed into the
 * session by SaveAndApply. The picklists and menus are then rebuilt from settings under the
 * _updatingUi guard, so their own change events do not loop back. Session events can arrive on any
 * thread and are moved to the UI thread, where they become bubbles appended to ChatPanel.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AiOsController.Core.Chat;
using AiOsController.Core.Config;
using AiOsController.Core.Logging;
using AiOsController.Core.Platform;
using AiOsController.Core.Privacy;
using AiOsController.Core.Providers;

namespace AiOsController.Desktop.Views;

public partial class MainWindow : Window
{
    // ---------------------------------------------------------------- main chat area colors
    private static readonly Avalonia.Media.IBrush UserBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#2E3B82F6"));
    /// <summary>
    /// As with UserBrush above, each color string is in #AARRGGBB form, so the leading byte is
    /// alpha and every bubble background is a translucent tint rather than a solid fill.
    /// </summary>
    private static readonly Avalonia.Media.IBrush AssistantBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#16808080"));
    private static readonly Avalonia.Media.IBrush CommandBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#26F59E0B"));
    private static readonly Avalonia.Media.IBrush CodeBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#22808080"));
    private static readonly Avalonia.Media.IBrush ErrorBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#33EF4444"));
    private static readonly Avalonia.Media.IBrush InfoBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1A10B981"));
    private static readonly Avalonia.Media.IBrush WarnBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#26F97316"));

    /// <summary>
    /// Fence languages that get a Run button in CodeBlock. Matching ignores case, so "PowerShell"
    /// matches "powershell". The empty string is included so that a bare ``` fence with no language
    /// tag also counts as a shell command.
    /// </summary>
    private static readonly HashSet<string> ShellLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "bash", "sh", "shell", "zsh", "console", "terminal",
        "powershell", "ps", "ps1", "pwsh", "cmd", "bat", "batch",
    };

    /// <summary>
    /// Sentinel entry that RefreshModelBox always appends last to the model list. Selecting it
    /// opens the custom-model dialog; it is never stored as a model name.
    /// </summary>
    private const string OtherModelItem = "Other model…";

    private readonly SettingsStore _store;
    /// <summary>
    /// Not readonly because OpenSettingsAsync replaces the whole object with the dialog result,
    /// which SaveAndApply then pushes into the store and the session.
    /// </summary>
    private AppSettings _settings;
    private readonly SystemProfile _profile;
    private readonly ChatLogger _logger;
    private readonly ChatSession _session;

    /// <summary>
    /// Non-null only while RunGuardedAsync is running a task, so it doubles as the busy flag.
    /// SendAsync, NewChat, SwitchProvider, OpenSettingsAsync and others test it before acting, and
    /// Stop and OnClosing cancel through it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set while code changes picklist selections itself, so the SelectionChanged handlers return
    /// early instead of treating the change as a user choice and saving settings again.
    /// </summary>
    private bool _updatingUi;
    /// <summary>
    /// True while a command typed by the user or taken from a code block runs, so AddCommandBubble
    /// titles the bubble "You ran" instead of one of the approval labels.
    /// </summary>
    private bool _manualRun;
    /// <summary>
    /// Text of the most recent assistant reply, set by UiObserver.AssistantText and read by Edit ▸
    /// Copy last. NewChat clears it, so copying then does nothing.
    /// </summary>
    private string? _lastAnswer;

    // ---------------------------------------------------------------- input history (Ctrl+↑/↓)
    private readonly List<string> _inputHistory = new();
    /// <summary>
    /// -1 means the user is not browsing history. Otherwise it indexes _inputHistory, where the
    /// value Count stands for the empty slot after the newest entry.
    /// </summary>
    private int _historyIndex = -1;

    // Models fetched from the provider (key = provider id)
    private readonly Dictionary<string, List<string>> _fetchedModels = new();

    public MainWindow()
    {
        InitializeComponent();

        // Options are applied after the stored settings load, so command-line values win for this
        // run. The NoSave option turns off writes through SaveEnabled.
        var args = CommandLineOptions.Parse(Program.Args);
        _store = new SettingsStore(args.DataDir) { SaveEnabled = !args.NoSave };
        _settings = _store.Load();
        args.ApplyTo(_settings);

        _profile = SystemProfile.Detect();
        _logger = new ChatLogger(_store.LogDirectory);

        // The session reports events back through UiObserver and calls AskApprovalAsync when a
        // command needs the user's decision. Both are assigned in the initializer, before Reset is
        // called.
        _session = new ChatSession(_settings, _profile, _logger)
        {
            Observer = new UiObserver(this),
            ApprovalHandler = AskApprovalAsync,
        };
        _session.Reset();

        Title = "AI OS Controller — " + _profile.OsName;

        // The session already exists here, which matters because ApplyAppearance reads the
        // session's shell name for the input hint and BuildMenus reads its diagnostics. The
        // picklists are filled before WireEvents attaches the SelectionChanged handlers, so their
        // initial selections cannot trigger a provider or model switch.
        ApplyAppearance();
        BuildPicklists();
        BuildMenus();
        WireEvents();
        UpdateStatusBar();

        // The welcome notices and a possible settings dialog wait until the window has actually
        // opened, so the dialog has a shown owner window.
        Opened += async (_, _) => await OnOpenedAsync();
        Closing += OnClosing;
    }

    /// <summary>
    /// Shows the welcome summary (OS, edition, shell, elevation, provider, model, privacy), then
    /// any settings load error, and focuses the input. If the active provider requires an API key
    /// and none is stored, it finishes by opening the settings dialog.
    /// </summary>
    private async Task OnOpenedAsync()
    {
        AddNotice(
            "Detected system: " + _profile.OsName + (_profile.OsEdition != null ? " (" + _profile.OsEdition + ")" : "") + "\n" +
            $"Shell: {_session.Shell.LanguageName} · {(_profile.IsElevated ? "running as administrator/root" : "running as normal user")}\n" +
            $"AI: {_session.ProviderDisplayName} · {_session.ModelName}\n" +
            "Privacy: " + PrivacySummary() + "\n\n" +
            "Ask a question below, pick a quick prompt, or run a check from the Diagnostics menu.",
            InfoBrush, "Welcome");

        // LastError is filled by the store when loading fails or is only partly successful, and is
        // shown as its own error notice.
        if (_store.LastError != null)
        {
            AddNotice(_store.LastError, ErrorBrush, "Settings");
        }

        InputBox.Focus();

        if (NeedsApiKey(_settings.ActiveProvider))
        {
            AddNotice(
                $"No API key set for {_session.ProviderDisplayName} yet. The settings window opens so you can add one.",
                WarnBrush, "Setup");
            await OpenSettingsAsync();
        }
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Cancelling the running task lets the session stop its request or command before the
        // window goes; the close itself is still recorded in the log.
        _cts?.Cancel();
        _logger.Write("SYSTEM", "App closed.");
    }

    // ================================================================= picklists and menus

    private void BuildPicklists()
    {
        // The guard is cleared in a finally so that an exception while filling the lists cannot
        // leave every SelectionChanged handler disabled.
        _updatingUi = true;
        try
        {
            ProviderBox.ItemsSource = AiProvider.All.Select(p => p.DisplayName).ToList();
            var providers = AiProvider.All.ToList();
            // FindIndex gives -1 when the stored provider id is not in AiProvider.All. Math.Max
            // then shows the first provider, but only in the picklist; the settings keep the
            // unknown id.
            ProviderBox.SelectedIndex = Math.Max(0, providers.FindIndex(p => p.Id == _settings.ActiveProvider));

            ApprovalBox.ItemsSource = SettingsWindow.ApprovalLabels;
            // The enum value is used directly as the index into ApprovalLabels, so the label order
            // must match the ApprovalMode order. The approval and masking submenus in BuildMenus
            // rely on the same match.
            ApprovalBox.SelectedIndex = (int)_settings.ApprovalMode;

            QuickPromptBox.ItemsSource = QuickPrompts();
            QuickPromptBox.SelectedIndex = -1;
        }
        finally { _updatingUi = false; }

        // Called after the guard is released: RefreshModelBox sets and clears the guard itself, so
        // calling it inside the try would clear the guard before this block ended.
        RefreshModelBox();
    }

    /// <summary>
    /// Merges in this order: current model, the user's custom models, the provider's suggested
    /// models, then any list fetched with ⟳. Blanks are dropped, duplicates that differ only in
    /// case keep their first occurrence, and the sentinel goes last. Example: model "a", custom
    /// ["A","b"], suggested ["b","c"] gives ["a","b","c", OtherModelItem]. If ps.Model is blank it
    /// is filtered out, and index 0 is whatever entry remains first.
    /// </summary>
    private void RefreshModelBox()
    {
        var providerId = _settings.ActiveProvider;
        var ps = _settings.ForProvider(providerId);

        var models = new List<string> { ps.Model };
        models.AddRange(ps.CustomModels);
        models.AddRange(AiProvider.Describe(providerId).SuggestedModels);
        if (_fetchedModels.TryGetValue(providerId, out var fetched))
            models.AddRange(fetched);

        models = models
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        models.Add(OtherModelItem);

        _updatingUi = true;
        try
        {
            ModelBox.ItemsSource = models;
            ModelBox.SelectedIndex = 0; // ps.Model is always first
        }
        finally { _updatingUi = false; }
    }

    /// <summary>
    /// Ten general prompts, then extras for the detected OS. IsWindows is checked before Family,
    /// and other families get no extras.
    /// </summary>
    private List<string> QuickPrompts()
    {
        var prompts = new List<string>
        {
            "Why is my computer slow right now? Investigate and explain.",
            "Check free disk space and tell me what uses the most space.",
            "Are there errors in the system logs from today? Summarise them and tell me which matter.",
            "Which programs are listening on network ports?",
            "Check my internet connection and DNS, and tell me if anything is wrong.",
            "Are there updates pending for this system?",
            "Check the health of my disks / SSD.",
            "What starts automatically at boot or login?",
            "Give me an overview of this machine's hardware.",
            "Which processes use the most memory, and is that normal?",
        };

        if (_profile.IsWindows)
        {
            prompts.Add("Check Windows Defender status and recent detections.");
            prompts.Add("Are there devices with driver problems in Device Manager?");
        }
        else if (_profile.Family == OsFamily.Linux)
        {
            prompts.Add("Are there failed systemd services? Explain why they failed.");
            prompts.Add("Check whether the firewall is active and what it allows.");
        }
        else if (_profile.Family == OsFamily.MacOs)
        {
            prompts.Add("Check battery health and what drains the battery.");
        }

        return prompts;
    }

    /// <summary>
    /// Rebuilds the provider, approval, masking and diagnostics submenus from scratch, so it must
    /// run again after any of those settings change. The current choice is prefixed with "●" and
    /// the other items are padded with spaces so the labels line up.
    /// </summary>
    private void BuildMenus()
    {
        // AI menu — provider submenu
        MenuProvider.Items.Clear();
        foreach (var p in AiProvider.All)
        {
            // Each foreach iteration has its own p, so every click handler switches to the
            // provider it was created for.
            var item = new MenuItem { Header = (p.Id == _settings.ActiveProvider ? "●  " : "     ") + p.DisplayName };
            item.Click += (_, _) => SwitchProvider(p.Id);
            MenuProvider.Items.Add(item);
        }

        // Approval submenu
        MenuApproval.Items.Clear();
        for (int i = 0; i < SettingsWindow.ApprovalLabels.Length; i++)
        {
            // The for-loop variable is shared by all iterations. Without this copy, every click
            // handler would see i after the loop ended (the label count) rather than its own
            // index.
            int mode = i;
            var item = new MenuItem { Header = ((int)_settings.ApprovalMode == i ? "●  " : "     ") + SettingsWindow.ApprovalLabels[i] };
            item.Click += (_, _) => SetApprovalMode((ApprovalMode)mode);
            MenuApproval.Items.Add(item);
        }

        // Privacy menu — masking modes
        MenuMaskMode.Items.Clear();
        for (int i = 0; i < SettingsWindow.MaskModeLabels.Length; i++)
        {
            // Same per-iteration copy as in the approval submenu, here cast to MaskingMode.
            int mode = i;
            var item = new MenuItem { Header = ((int)_settings.Privacy.Mode == i ? "●  " : "     ") + SettingsWindow.MaskModeLabels[i] };
            item.Click += (_, _) => SetMaskMode((MaskingMode)mode);
            MenuMaskMode.Items.Add(item);
        }

        // Diagnostics menu
        MenuDiagnostics.Items.Clear();
        var scripts = _session.Diagnostics;
        // With no scripts, a disabled item explains this. The separator and the "Run a command
        // myself…" entry are still added below it.
        if (scripts.Count == 0)
        {
            MenuDiagnostics.Items.Add(new MenuItem { Header = "No built-in diagnostics for " + _session.Shell.LanguageName + " on this OS — just ask the AI", IsEnabled = false });
        }
        foreach (var s in scripts)
        {
            // Scripts that change the system are marked in the menu, and RunDiagnosticAsync asks
            // for confirmation before running them.
            var item = new MenuItem { Header = s.Title + (s.ChangesSystem ? "   ⚠ changes system" : "") };
            ToolTip.SetTip(item, s.Description);
            item.Click += async (_, _) => await RunDiagnosticAsync(s);
            MenuDiagnostics.Items.Add(item);
        }
        MenuDiagnostics.Items.Add(new Separator());
        var runMine = new MenuItem { Header = "Run a command myself…" };
        // Only switches the input into direct-command mode. Nothing runs until the user types a
        // command and sends it.
        runMine.Click += (_, _) =>
        {
            DirectCommandCheck.IsChecked = true;
            UpdateInputHints();
            InputBox.Focus();
        };
        MenuDiagnostics.Items.Add(runMine);

        // Only show restart-as-admin when it would do something
        MenuRestartAdmin.IsVisible = OperatingSystem.IsWindows() && !_profile.IsElevated;
    }

    private void WireEvents()
    {
        // File / Edit
        MenuNewChat.Click += (_, _) => NewChat();
        // Plain export; the masked variant is under the Privacy menu and Ctrl+S also exports
        // unmasked.
        MenuExport.Click += async (_, _) => await ExportAsync(masked: false);
        MenuOpenLogs.Click += (_, _) => Dialogs.ShellOpen(_store.LogDirectory);
        // CurrentPath can be null, in which case the menu item does nothing.
        MenuOpenCurrentLog.Click += (_, _) => { if (_logger.CurrentPath != null) Dialogs.ShellOpen(_logger.CurrentPath); };
        MenuOpenSettingsFolder.Click += (_, _) => Dialogs.ShellOpen(_store.DataDirectory);
        MenuRestartAdmin.Click += async (_, _) => await RestartAsAdminAsync();
        MenuExit.Click += (_, _) => Close();
        MenuCopyLast.Click += async (_, _) => await CopyAsync(_lastAnswer ?? "");
        MenuCopyAll.Click += async (_, _) => await CopyAsync(_session.ExportMarkdown());
        MenuClearInput.Click += (_, _) => { InputBox.Text = ""; InputBox.Focus(); };

        // AI menu
        MenuRefreshModels.Click += async (_, _) => await RefreshModelsAsync();
        MenuCustomModel.Click += async (_, _) => await AskCustomModelAsync();
        MenuTest.Click += async (_, _) => await TestConnectionAsync();
        MenuShowPrompt.Click += async (_, _) => await Dialogs.MessageAsync(this, "System prompt sent to the AI", _session.BuildSystemPrompt(), mono: true);
        MenuSettings.Click += async (_, _) => await OpenSettingsAsync();

        // Privacy menu
        MenuShowMasked.Click += async (_, _) => await ShowMaskedValuesAsync();
        MenuPreviewMask.Click += async (_, _) => await PreviewMaskAsync();
        MenuShowPromptSent.Click += async (_, _) => await Dialogs.MessageAsync(this,
            _session.IsMaskingActive ? "System prompt as sent (masked)" : "System prompt as sent (masking not active)",
            _session.BuildSystemPromptAsSent(), mono: true);
        MenuExportMasked.Click += async (_, _) => await ExportAsync(masked: true);
        MenuCopyMasked.Click += async (_, _) => await CopyAsync(_session.ExportMarkdown(masked: true));
        // Opens the settings dialog at tab index 2 instead of the first tab.
        MenuPrivacySettings.Click += async (_, _) => await OpenSettingsAsync(tab: 2);
        // Clicking the privacy text in the status bar opens the same list of hidden values as the
        // Privacy menu.
        PrivacyText.PointerPressed += async (_, _) => await ShowMaskedValuesAsync();

        // Help
        MenuSysInfo.Click += async (_, _) => await ShowSystemInfoAsync();
        MenuTips.Click += async (_, _) => await ShowTipsAsync();
        MenuAbout.Click += async (_, _) => await Dialogs.MessageAsync(this, "About",
            "AI OS Controller 6.1\n\n" +
            "Cross-platform system assistant (Windows, Linux, macOS) for Google Gemini, Anthropic Claude and local models via Ollama.\n" +
            "Runtime: " + _profile.RuntimeVersion + "\n\n" +
            "The AI can only run commands you allow. Always read a command before you approve it.");

        // Status bar pickers
        ProviderBox.SelectionChanged += (_, _) =>
        {
            // The selected index maps back to AiProvider.All by position, which works because
            // ItemsSource was built from that same sequence in the same order.
            if (_updatingUi || ProviderBox.SelectedIndex < 0) return;
            var providers = AiProvider.All.ToList();
            SwitchProvider(providers[ProviderBox.SelectedIndex].Id);
        };
        ModelBox.SelectionChanged += async (_, _) =>
        {
            // Choosing the sentinel opens the dialog. AskCustomModelAsync ends with
            // RefreshModelBox, so the sentinel does not stay selected even when the dialog is
            // cancelled.
            if (_updatingUi || ModelBox.SelectedItem is not string model) return;
            if (model == OtherModelItem) await AskCustomModelAsync();
            else SetModel(model);
        };
        ApprovalBox.SelectionChanged += (_, _) =>
        {
            if (_updatingUi || ApprovalBox.SelectedIndex < 0) return;
            SetApprovalMode((ApprovalMode)ApprovalBox.SelectedIndex);
        };
        RefreshModelsButton.Click += async (_, _) => await RefreshModelsAsync();
        SettingsButton.Click += async (_, _) => await OpenSettingsAsync();

        // Quick prompts
        QuickPromptBox.SelectionChanged += (_, _) =>
        {
            // A quick prompt turns off direct-command mode and fills the input box without
            // sending, so the user can edit it first.
            if (_updatingUi || QuickPromptBox.SelectedItem is not string prompt) return;
            DirectCommandCheck.IsChecked = false;
            UpdateInputHints();
            InputBox.Text = prompt;
            InputBox.CaretIndex = prompt.Length;
            InputBox.Focus();
            // The reset is posted so that it runs after this SelectionChanged handler finishes,
            // and it is done under the guard so the handler ignores it. The box returns to empty,
            // so the same prompt can be chosen again.
            Dispatcher.UIThread.Post(() => { _updatingUi = true; QuickPromptBox.SelectedIndex = -1; _updatingUi = false; });
        };
        DirectCommandCheck.Click += (_, _) => UpdateInputHints();

        // Send / stop
        SendButton.Click += async (_, _) => await SendAsync();
        StopButton.Click += (_, _) => Stop();
        InputBox.TextChanged += (_, _) => UpdateCharCount();

        // Tunnel routing runs these handlers before the TextBox handles the key, so marking Enter
        // or Ctrl+Up as handled stops the TextBox from inserting a line break or moving the caret.
        InputBox.AddHandler(InputElement.KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);

        UpdateInputHints();
        UpdateCharCount();
    }

    private async void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Meta is accepted with Control, so Cmd works the same as Ctrl on macOS.
        bool ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        bool shift = (e.KeyModifiers & KeyModifiers.Shift) != 0;

        if (e.Key == Key.Enter)
        {
            // Ctrl+Enter sends in every mode. Plain Enter sends only when EnterSends is on and
            // Shift is not held. For example, with EnterSends off, Enter alone is left unhandled
            // for the TextBox.
            bool sends = ctrl || (_settings.EnterSends && !shift);
            if (sends)
            {
                e.Handled = true;
                await SendAsync();
            }
            // Every Enter press returns here, whether it sent or not, so it never reaches the
            // history code below.
            return;
        }

        // Ctrl+Up / Ctrl+Down: previous / next user message
        if (ctrl && (e.Key == Key.Up || e.Key == Key.Down) && _inputHistory.Count > 0)
        {
            e.Handled = true;
            // Example with three entries: from -1 the index starts at 3, Up moves to 2 (the
            // newest), and Up again moves to 1. Down from 2 goes to 3, which shows an empty box.
            // The clamp keeps Up at the oldest entry on 0.
            if (_historyIndex < 0) _historyIndex = _inputHistory.Count;
            _historyIndex += e.Key == Key.Up ? -1 : 1;
            _historyIndex = Math.Clamp(_historyIndex, 0, _inputHistory.Count);
            InputBox.Text = _historyIndex < _inputHistory.Count ? _inputHistory[_historyIndex] : "";
            InputBox.CaretIndex = InputBox.Text?.Length ?? 0;
        }
    }

    private async void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        bool ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;

        // Window-wide shortcuts. Escape is only marked handled while a task runs, so otherwise it
        // passes on to other controls.
        switch (e.Key)
        {
            case Key.Escape:
                if (_cts != null) { e.Handled = true; Stop(); }
                break;
            case Key.N when ctrl:
                e.Handled = true; NewChat();
                break;
            case Key.S when ctrl:
                e.Handled = true; await ExportAsync();
                break;
            case Key.OemComma when ctrl:
                e.Handled = true; await OpenSettingsAsync();
                break;
            case Key.F5:
                e.Handled = true; await RefreshModelsAsync();
                break;
            case Key.F1:
                e.Handled = true; await ShowTipsAsync();
                break;
        }
    }

    // ================================================================= send / stop

    private async Task SendAsync()
    {
        // Nothing happens while a task is running or when the trimmed input is empty. Otherwise
        // the text is added to history and the browse position reset before sending, in both
        // modes.
        if (_cts != null) return;
        var text = InputBox.Text?.Trim() ?? "";
        if (text.Length == 0) return;

        _inputHistory.Add(text);
        _historyIndex = -1;
        InputBox.Text = "";

        // In direct mode no user bubble is added. The session reports the command through the
        // observer, and because _manualRun is set, the command bubble reads "You ran".
        if (DirectCommandCheck.IsChecked == true)
        {
            // Run what the user typed themselves; give the output to the AI afterwards.
            _manualRun = true;
            try
            {
                await RunGuardedAsync(ct => _session.RunManualCommandAsync(text, ct));
            }
            finally { _manualRun = false; }
            return;
        }

        // The user bubble is appended before the request starts, so it appears above the answer.
        AddUserBubble(text);
        await RunGuardedAsync(ct => _session.SendUserMessageAsync(text, ct));
    }

    /// <summary>Runs one task (send / diagnostic) while keeping the UI consistent.</summary>
    private async Task RunGuardedAsync(Func<CancellationToken, Task> action)
    {
        // Callers check _cts before getting here, so only one task runs at a time. Cancelling the
        // token shows "Stopped."; any other exception is shown briefly, with its full text going
        // to the log.
        _cts = new CancellationTokenSource();
        SetBusyUi(true);
        try
        {
            await action(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            AddNotice("Stopped.", InfoBrush);
        }
        catch (Exception ex)
        {
            AddNotice("Unexpected error: " + ex.Message, ErrorBrush, "Error");
            _logger.Write("ERROR", ex.ToString());
        }
        finally
        {
            // The source is disposed and set to null in the finally, so Stop and OnClosing find
            // null afterwards and the next task can start.
            _cts.Dispose();
            _cts = null;
            SetBusyUi(false);
            StatusText.Text = "Ready";
            InputBox.Focus();
        }
    }

    /// <summary>
    /// Only requests cancellation. The cleanup and the "Stopped." notice come from RunGuardedAsync
    /// once the running task reacts to the token.
    /// </summary>
    private void Stop()
    {
        if (_cts == null) return;
        _cts.Cancel();
        StatusText.Text = "Stopping…";
    }

    /// <summary>
    /// Disables the controls that would change provider or model, open settings or start another
    /// task. The input box, the approval picker and the Privacy and Edit menus stay usable while
    /// busy.
    /// </summary>
    private void SetBusyUi(bool busy)
    {
        SendButton.IsEnabled = !busy;
        StopButton.IsEnabled = busy;
        BusyBar.IsVisible = busy;
        ProviderBox.IsEnabled = !busy;
        ModelBox.IsEnabled = !busy;
        RefreshModelsButton.IsEnabled = !busy;
        MenuDiagnostics.IsEnabled = !busy;
        MenuAi.IsEnabled = !busy;
        SettingsButton.IsEnabled = !busy;
    }

    // ================================================================= chat actions

    private void NewChat()
    {
        // While busy, the chat is left alone and a warning is shown. Otherwise the session is
        // reset and the bubbles and last answer are cleared; the Ctrl+↑/↓ input history is kept.
        if (_cts != null) { AddNotice("Stop the current answer first (Esc).", WarnBrush); return; }
        _session.Reset();
        ChatPanel.Children.Clear();
        _lastAnswer = null;
        AddNotice("New chat started. Log file: " + _logger.CurrentPath, InfoBrush);
        InputBox.Focus();
    }

    private void SwitchProvider(string providerId)
    {
        if (_cts != null) return;
        // Choosing the current provider again, for example from the menu, saves nothing and only
        // resyncs the picklists.
        if (_settings.ActiveProvider == providerId) { SyncPicklistsWithSettings(); return; }

        _settings.ActiveProvider = providerId;
        // Settings are applied before the notice is built, so _session.ModelName and
        // IsProviderLocal already describe the new provider.
        SaveAndApply();
        SyncPicklistsWithSettings();
        BuildMenus();

        var descriptor = AiProvider.Describe(providerId);
        // Only mentioned when earlier messages exist, since an empty chat has nothing to carry
        // over.
        var note = _session.History.Count > 0
            ? " The conversation continues: earlier messages are passed along as text."
            : "";
        var local = _session.IsProviderLocal ? " Runs on your own computer/network — your data stays local." : "";
        AddNotice($"Switched to {descriptor.DisplayName} ({_session.ModelName}).{local}{note}\nPrivacy: " + PrivacySummary(), InfoBrush);

        if (NeedsApiKey(providerId))
        {
            AddNotice($"No API key for {descriptor.DisplayName} yet — open ⚙ Settings to add one (get a key at {descriptor.KeyUrl}).", WarnBrush, "Setup");
        }
        // Matched by the literal provider id, so renaming that id would silently drop this tip.
        if (providerId == "ollama")
        {
            AddNotice("Tip: Settings ▸ AI providers ▸ Ollama ▸ 'Check connection' shows your installed models and whether the model supports tools.", InfoBrush);
        }
    }

    /// <summary>
    /// The new name is compared with the stored model before any "models/" is removed, then stored
    /// without it; for example "models/x" is saved as "x". RefreshModelBox then lists the new model
    /// first.
    /// </summary>
    private void SetModel(string model)
    {
        var ps = _settings.ForProvider(_settings.ActiveProvider);
        if (ps.Model == model) return;
        ps.Model = model.Replace("models/", "");
        SaveAndApply();
        RefreshModelBox();
        AddNotice("Model set to " + ps.Model + ".", InfoBrush);
    }

    private async Task AskCustomModelAsync()
    {
        var ps = _settings.ForProvider(_settings.ActiveProvider);
        // The dialog is prefilled with the current model. A blank or cancelled entry changes
        // nothing except the final list refresh.
        var entered = await Dialogs.InputAsync(this, "Use another model",
            $"Type the exact model name for {_session.ProviderDisplayName} (tip: use ⟳ to fetch the list of models your key supports):", ps.Model);
        if (!string.IsNullOrWhiteSpace(entered))
        {
            entered = entered.Replace("models/", "").Trim();
            // A new name is added to the front of CustomModels only if it is neither already there
            // (any case) nor one of the suggested models (exact match), so repeated entries do not
            // pile up.
            if (!ps.CustomModels.Contains(entered, StringComparer.OrdinalIgnoreCase)
                && !AiProvider.Describe(_settings.ActiveProvider).SuggestedModels.Contains(entered))
            {
                ps.CustomModels.Insert(0, entered);
            }
            ps.Model = entered;
            SaveAndApply();
            AddNotice("Model set to " + entered + ".", InfoBrush);
        }
        // Runs on every path so that the sentinel selection from the picklist is replaced by the
        // current model.
        RefreshModelBox();
    }

    private void SetApprovalMode(ApprovalMode mode)
    {
        // Re-selecting the current mode returns early, which also avoids a repeated notice when
        // the menu and picklist sync each other.
        if (_settings.ApprovalMode == mode) return;
        _settings.ApprovalMode = mode;
        SaveAndApply();
        SyncPicklistsWithSettings();
        BuildMenus();
        AddNotice("Command approval: " + SettingsWindow.ApprovalLabels[(int)mode] +
                  (mode == ApprovalMode.AskForRiskyCommands ? ". Risky commands will still ask." : "."), InfoBrush);
    }

    /// <summary>
    /// Sets both picklists from settings under the guard, so no SelectionChanged handler saves
    /// again, then rebuilds the model list for the active provider.
    /// </summary>
    private void SyncPicklistsWithSettings()
    {
        _updatingUi = true;
        try
        {
            var providers = AiProvider.All.ToList();
            ProviderBox.SelectedIndex = Math.Max(0, providers.FindIndex(p => p.Id == _settings.ActiveProvider));
            ApprovalBox.SelectedIndex = (int)_settings.ApprovalMode;
        }
        finally { _updatingUi = false; }
        RefreshModelBox();
    }

    /// <summary>Persists settings and pushes changes into the running session.</summary>
    private void SaveAndApply()
    {
        // Saved first, then applied to the session, then the status bar updated. A save error
        // replaces the status text rather than adding a chat notice.
        _store.Save(_settings);
        _session.ApplySettings(_settings);
        UpdateStatusBar();
        if (_store.LastError != null) StatusText.Text = _store.LastError;
    }

    private async Task OpenSettingsAsync(int tab = 0)
    {
        // The dialog edits a clone, so cancelling (null result) leaves _settings untouched. On OK
        // the returned object replaces _settings entirely, and appearance, picklists and menus are
        // refreshed from it.
        if (_cts != null) return;
        var window = new SettingsWindow(_settings.Clone(), _profile, _store, tab);
        var result = await window.ShowDialog<AppSettings?>(this);
        if (result == null) return;

        _settings = result;
        SaveAndApply();
        ApplyAppearance();
        SyncPicklistsWithSettings();
        BuildMenus();
        AddNotice($"Settings saved. AI: {_session.ProviderDisplayName} · {_session.ModelName} · shell: {_session.Shell.LanguageName}.", InfoBrush);
    }

    private async Task RunDiagnosticAsync(DiagnosticScript script)
    {
        if (_cts != null) return;

        // Scripts that change the system need an explicit "Run it"; read-only scripts start
        // straight away.
        if (script.ChangesSystem)
        {
            var ok = await Dialogs.ConfirmAsync(this, "Change the system?",
                $"\"{script.Title}\" changes your system:\n{script.Description}\n\nRun it now?",
                "Run it", "Cancel");
            if (!ok) return;
        }

        AddNotice($"Running diagnostic: {script.Title}… The output is then sent to {_session.ProviderDisplayName} for analysis.", InfoBrush);
        await RunGuardedAsync(ct => _session.RunDiagnosticAsync(script, ct));
    }

    /// <summary>
    /// Not run through RunGuardedAsync: it uses its own 30-second token, so Esc does not cancel it
    /// and _cts stays null. A timeout or provider error ends up as the error notice below.
    /// </summary>
    private async Task RefreshModelsAsync()
    {
        if (_cts != null) return;
        RefreshModelsButton.IsEnabled = false;
        StatusText.Text = "Fetching model list…";
        // The provider is taken before the fetch, as the picker may switch it while it runs.
        var provider = _settings.ActiveProvider;
        var providerName = _session.ProviderDisplayName;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var models = await _session.ListModelsAsync(cts.Token);
            // Stored under the provider id read before the await, and merged into the list by
            // RefreshModelBox for that provider only.
            _fetchedModels[provider] = models.ToList();
            RefreshModelBox();
            AddNotice($"{models.Count} models available for your {providerName} key. Pick one in the Model list.", InfoBrush);
        }
        catch (Exception ex)
        {
            AddNotice("Could not fetch models: " + ex.Message, ErrorBrush, "Error");
        }
        finally
        {
            RefreshModelsButton.IsEnabled = true;
            StatusText.Text = "Ready";
        }
    }

    /// <summary>
    /// Like the model refresh, this bypasses RunGuardedAsync and uses a 60-second timeout, showing
    /// only the busy bar while it waits.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        if (_cts != null) return;
        StatusText.Text = "Testing connection…";
        BusyBar.IsVisible = true;
        // Named before the test, as the picker may switch the provider while it runs.
        var tested = $"{_session.ProviderDisplayName} ({_session.ModelName})";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var reply = await _session.TestConnectionAsync(cts.Token);
            AddNotice($"Connection OK — {tested} answered: {reply}", InfoBrush, "Test");
        }
        catch (Exception ex)
        {
            AddNotice("Connection test failed: " + ex.Message, ErrorBrush, "Test");
        }
        finally
        {
            BusyBar.IsVisible = false;
            StatusText.Text = "Ready";
        }
    }

    private async Task ExportAsync(bool masked = false)
    {
        try
        {
            // The suggested name uses local time in yyyy-MM-dd_HH-mm form, with "_masked" appended
            // for the masked export. A null result means the user cancelled the picker.
            var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = masked ? "Export chat (masked, safe to share)" : "Export chat",
                SuggestedFileName = $"chat_{DateTime.Now:yyyy-MM-dd_HH-mm}{(masked ? "_masked" : "")}.md",
                DefaultExtension = "md",
                FileTypeChoices = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Markdown") { Patterns = new[] { "*.md" } },
                    new Avalonia.Platform.Storage.FilePickerFileType("Text") { Patterns = new[] { "*.txt" } },
                },
            });
            if (file == null) return;

            await using var stream = await file.OpenWriteAsync();
            // UTF8Encoding(false) writes UTF-8 without a byte order mark.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            await writer.WriteAsync(_session.ExportMarkdown(masked));
            AddNotice((masked ? "Chat exported with sensitive values masked: " : "Chat exported: ") + file.Name, InfoBrush);
        }
        catch (Exception ex)
        {
            AddNotice("Export failed: " + ex.Message, ErrorBrush, "Error");
        }
    }

    private async Task RestartAsAdminAsync()
    {
        if (!OperatingSystem.IsWindows()) return;
        var ok = await Dialogs.ConfirmAsync(this, "Restart as Administrator",
            "The app restarts with administrator rights (Windows will ask for confirmation). The current chat is closed; its log is kept.",
            "Restart", "Cancel");
        if (!ok) return;

        try
        {
            // With UseShellExecute and the "runas" verb, Windows starts the program elevated after
            // its own prompt. The same command-line arguments are passed on, and the program name
            // is used as a fallback when ProcessPath is null.
            var startInfo = new ProcessStartInfo(Environment.ProcessPath ?? "AiOsController.exe")
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            foreach (var a in Program.Args) startInfo.ArgumentList.Add(a);
            Process.Start(startInfo);
            // The window closes only after Process.Start returns; if the user declines the Windows
            // prompt, Start throws Win32Exception and the app keeps running.
            Close();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            AddNotice("Restart cancelled.", InfoBrush);
        }
    }

    private async Task ShowSystemInfoAsync()
    {
        var sb = new StringBuilder();
        sb.AppendLine("DETECTED SYSTEM");
        sb.AppendLine(_profile.ToDisplayText());
        sb.AppendLine();
        sb.AppendLine("APP");
        sb.AppendLine($"- Shell used for commands: {_session.Shell.LanguageName} ({_session.Shell.Executable})");
        sb.AppendLine($"- Runtime: {_profile.RuntimeVersion}");
        sb.AppendLine($"- Settings: {_store.SettingsPath}{(_store.IsPortable ? " (portable mode)" : "")}");
        sb.AppendLine($"- Logs: {_store.LogDirectory}");
        sb.AppendLine($"- Current log: {_logger.CurrentPath}");
        sb.AppendLine();
        // The last line depends on IncludeSystemProfile, so the dialog tells the user whether
        // these details reach the AI.
        sb.AppendLine(_settings.IncludeSystemProfile ? "These details are included in the system prompt, so the AI knows which OS and shell it is working with."
                                                     : "Sending system details to the AI is switched OFF in Settings ▸ Prompt & language.");
        await Dialogs.MessageAsync(this, "System information", sb.ToString(), mono: true);
    }

    private async Task ShowTipsAsync()
    {
        // The first keyboard line follows the EnterSends setting, matching how OnInputKeyDown
        // decides what Enter does.
        var sendKey = _settings.EnterSends ? "Enter = send, Shift+Enter = new line" : "Ctrl+Enter = send, Enter = new line";

        var keyText =
            "KEYBOARD\n" +
            "  " + sendKey + "\n" +
            "  Ctrl+Enter          Always sends\n" +
            "  Ctrl+Up / Ctrl+Down Previous / next message you sent\n" +
            "  Esc                 Stop the AI and kill a running command\n" +
            "  Ctrl+N              New chat (new log file)\n" +
            "  Ctrl+S              Export chat as Markdown\n" +
            "  Ctrl+,              Settings\n" +
            "  F5                  Refresh the model list from the provider\n" +
            "  F1                  This help\n" +
            "\n" +
            "TIPS\n" +
            "  • There is no length limit on your question: paste whole error messages or log excerpts.\n" +
            "  • Switch between Gemini and Claude at any time with the AI picklist; the conversation continues.\n" +
            "  • 'Auto-run safe commands' speeds things up; risky commands (delete, format, services, sudo, …) still ask.\n" +
            "  • 'Chat only' mode: the AI explains and gives commands, but never runs anything.\n" +
            "  • In an answer, code blocks have Copy and Run buttons. Run always asks for confirmation.\n" +
            "  • Tick 'Run input as a command myself' to run your own command; its output is shared with the AI.\n" +
            "  • When refusing a command, type a comment so the AI understands what you want instead.\n" +
            "  • Every request, response and full command output is in the log (File ▸ Open current log file).\n" +
            "  • Need admin rights on Windows? File ▸ Restart as Administrator.\n" +
            "  • Put a settings.json next to the program to run in portable mode (e.g. from a USB stick).\n" +
            "  • Headless server without a desktop? Use the text version: aioscli.\n" +
            "\n" +
            "PRIVACY\n" +
            "  • With Gemini/Claude, IP/MAC addresses, user & computer names, passwords, keys and serial numbers\n" +
            "    are replaced by placeholders like [LAN_IP_1] before sending. Click the 🛡 in the status bar to see them.\n" +
            "  • Privacy ▸ Preview shows what would be sent for the text in the input box.\n" +
            "  • Privacy ▸ Export chat masked gives a version that is safe to post on a forum.\n" +
            "\n" +
            "LOCAL AI (OLLAMA)\n" +
            "  • Pick 'Ollama (local)' in the AI list. Nothing leaves your computer.\n" +
            "  • Models without tool support (like phi4) run commands via ```run blocks — that is automatic.\n" +
            "  • Small models make more mistakes: always read commands before approving them.";

        await Dialogs.MessageAsync(this, "Tips & keyboard shortcuts", keyText, mono: true);
    }

    private async Task CopyAsync(string text)
    {
        // Empty text, such as no answer yet for Copy last, or a missing clipboard, returns quietly
        // with no status message.
        if (string.IsNullOrEmpty(text) || Clipboard == null) return;
        await Clipboard.SetTextAsync(text);
        StatusText.Text = "Copied to clipboard.";
    }

    private async Task RunSuggestedCommandAsync(string command)
    {
        if (_cts != null) { AddNotice("Wait until the current task is finished (or press Esc).", WarnBrush); return; }

        var shell = _session.Shell;
        // The risk is assessed for the current shell and shown in the approval window, whatever
        // the approval mode is.
        var request = new ApprovalRequest(command, RiskAnalyzer.Assess(command, shell), shell);
        var window = new ApprovalWindow(request, "Run this " + shell.LanguageName + " command from the answer?");
        var decision = await window.ShowDialog<ApprovalDecision?>(this);
        if (decision == null || !decision.Approved) return;

        _manualRun = true;
        try
        {
            // Runs decision.Command, the command as returned by the approval window, rather than
            // the code-block text passed in.
            await RunGuardedAsync(ct => _session.RunManualCommandAsync(decision.Command, ct));
        }
        finally { _manualRun = false; }
    }

    /// <summary>The chat asks here when the AI wants to run a command and the rule is "Ask me".</summary>
    private async Task<ApprovalDecision> AskApprovalAsync(ApprovalRequest request, CancellationToken ct)
    {
        // The session may call this off the UI thread. InvokeAsync runs the dialog on the UI
        // thread and hands its result back to the waiting session. Closing the dialog without a
        // choice gives null, which is turned into a denial.
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            StatusText.Text = "Waiting for your approval…";
            var window = new ApprovalWindow(request, _session.ProviderDisplayName + " wants to run this " + request.Shell.LanguageName + " command on your computer:");
            var decision = await window.ShowDialog<ApprovalDecision?>(this);
            return decision ?? ApprovalDecision.Deny();
        });
    }

    private bool NeedsApiKey(string providerId)
    {
        var d = AiProvider.Describe(providerId);
        // False for providers that need no key; otherwise true when SettingsStore finds no key for
        // this provider.
        return d.RequiresApiKey && SettingsStore.GetApiKey(_settings, providerId) == null;
    }

    /// <summary>
    /// Three states: masking switched off, masking active, and masking on but not active for the
    /// current provider, which this summary reports as a local AI.
    /// </summary>
    private string PrivacySummary()
    {
        if (_settings.Privacy.Mode == MaskingMode.Off)
            return "masking is OFF — data is sent as is";
        if (_session.IsMaskingActive)
            return "sensitive data (IPs, user names, passwords, serials …) is masked before sending";
        return "masking not needed (local AI)";
    }

    private void SetMaskMode(MaskingMode mode)
    {
        if (_settings.Privacy.Mode == mode) return;
        _settings.Privacy.Mode = mode;
        SaveAndApply();
        BuildMenus();
        // Switching masking off uses the warning color, so the change stands out in the chat.
        AddNotice("Privacy: " + PrivacySummary() + ".", mode == MaskingMode.Off ? WarnBrush : InfoBrush);
    }

    /// <summary>
    /// Example texts: count 1 gives "🛡 1 value hidden", count 3 gives "🛡 3 values hidden", and
    /// count 0 with masking active gives "🛡 Masking on".
    /// </summary>
    private void UpdatePrivacyStatus(int count, bool active)
    {
        if (_settings.Privacy.Mode == MaskingMode.Off)
        {
            PrivacyText.Text = "⚠ Masking off";
            PrivacyText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFF97316"));
            ToolTip.SetTip(PrivacyText, "Sensitive data is sent to the AI as is. Change it in the Privacy menu.");
            return;
        }
        // A new brush is built on each call, since only these two fixed colors are used here and
        // they are not shared with the chat brushes.
        PrivacyText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(active ? "#FF10B981" : "#FF64748B"));
        PrivacyText.Text = active
            ? (count != 0 ? $"🛡 {count} value{(count == 1 ? "" : "s")} hidden" : "🛡 Masking on")
            : "🛡 Local AI — no masking needed";
        ToolTip.SetTip(PrivacyText, active
            ? "Sensitive values are replaced by placeholders before sending. Click to see what was hidden."
            : "The selected AI runs locally, so nothing leaves your computer. (Privacy ▸ 'Always' masks anyway.)");
    }

    private async Task ShowMaskedValuesAsync()
    {
        var entries = _session.Redactor.Entries;
        var sb = new StringBuilder();
        sb.AppendLine($"Masking: {PrivacySummary()}.");
        sb.AppendLine();

        if (entries.Count == 0)
        {
            sb.AppendLine("Nothing has been hidden in this chat yet.");
        }
        else
        {
            sb.AppendLine("Hidden in this chat: " + Redactor.Describe(entries));
            sb.AppendLine("The AI only sees the placeholder on the left. The real values stay on this computer.");
            sb.AppendLine();
            foreach (var e in entries)
                sb.AppendLine($"{e.Token,-16} {e.Value.Replace("\r", "").Replace("\n", " ⏎ ")}");
        }

        await Dialogs.MessageAsync(this, "Hidden values (privacy)", sb.ToString(), mono: true);
    }

    private async Task PreviewMaskAsync()
    {
        var text = InputBox.Text ?? "";
        if (string.IsNullOrWhiteSpace(text))
        {
            await Dialogs.MessageAsync(this, "Preview masking", "Type or paste text in the input box first (for example the output of ipconfig or a config file), then choose this again.");
            return;
        }

        // The masked preview is shown even when masking is inactive, with a note saying the text
        // would actually go unchanged.
        var masked = _session.PreviewMasked(text);
        var note = _session.IsMaskingActive
            ? "This is what the AI would receive:"
            : "Masking is NOT active for the current AI, so the text would be sent unchanged. With masking it would look like this:";
        await Dialogs.MessageAsync(this, "Preview masking", note + "\n\n" + masked, mono: true);
    }

    private void ApplyAppearance()
    {
        if (Avalonia.Application.Current != null)
        {
            // "light" and "dark" force a theme; any other value follows the platform default.
            Avalonia.Application.Current.RequestedThemeVariant = _settings.Theme switch
            {
                "light" => Avalonia.Styling.ThemeVariant.Light,
                "dark" => Avalonia.Styling.ThemeVariant.Dark,
                _ => Avalonia.Styling.ThemeVariant.Default,
            };
        }

        // Only the input box and bubbles added later use the new size; bubbles already in the chat
        // keep the size they were built with.
        InputBox.FontSize = _settings.FontSize;
        UpdateInputHints();
    }

    private void UpdateInputHints()
    {
        bool direct = DirectCommandCheck.IsChecked == true;
        // Mirrors the Enter handling in OnInputKeyDown; in direct mode the hint names the shell
        // the command will run in.
        string sendKey = _settings.EnterSends ? "Enter = send, Shift+Enter = new line" : "Ctrl+Enter = send";
        InputBox.Watermark = direct
            ? $"Type a {_session.Shell.LanguageName} command to run yourself… ({sendKey})"
            : "Ask anything about this computer… (" + sendKey + ")";
        SendButton.Content = direct ? "Run" : "Send";
    }

    private void UpdateCharCount()
    {
        int n = InputBox.Text?.Length ?? 0;
        // N0 adds digit grouping without decimals, so 12345 shows as "12,345" in an English
        // culture; an empty box shows nothing.
        CharCountText.Text = n == 0 ? "" : $"{n:N0} characters";
    }

    private void UpdateStatusBar()
    {
        // Elevation is called "Administrator" on Windows and "root" elsewhere, following the
        // detected profile.
        var elevated = _profile.IsElevated ? (_profile.IsWindows ? "Administrator" : "root") : "normal user";
        SystemText.Text = $"{_profile.OsName} · {_session.Shell.LanguageName} · {elevated}";
        ToolTip.SetTip(SystemText, _profile.ToDisplayText());
    }

    // ================================================================= chat bubbles

    private void AddUserBubble(string text)
    {
        var body = new SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = _settings.FontSize };
        var border = Bubble(UserBrush, "You", body);
        // The wide left margin and right alignment set the user's messages apart from the
        // left-aligned assistant bubbles.
        border.Margin = new Avalonia.Thickness(80, 0, 0, 0);
        border.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        AppendToChat(border);
    }

    private void AddAssistantBubble(string providerName, string text)
    {
        Control content;
        // Rendered markdown gets CodeBlock as its code-block factory, so fenced code gets the same
        // Copy and Run buttons in both modes. Links go through Dialogs.ShellOpen.
        if (_settings.RenderMarkdown)
        {
            var renderer = new MarkdownRenderer(_settings.FontSize, CodeBlock, t => Dialogs.ShellOpen(t));
            content = renderer.Render(text);
        }
        else
        {
            // Still render code fences as code blocks (with Run button), just keep the rest as plain text.
            var panel = new StackPanel { Spacing = 6 };
            foreach (var (isCode, lang, code) in SplitCodeFences(text))
            {
                // Blank segments are skipped, such as the empty text before a fence that starts
                // the reply.
                if (string.IsNullOrWhiteSpace(code)) continue;
                panel.Children.Add(isCode
                    ? CodeBlock(code, lang)
                    : new SelectableTextBlock { Text = code.Trim('\n'), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = _settings.FontSize });
            }
            content = panel;
        }

        // The title reads the session's current model when the bubble is built, not when the
        // request was sent.
        var border = Bubble(AssistantBrush, $"{providerName} · {_session.ModelName}", content);
        border.Margin = new Avalonia.Thickness(0, 0, 40, 0);
        AppendToChat(border);
    }

    private Control CodeBlock(string code, string lang)
    {
        var header = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };

        var copyButton = new Button { Content = "Copy", FontSize = 12, Padding = new Avalonia.Thickness(8, 2) };
        copyButton.Click += async (_, _) => await CopyAsync(code);
        header.Children.Add(copyButton);

        // Every block gets Copy; Run only appears when the fence language is in ShellLanguages.
        if (ShellLanguages.Contains(lang))
        {
            var runButton = new Button { Content = "▶ Run…", FontSize = 12, Padding = new Avalonia.Thickness(8, 2) };
            ToolTip.SetTip(runButton, "Run this command (asks for confirmation first)");
            runButton.Click += async (_, _) => await RunSuggestedCommandAsync(code);
            header.Children.Add(runButton);
        }

        // With LastChildFill, the language label added last fills the space left of the
        // right-docked buttons, so it must stay the last child.
        var headerBar = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Avalonia.Controls.Dock.Right);
        headerBar.Children.Add(header);
        headerBar.Children.Add(new TextBlock
        {
            Text = lang,
            Opacity = 0.6,
            FontSize = 12,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });

        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(headerBar);
        panel.Children.Add(new SelectableTextBlock
        {
            Text = code,
            FontFamily = Dialogs.Mono,
            FontSize = Math.Max(11, _settings.FontSize - 1),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });

        return new Border
        {
            Background = CodeBrush,
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Avalonia.Thickness(10, 6),
            Child = panel,
        };
    }

    private void AddCommandBubble(string command, bool autoApproved)
    {
        // _manualRun takes precedence, so commands the user started are labelled "You ran"
        // whatever autoApproved says.
        string title = _manualRun
            ? "▶ You ran"
            : autoApproved ? "▶ Command (auto-approved as safe)" : "▶ Command (approved by you)";

        var body = new SelectableTextBlock
        {
            Text = command,
            FontFamily = Dialogs.Mono,
            FontSize = Math.Max(11, _settings.FontSize - 1),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };

        AppendToChat(Bubble(CommandBrush, title, body));
    }

    private void AddOutputBubble(string label, CommandResult result)
    {
        // Cancellation wins over a timeout, which wins over the exit code. A null exit code shows
        // as "exit ? ✗".
        string status = result.Cancelled ? "cancelled" : result.TimedOut ? "TIMED OUT" : (result.ExitCode == 0 ? "exit 0 ✓" : "exit " + (result.ExitCode?.ToString() ?? "?") + " ✗");

        // Display is capped at 100,000 characters. For example, a 150,000-character output shows
        // the first 100,000 plus a note about 50,000 more characters.
        string shown = result.Output.Length > 100000
            ? result.Output.Substring(0, 100000) + $"\n\n[… {result.Output.Length - 100000:N0} more characters — see the log file]"
            : result.Output;

        var text = new SelectableTextBlock
        {
            Text = shown,
            FontFamily = Dialogs.Mono,
            FontSize = Math.Max(11, _settings.FontSize - 2),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };

        // The header reports the full output length, not the shortened one. Only failed runs with
        // under 3,000 characters open expanded, and the ScrollViewer caps the height at 380.
        var expander = new Expander
        {
            Header = $"Output — {status} · {result.Duration.TotalSeconds:F1} s · {result.Output.Length:N0} characters",
            Content = new ScrollViewer { Content = text, MaxHeight = 380 },
            IsExpanded = !result.Success && result.Output.Length < 3000,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        ToolTip.SetTip(expander, label);

        AppendToChat(expander);
    }

    private void AddNotice(string text, Avalonia.Media.IBrush brush, string? title = null)
    {
        // Notices use a slightly smaller font than chat text, never below 11.
        var body = new SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = Math.Max(11, _settings.FontSize - 1) };
        AppendToChat(Bubble(brush, title, body));
    }

    private Border Bubble(Avalonia.Media.IBrush background, string? title, Control body)
    {
        var panel = new StackPanel { Spacing = 4 };
        // Without a title, the bubble contains only the body.
        if (title != null)
        {
            panel.Children.Add(new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.SemiBold, Opacity = 0.75, FontSize = Math.Max(11, _settings.FontSize - 2) });
        }
        panel.Children.Add(body);

        return new Border
        {
            Background = background,
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(12, 8),
            Child = panel,
        };
    }

    private void AppendToChat(Control control)
    {
        ChatPanel.Children.Add(control);
        // The scroll is posted at Background priority so it runs after layout has measured the new
        // control; scrolling at once would stop at the old end.
        Dispatcher.UIThread.Post(() => ChatScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>Splits "text" into normal text and fenced code blocks.</summary>
    private static IEnumerable<(bool isCode, string lang, string content)> SplitCodeFences(string text)
    {
        // Toggles between text and code on each line starting with ```. Example:
        // "a\n```bash\nls\n```\nb" yields (false,"","a"), (true,"bash","ls"), (false,"","b"). A
        // fence at the very start yields an empty text segment first, and an unclosed fence leaves
        // the rest as code.
        var sb = new StringBuilder();
        bool inCode = false;
        string lang = "";

        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (raw.TrimStart().StartsWith("```"))
            {
                yield return (inCode, lang, sb.ToString().TrimEnd('\n'));
                sb.Clear();
                // Trimming first lets the [3..] slice start right after the backticks even for
                // indented fences. A closing fence resets the language and ignores any text after
                // its backticks.
                lang = inCode ? "" : raw.Trim()[3..].Trim();
                inCode = !inCode;
            }
            else
            {
                sb.Append(raw).Append('\n');
            }
        }

        // The final segment is only yielded if something is left after the last fence.
        if (sb.Length > 0)
            yield return (inCode, lang, sb.ToString().TrimEnd('\n'));
    }

    // ================================================================= chat observer (UI side)

    private sealed class UiObserver : IChatObserver
    {
        /// <summary>
        /// Forwards each session event to the owning window, building bubbles or updating
        /// status-bar text, always through OnUi.
        /// </summary>
        private readonly MainWindow _window;
        public UiObserver(MainWindow window) => _window = window;

        /// <summary>
        /// Runs at once when already on the UI thread, keeping the order of events raised there;
        /// calls from other threads are queued with Post.
        /// </summary>
        private static void OnUi(Action action)
        {
            if (Dispatcher.UIThread.CheckAccess()) action();
            else Dispatcher.UIThread.Post(action);
        }

        /// <summary>
        /// Stores the reply for Copy last before showing it.
        /// </summary>
        public void AssistantText(string providerName, string text)
            => OnUi(() => { _window._lastAnswer = text; _window.AddAssistantBubble(providerName, text); });

        public void CommandStarting(string command, bool autoApproved)
            => OnUi(() => _window.AddCommandBubble(command, autoApproved));

        public void CommandFinished(string label, CommandResult result)
            => OnUi(() => _window.AddOutputBubble(label, result));

        /// <summary>
        /// A refusal shows the user's comment if there was one, followed by the refused command.
        /// </summary>
        public void CommandDenied(string command, string? feedback)
            => OnUi(() => _window.AddNotice((feedback == null ? "Not executed." : "Not executed — your comment: " + feedback) + "\n" + command, WarnBrush, "✋ Refused"));

        public void Info(string text)
            => OnUi(() => _window.AddNotice(text, InfoBrush));

        public void Error(string text)
            => OnUi(() => _window.AddNotice(text, ErrorBrush, "Error"));

        /// <summary>
        /// The token text stays empty until the session reports some usage.
        /// </summary>
        public void UsageUpdated(TokenUsage total)
            => OnUi(() => _window.UsageText.Text = total.InputTokens + total.OutputTokens == 0 ? "" : $"Tokens: {total.InputTokens:N0} in · {total.OutputTokens:N0} out");

        public void MaskingUpdated(int maskedValues, bool active)
            => OnUi(() => _window.UpdatePrivacyStatus(maskedValues, active));

        /// <summary>
        /// Without a status text from the session, a busy state reads "Working…"; leaving busy
        /// always resets the text to "Ready".
        /// </summary>
        public void BusyChanged(bool busy, string? status)
            => OnUi(() => _window.StatusText.Text = busy ? (status ?? "Working…") : "Ready");
    }
}
