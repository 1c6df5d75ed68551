/*
 * Drives one conversation between the user, the active AI provider and the local shell. A user
 * message or diagnostic output is added to the history, and then RunTurnAsync loops. Each pass,
 * AskAiAsync sends a masked copy of the whole history with a freshly built system prompt, and the
 * reply is unmasked and stored. Each command the AI asks for goes through HandleCallAsync for
 * approval and RunCommandAsync for execution, and its result is stored as a Tool message. The loop
 * repeats until the AI answers without commands. The history, the Redactor table and the usage
 * total are shared by all these paths, and Observer gets busy, usage and masking updates
 * throughout.
 */
using System.Text;
using AiOsController.Core.Config;
using AiOsController.Core.Logging;
using AiOsController.Core.Platform;
using AiOsController.Core.Privacy;
using AiOsController.Core.Providers;

namespace AiOsController.Core.Chat;

/// <summary>
/// One chat with the active AI provider. The history keeps the real values; when masking is
/// active they are replaced by placeholders on the way out and restored in what comes back.
/// </summary>
public sealed class ChatSession
{
    /// <summary>
    /// One client is shared by every session and by every AI client that CreateClient builds; each
    /// request may take up to five minutes.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private readonly List<ChatMessage> _history = new();
    private AppSettings _settings;
    private string _providerId;
    /// <summary>
    /// Holds the model name when the last check in AskAiAsync found that an OllamaClient model
    /// cannot use tools, otherwise null. BuildSystemPrompt uses the run-block instructions only
    /// while that same model is still selected.
    /// </summary>
    private string? _modelWithoutTools;

    public IChatObserver? Observer { get; set; }
    public Func<ApprovalRequest, CancellationToken, Task<ApprovalDecision>>? ApprovalHandler { get; set; }

    public SystemProfile Profile { get; }
    public ChatLogger Logger { get; }
    public ShellInfo Shell { get; }
    public IReadOnlyList<DiagnosticScript> Diagnostics { get; }
    public Redactor Redactor { get; private set; } = new();
    public IReadOnlyList<ChatMessage> History => _history;
    public TokenUsage TotalUsage { get; private set; }

    public string ProviderDisplayName => AiProvider.Describe(_providerId).DisplayName;
    public string ModelName => _settings.ForProvider(_providerId).Model;
    public bool IsProviderLocal => AiProvider.Describe(_providerId).IsLocal;
    /// <summary>
    /// Always masks for every provider, CloudOnly masks only when the active provider is not local,
    /// and any other mode never masks.
    /// </summary>
    public bool IsMaskingActive => _settings.Privacy.Mode == MaskingMode.Always
                                   || (_settings.Privacy.Mode == MaskingMode.CloudOnly && !IsProviderLocal);

    public ChatSession(AppSettings settings, SystemProfile profile, ChatLogger logger)
    {
        _settings = settings;
        // Stores the Id of the described provider rather than the raw setting, so ApplySettings
        // compares ids and BuildSystemPrompt can test for "ollama".
        _providerId = AiProvider.Describe(settings.ActiveProvider).Id;
        Profile = profile;
        Logger = logger;
        Shell = ShellInfo.For(profile);
        Diagnostics = DiagnosticScript.BuiltIn(Shell, profile);
    }

    /// <summary>Starts a new chat: empty history, new placeholder table, usage and log file.</summary>
    public void Reset()
    {
        _history.Clear();
        // A new Redactor drops every placeholder mapping, so placeholders from the old chat are no
        // longer restored or reused.
        Redactor = new Redactor();
        TotalUsage = default;
        Logger.StartNewFile();
        Observer?.UsageUpdated(TotalUsage);
        // The count is 0 because the new Redactor table is empty.
        Observer?.MaskingUpdated(0, IsMaskingActive);
    }

    /// <summary>Takes changed settings; a switch of provider keeps the chat, passed along as text.</summary>
    public void ApplySettings(AppSettings settings)
    {
        _settings = settings;
        var id = AiProvider.Describe(settings.ActiveProvider).Id;
        // Only a real change of provider flattens the history; a new model or other settings keep
        // the structured tool messages.
        if (id != _providerId)
        {
            _providerId = id;
            // The new provider receives earlier tool calls and their results as plain assistant
            // and user text instead of structured tool messages.
            FlattenHistory();
            Logger.Write("SYSTEM", "Switched to " + ProviderDisplayName + " / " + ModelName);
        }
        // Masking may switch on or off with the new provider or privacy mode, so the observer is
        // told again.
        Observer?.MaskingUpdated(Redactor.Entries.Count, IsMaskingActive);
    }

    /// <summary>
    /// Rewrites the history in place. A Tool result becomes a User message that starts with
    /// AiClients.ResultPrefix. An assistant message with calls becomes one text: its own text, then
    /// each call from AiClients.CallAsText, one per line. For example, "Checking" with two calls
    /// gives "Checking\n&lt;call 1&gt;\n&lt;call 2&gt;". With empty text, Trim removes the leading
    /// newline. Call ids are dropped.
    /// </summary>
    private void FlattenHistory()
    {
        for (int i = 0; i < _history.Count; i++)
        {
            var m = _history[i];
            if (m.Role == ChatRole.Tool)
                _history[i] = new ChatMessage { Role = ChatRole.User, Text = AiClients.ResultPrefix + m.Text };
            else if (m.Calls.Count > 0)
                _history[i] = new ChatMessage
                {
                    Role = ChatRole.Assistant,
                    Text = string.Join("\n", m.Calls.Select(c => AiClients.CallAsText(c.Command)).Prepend(m.Text)).Trim(),
                };
        }
    }

    public async Task SendUserMessageAsync(string text, CancellationToken ct)
    {
        // The text is stored with real values; only the copy sent in AskAiAsync is masked.
        _history.Add(new ChatMessage { Role = ChatRole.User, Text = text });
        Logger.Write("USER", text);
        await RunTurnAsync(ct);
    }

    /// <summary>Runs a built-in diagnostic, then sends its output to the AI for analysis.</summary>
    public async Task RunDiagnosticAsync(DiagnosticScript script, CancellationToken ct)
    {
        // The finally clears the busy state even if the command fails. On cancellation
        // RunCommandAsync throws, so no history entry is added and no turn runs.
        try
        {
            Observer?.CommandStarting(script.Command, false);
            var result = await RunCommandAsync(script.Command, script.Title, ct);
            _history.Add(new ChatMessage
            {
                Role = ChatRole.User,
                Text = $"I ran the diagnostic \"{script.Title}\" ({script.Description}).\nCommand: {script.Command}\n{FormatResult(result)}\n\n" +
                       "Analyse this output: explain what it shows, point out problems and suggest next steps.",
            });
        }
        finally { Busy(false, null); }
        // Starts only after the busy state is cleared, with the diagnostic output as the newest
        // user message.
        await RunTurnAsync(ct);
    }

    /// <summary>Runs a command of the user's own; its output joins the history for the AI.</summary>
    public async Task RunManualCommandAsync(string command, CancellationToken ct)
    {
        // Placeholders copied from masked text are replaced by their real values before the
        // command runs and is stored.
        command = Redactor.Unmask(command);
        try
        {
            Observer?.CommandStarting(command, false);
            var result = await RunCommandAsync(command, "Your command", ct);
            // The result only joins the history; unlike RunDiagnosticAsync, no turn is started.
            _history.Add(new ChatMessage { Role = ChatRole.User, Text = $"I ran this command myself: {command}\n{FormatResult(result)}" });
            Observer?.Info("The output was added to the chat; the AI sees it with your next message.");
        }
        finally { Busy(false, null); }
    }

    public Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct) => CreateClient().ListModelsAsync(ct);

    public async Task<string> TestConnectionAsync(CancellationToken ct)
    {
        // Sends one message that is not part of the history and offers no tool, so the chat, the
        // usage total and the log are left unchanged.
        var reply = await CreateClient().SendAsync("This is a connection test.",
            [new ChatMessage { Role = ChatRole.User, Text = "Reply with one short sentence to confirm that you can read this." }],
            false, ct);
        return reply.Text.Trim();
    }

    public string BuildSystemPrompt()
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are AI OS Controller, a system assistant on the user's own computer. You help to understand, check and fix this system.");
        // The profile is included only when the setting allows it; BuildSystemPromptAsSent masks
        // it like the rest of the prompt.
        if (_settings.IncludeSystemProfile)
            sb.AppendLine().AppendLine("THIS SYSTEM").AppendLine(Profile.ToDisplayText());
        sb.AppendLine().AppendLine("COMMANDS");
        sb.AppendLine($"Commands run in {Shell.LanguageName} ({Shell.Executable}), " +
                      (Profile.IsElevated ? "with administrator/root rights." : "as a normal user without administrator/root rights."));
        // The run-block prompt replaces the tool instruction only for the "ollama" provider, and
        // only when AskAiAsync last found that this exact model lacks tool support.
        var tool = _providerId == "ollama" && _modelWithoutTools == ModelName
            ? OllamaClient.RunBlockPrompt : "Use the run_command tool to run commands.";
        // Each approval mode tells the AI what will happen to its commands, matching the rules
        // applied in HandleCallAsync.
        sb.AppendLine(_settings.ApprovalMode switch
        {
            ApprovalMode.NeverRun => "Chat-only mode: you cannot run commands. Explain, and give commands in fenced code blocks for the user to run.",
            ApprovalMode.AskForRiskyCommands => tool + " Read-only commands run at once; risky ones (deleting, services, elevation, …) need the user's approval.",
            _ => tool + " The user approves every command first and may edit or refuse it; a refusal comes with the user's reason.",
        });
        if (_settings.ApprovalMode != ApprovalMode.NeverRun)
            sb.AppendLine("Use non-interactive commands that finish on their own, prefer read-only checks, and run one step at a time.");
        // Placeholders are explained only when masking is active.
        if (IsMaskingActive)
            sb.AppendLine().AppendLine("PRIVACY").AppendLine("Sensitive values are replaced by placeholders like [LAN_IP_1] or [USER_1]. Use the placeholders as they are, also in commands: they are restored on this computer.");
        sb.AppendLine().Append("Answer in the user's language, in Markdown, short and clear.");
        return sb.ToString();
    }

    /// <summary>
    /// The prompt is rebuilt and masked on every request, so it always follows the current settings
    /// and the current Redactor table.
    /// </summary>
    public string BuildSystemPromptAsSent() => Outgoing(BuildSystemPrompt());

    /// <summary>Text as it leaves this computer: masked when masking is active.</summary>
    private string Outgoing(string text) => IsMaskingActive ? Redactor.Mask(text) : text;

    public string PreviewMasked(string text) => Redactor.Preview(text);

    /// <summary>
    /// Builds a header and then each message under a heading for its role. Tool output goes in a
    /// plain fenced block, and each command call goes in a block tagged with the shell language in
    /// lower case. The result is fully masked when asked; otherwise it is unmasked, so placeholders
    /// left in the history show their real values.
    /// </summary>
    public string ExportMarkdown(bool masked = false)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# AI OS Controller chat").AppendLine();
        sb.AppendLine($"- Date: {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"- AI: {ProviderDisplayName} · {ModelName}");
        sb.AppendLine($"- System: {Profile.OsName} · {Shell.LanguageName}");
        foreach (var m in _history)
        {
            sb.AppendLine().AppendLine(m.Role switch { ChatRole.User => "## You", ChatRole.Assistant => "## AI", _ => "### Command output" }).AppendLine();
            if (m.Role == ChatRole.Tool) sb.AppendLine("```").AppendLine(m.Text).AppendLine("```");
            else if (m.Text.Length > 0) sb.AppendLine(m.Text);
            foreach (var c in m.Calls)
                sb.AppendLine().AppendLine("Command:").AppendLine("```" + Shell.LanguageName.ToLowerInvariant()).AppendLine(c.Command).AppendLine("```");
        }
        return masked ? Redactor.Mask(sb.ToString()) : Redactor.Unmask(sb.ToString());
    }

    // ---------------------------------------------------------------- the turn loop

    private async Task RunTurnAsync(CancellationToken ct)
    {
        // An AiServiceException is logged and reported and ends the turn. A cancellation passes to
        // the caller, and in both cases the busy state is cleared.
        try
        {
            while (true)
            {
                var reply = await AskAiAsync(ct);
                // A reply with neither text nor calls ends the turn without adding anything to the
                // history.
                if (reply.Text.Trim().Length == 0 && reply.Calls.Count == 0)
                    return;
                var message = new ChatMessage
                {
                    Role = ChatRole.Assistant,
                    Text = Redactor.Unmask(reply.Text.Trim()),
                    Calls = reply.Calls.Select(c => c with { Command = Redactor.Unmask(c.Command) }).ToList(),
                };
                _history.Add(message);
                if (message.Text.Length > 0)
                    Observer?.AssistantText(ProviderDisplayName, message.Text);
                // A reply without calls finishes the turn. Otherwise every call gets an answer and
                // the loop asks the AI again with the results.
                if (message.Calls.Count == 0)
                    return;

                // Calls run one at a time in the AI's order, and each result is stored as a Tool
                // message with that call's id.
                for (int i = 0; i < message.Calls.Count; i++)
                {
                    string result;
                    try
                    {
                        result = await HandleCallAsync(message.Calls[i].Command, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // Every call keeps an answer, so the history stays valid for the next turn.
                        foreach (var c in message.Calls.Skip(i))
                            _history.Add(new ChatMessage { Role = ChatRole.Tool, CallId = c.Id, Text = "Stopped by the user." });
                        // Rethrown only after every remaining call has its answer, so the caller
                        // still sees the cancellation.
                        throw;
                    }
                    _history.Add(new ChatMessage { Role = ChatRole.Tool, CallId = message.Calls[i].Id, Text = result });
                }
            }
        }
        catch (AiServiceException ex)
        {
            Logger.Write("ERROR", ex.Message);
            Observer?.Error(ex.Message);
        }
        finally { Busy(false, null); }
    }

    /// <summary>
    /// Refreshes the tool check for OllamaClient and copies the history, passing text and commands
    /// through Outgoing. It logs the newest outgoing message, sends everything with the masked
    /// system prompt, and adds the reply's usage to the running total. The stored history is never
    /// masked; only this copy is.
    /// </summary>
    private async Task<AiReply> AskAiAsync(CancellationToken ct)
    {
        Busy(true, "Waiting for " + ProviderDisplayName + "…");
        var client = CreateClient();
        bool offerTool = _settings.ApprovalMode != ApprovalMode.NeverRun;
        // Runs before the system prompt is built below, so a model without tool support gets the
        // run-block instructions in this same request.
        if (offerTool && client is OllamaClient ollama)
            _modelWithoutTools = await ollama.SupportsToolsAsync(ct) ? null : ModelName;
        // Masking this copy can add new entries to the Redactor table, which is why the entry
        // count is reported only afterwards.
        var sent = _history.Select(m => new ChatMessage
        {
            Role = m.Role,
            Text = Outgoing(m.Text),
            CallId = m.CallId,
            Calls = m.Calls.Select(c => c with { Command = Outgoing(c.Command) }).ToList(),
        }).ToList();
        var system = BuildSystemPromptAsSent();
        // The history always holds at least one message here, because every turn starts after a
        // message has been added.
        Logger.Write("REQUEST", $"{ProviderDisplayName} / {ModelName}{(IsMaskingActive ? " (masked)" : "")}\n{sent[^1].Text}");
        Observer?.MaskingUpdated(Redactor.Entries.Count, IsMaskingActive);

        var reply = await client.SendAsync(system, sent, offerTool, ct);
        TotalUsage += reply.Usage;
        Observer?.UsageUpdated(TotalUsage);
        Logger.Write("RESPONSE", reply.Text + string.Concat(reply.Calls.Select(c => "\n[run_command] " + c.Command)));
        return reply;
    }

    /// <returns>the text that goes back to the AI as the command's result</returns>
    private async Task<string> HandleCallAsync(string command, CancellationToken ct)
    {
        // In chat-only mode nothing runs, and the returned text asks the AI to hand the command to
        // the user.
        if (_settings.ApprovalMode == ApprovalMode.NeverRun)
        {
            Observer?.CommandDenied(command, null);
            return "Not run: this chat is in chat-only mode. Give the user the command to run themselves.";
        }

        var risk = RiskAnalyzer.Assess(command, Shell);
        string edited = "";
        // A command runs without asking only in AskForRiskyCommands mode and only when
        // RiskAnalyzer finds no reason against it; every other case asks for approval.
        bool auto = _settings.ApprovalMode == ApprovalMode.AskForRiskyCommands && !risk.IsRisky;
        if (!auto)
        {
            Busy(true, "Waiting for your approval…");
            // With no handler set, the command is denied, so nothing needing approval runs.
            var decision = ApprovalHandler == null
                ? ApprovalDecision.Deny()
                : await ApprovalHandler(new ApprovalRequest(command, risk, Shell), ct);
            if (!decision.Approved)
            {
                Logger.Write("DENIED", command + (decision.Feedback != null ? "\nReason: " + decision.Feedback : ""));
                Observer?.CommandDenied(command, decision.Feedback);
                return "The user refused to run this command." +
                       (decision.Feedback != null ? " Reason: " + decision.Feedback : " No reason was given.");
            }
            // If the user edited the command, the AI is told the new text before its result, and
            // the edited text is what runs.
            edited = decision.Command != command ? $"The user changed the command to: {decision.Command}\n" : "";
            command = decision.Command;
        }

        Observer?.CommandStarting(command, auto);
        return edited + FormatResult(await RunCommandAsync(command, command, ct));
    }

    private async Task<CommandResult> RunCommandAsync(string command, string label, CancellationToken ct)
    {
        Busy(true, "Running command…");
        Logger.Write("COMMAND", command);
        // CommandRunner returns a result even on timeout or cancellation, so the output is logged
        // and shown first; only then does ThrowIfCancellationRequested stop the caller.
        var result = await CommandRunner.RunAsync(Shell, command, CommandRunner.DefaultTimeout, ct);
        // The log header reads, for example, "[exit 0, 1.2s]" or, after the five-minute default,
        // "[timed out, 300.0s]".
        Logger.Write("OUTPUT", $"[{(result.Cancelled ? "cancelled" : result.TimedOut ? "timed out" : "exit " + result.ExitCode)}, {result.Duration.TotalSeconds:F1}s]\n{result.Output}");
        Observer?.CommandFinished(label, result);
        ct.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// A command that exits with 2 and prints nothing gives "Exit code: 2\n(no output)". A
    /// timed-out command reports its duration in whole seconds instead of an exit code.
    /// </summary>
    private static string FormatResult(CommandResult r)
        => (r.TimedOut ? $"Timed out after {r.Duration.TotalSeconds:F0} s and was stopped.\n" : $"Exit code: {r.ExitCode}\n") +
           (r.Output.Length > 0 ? r.Output : "(no output)");

    private IAiClient CreateClient()
    {
        var ps = _settings.ForProvider(_providerId);
        // A new client is built for every request from the current settings, with the key read
        // through SettingsStore.GetApiKey.
        return AiClients.Create(_providerId, ps.Endpoint, ps.Model, SettingsStore.GetApiKey(_settings, _providerId), Http);
    }

    private void Busy(bool busy, string? status) => Observer?.BusyChanged(busy, status);
}
