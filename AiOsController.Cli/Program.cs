/*
 * Runs a console chat front end. At startup it loads stored settings, lets command-line options
 * override them, and builds a chat session whose events go to ConsoleObserver and whose command
 * approvals go to AskApprovalAsync. A read loop then sends slash commands to HandleCommandAsync
 * and any other text to the session as a user message. Every long-running call goes through
 * RunTurnAsync, so the Ctrl+C handler can cancel just that call. Settings changes always follow
 * the same order: change _settings, call ApplySettings on the session, then Save through the
 * store.
 */
using AiOsController.Core.Chat;
using AiOsController.Core.Config;
using AiOsController.Core.Logging;
using AiOsController.Core.Platform;
using AiOsController.Core.Privacy;
using AiOsController.Core.Providers;
using System.Text;

namespace AiOsController.Cli;

/// <summary>
/// Console version built on the Core library.
/// Handy for headless use.
/// </summary>
internal static class Program
{
    /// <summary>
    /// These three fields start as null! and are assigned in Main before the loop, so every handler
    /// below can assume they are set.
    /// </summary>
    private static ChatSession _session = null!;
    private static SettingsStore _store = null!;
    private static AppSettings _settings = null!;

    /// <summary>
    /// This is non-null only while RunTurnAsync is awaiting an action, which is how the Ctrl+C
    /// handler tells "stop this answer" apart from "quit".
    /// </summary>
    private static CancellationTokenSource? _turnCts;

    private static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.InputEncoding = Encoding.UTF8;

        var options = CommandLineOptions.Parse(args);
        // The no-save option turns off SaveEnabled on this store, and every later Save call in
        // this class goes through this same instance.
        _store = new SettingsStore(options.DataDir) { SaveEnabled = !options.NoSave };
        _settings = _store.Load();
        // Options are applied after Load, so command-line values win over stored ones for this
        // run.
        options.ApplyTo(_settings);

        var profile = SystemProfile.Detect();
        var logger = new ChatLogger(_store.LogDirectory);

        _session = new ChatSession(_settings, profile, logger)
        {
            Observer = new ConsoleObserver(),
            ApprovalHandler = AskApprovalAsync
        };
        // This is the same Reset call that /new and /reset use to start a fresh chat.
        _session.Reset();

        Console.CancelKeyPress += (_, e) =>
        {
            // Ctrl+C during an answer stops that answer; otherwise it exits.
            // The field is read once: the turn's finally may dispose and clear it meanwhile.
            var cts = _turnCts;
            if (cts != null)
            {
                // Setting Cancel keeps the process alive. When no turn is running, the event keeps
                // its default and the process terminates.
                e.Cancel = true;
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
            }
        };

        Write(ConsoleColor.Green, "=============================================================");
        Write(ConsoleColor.Green, " AI OS Controller (CLI)");
        Write(ConsoleColor.Green, $" System : {profile.OsName} ({profile.Architecture})");
        Write(ConsoleColor.Green, " Shell  : " + _session.Shell.LanguageName + "   Elevated: " + (profile.IsElevated ? "yes" : "no"));
        Write(ConsoleColor.Green, $" AI     : {_session.ProviderDisplayName} / {_session.ModelName}   Approval: {_settings.ApprovalMode}");
        Write(ConsoleColor.Green, " Log    : " + logger.CurrentPath);
        Write(ConsoleColor.Green, " Type /help for commands. Ctrl+C stops the current answer.");
        Write(ConsoleColor.Green, "=============================================================");

        Write(ConsoleColor.Green, " Privacy: masking " + MaskingLabel());

        // The prompt appears only when the active provider requires a key and GetApiKey returns
        // null for it.
        if (NeedsKey(_settings.ActiveProvider))
            PromptForKey();

        // Saving here writes the settings as they stand after the command-line options were
        // applied.
        _store.Save(_settings);

        while (true)
        {
            // A null result means standard input has ended, for example a piped file ran out. This
            // leaves the loop and Main returns 0.
            var input = ReadInput();
            if (input == null)
                break;
            input = input.Trim();
            if (input.Length == 0)
                continue;

            if (input.StartsWith('/'))
            {
                // HandleCommandAsync returns false only for /exit and /quit.
                if (!await HandleCommandAsync(input))
                    break;
                continue;
            }

            // The lambda captures this iteration's trimmed input, and the action runs with the
            // turn's cancellation token.
            await RunTurnAsync(ct => _session.SendUserMessageAsync(input, ct));
        }

        return 0;
    }

    private static async Task RunTurnAsync(Func<CancellationToken, Task> action)
    {
        // Each turn gets its own token source, so a Ctrl+C during one turn cannot affect the next
        // turn.
        _turnCts = new CancellationTokenSource();
        try
        {
            await action(_turnCts.Token);
        }
        catch (Exception ex)
        {
            // Any exception escaping the action is printed, cancellation after Ctrl+C included,
            // and the read loop keeps going.
            Write(ConsoleColor.Red, "Unexpected error: " + ex.Message);
        }
        finally
        {
            _turnCts.Dispose();
            // Clearing the field after Dispose makes the next Ctrl+C outside a turn fall through
            // to the default exit.
            _turnCts = null;
        }
    }

    /// <summary>
    /// Reads a prompt. A single line is returned as soon as Enter is pressed; a
    /// trailing backslash or a """ delimiters start a multi line block.
    /// </summary>
    private static string? ReadInput()
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.Write("\nYou: ");
        Console.ResetColor();

        var line = Console.ReadLine();
        if (line == null)
            return null;

        // A line whose trimmed text is exactly three double quotes opens a block. Lines are then
        // collected until another such line or the end of input, each followed by a newline that
        // Main's Trim later removes.
        if (line.Trim() == "\"\"\"")
        {
            var sb = new StringBuilder();
            while ((line = Console.ReadLine()) != null && line.Trim() != "\"\"\"")
                sb.AppendLine(line);
            return sb.ToString();
        }

        var joined = new StringBuilder();
        // Each trailing backslash is dropped and the next line is joined after a newline. For
        // example, "a\" then "b" gives "a", a newline, then "b". If input ends mid-continuation,
        // line is null and Append adds nothing.
        while (line != null && line.EndsWith('\\'))
        {
            joined.AppendLine(line[..^1]);
            Console.Write("...  ");
            line = Console.ReadLine();
        }
        joined.Append(line);
        return joined.ToString();
    }

    /// <returns>false when the program should end</returns>
    private static async Task<bool> HandleCommandAsync(string input)
    {
        // Splitting with a count of 2 keeps the rest of the line as one argument. "/Model  x y"
        // gives command "/model" and argument "x y", while "/model " gives a null argument because
        // the empty entry is removed.
        var parts = input.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var command = parts[0].ToLowerInvariant();
        var arg = parts.Length > 1 ? parts[1] : null;

        switch (command)
        {
            case "/exit":
            case "/quit":
                return false;

            case "/help":
                Console.WriteLine(@"
  /provider [gemini|claude|ollama]  Show or switch AI provider (ollama = local, e.g. phi4)
  /model [name]               Show or set the model
  /models                     List models available for your key
  /key                        Enter / replace the API key of the current provider
  /test                       Test the connection
  /approve [ask|auto|chat]    ask = confirm every command, auto = only risky ones, chat = never run commands
  /diag [id]                  List built-in diagnostics, or run one
  /run <command>              Run a command yourself (output is shared with the AI)
  /sysinfo                    Show what was detected about this system
  /prompt                     Show the system prompt sent to the AI
  /usage                      Token usage of this chat
  /new                        New chat (clears history, new log file)
  /export [file]              Save this chat as Markdown
  /export-masked [file]       Save with sensitive values replaced (safe to share)
  /mask [off|cloud|always]    Data masking: off, only for cloud AI (default), or always
  /masked                     Show which values are hidden and their placeholders
  /preview <text>             Show how a text would be masked
  /exit                       Quit

  Multi-line: end a line with \  or wrap text between two lines containing only three double quotes.");
                return true;

            case "/provider":
                if (arg != null)
                {
                    // Provider ids are matched ignoring case, and the descriptor's own Id is what
                    // gets stored.
                    var descriptor = AiProvider.All.FirstOrDefault(x =>
                        x.Id.Equals(arg, StringComparison.OrdinalIgnoreCase));
                    if (descriptor == null)
                    {
                        Write(ConsoleColor.Red, "Unknown provider. Use: gemini, claude or ollama");
                        return true;
                    }
                    _settings.ActiveProvider = descriptor.Id;
                    _session.ApplySettings(_settings);
                    _store.Save(_settings);

                    // After switching, a key is requested only if the new provider needs one and
                    // none is stored yet.
                    if (NeedsKey(descriptor.Id))
                        PromptForKey();
                }
                Write(ConsoleColor.Cyan, "Provider: " + _session.ProviderDisplayName + ", model: " + _session.ModelName);
                return true;

            case "/model":
                if (arg != null)
                {
                    // Every "models/" substring is removed, so "models/x" is stored as "x" for the
                    // active provider only.
                    _settings.ForProvider(_settings.ActiveProvider).Model =
                        arg.Replace("models/", "");
                    _session.ApplySettings(_settings);
                    _store.Save(_settings);
                }
                Write(ConsoleColor.Cyan, "Model: " + _session.ModelName);
                return true;

            case "/models":
                // This runs as a turn so Ctrl+C can cancel it. Errors are caught inside, so they
                // print without the "Unexpected error" prefix.
                await RunTurnAsync(async ct =>
                {
                    try
                    {
                        var models = await _session.ListModelsAsync(ct);
                        foreach (var m in models)
                            Console.WriteLine("  - " + m);
                    }
                    catch (Exception ex)
                    {
                        Write(ConsoleColor.Red, ex.Message);
                    }
                });
                return true;

            case "/key":
                PromptForKey();
                return true;

            case "/test":
                await RunTurnAsync(async ct =>
                {
                    try
                    {
                        // The provider name is read before the call, so the success line names the
                        // provider that was actually tested.
                        var name = _session.ProviderDisplayName;
                        var reply = await _session.TestConnectionAsync(ct);
                        Write(ConsoleColor.Green, "OK — " + name + " answered: " + reply);
                    }
                    catch (Exception ex)
                    {
                        Write(ConsoleColor.Red, "Test failed: " + ex.Message);
                    }
                });
                return true;

            case "/approve":
                // With no argument or an unrecognized one, the mode toggles: AskEveryCommand
                // becomes AskForRiskyCommands, and any other mode, NeverRun included, becomes
                // AskEveryCommand.
                _settings.ApprovalMode = arg?.ToLowerInvariant() switch
                {
                    "ask" => ApprovalMode.AskEveryCommand,
                    "auto" => ApprovalMode.AskForRiskyCommands,
                    "chat" => ApprovalMode.NeverRun,
                    _ => _settings.ApprovalMode == ApprovalMode.AskEveryCommand
                        ? ApprovalMode.AskForRiskyCommands
                        : ApprovalMode.AskEveryCommand
                };
                _session.ApplySettings(_settings);
                _store.Save(_settings);
                Write(ConsoleColor.Cyan, $"Approval mode: {_settings.ApprovalMode}" +
                      (_settings.ApprovalMode == ApprovalMode.AskForRiskyCommands ? " (risky commands still ask)" : ""));
                return true;

            case "/diag":
            {
                var scripts = _session.Diagnostics;
                // With no argument or an id that matches nothing, script stays null and the list
                // of diagnostics is printed instead.
                var script = arg == null
                    ? null
                    : scripts.FirstOrDefault(x => x.Id.Equals(arg, StringComparison.OrdinalIgnoreCase));

                if (script == null)
                {
                    if (scripts.Count == 0)
                    {
                        Write(ConsoleColor.Yellow, "No built-in diagnostics for this shell/OS.");
                        return true;
                    }
                    foreach (var s in scripts)
                        Console.WriteLine($"  {s.Id,-12} {s.Title}{(s.ChangesSystem ? "  [changes system]" : "")}");
                    return true;
                }

                // Only scripts that change the system ask for confirmation here; a refusal returns
                // without starting a turn.
                if (script.ChangesSystem && !Confirm("'" + script.Title + "' changes your system. Continue?"))
                    return true;

                await RunTurnAsync(ct => _session.RunDiagnosticAsync(script, ct));
                return true;
            }

            case "/run":
                if (string.IsNullOrWhiteSpace(arg))
                {
                    Write(ConsoleColor.Yellow, "Usage: /run <command>");
                    return true;
                }
                // The argument is known to be non-blank at this point and is passed on exactly as
                // typed.
                await RunTurnAsync(ct => _session.RunManualCommandAsync(arg, ct));
                return true;

            case "/sysinfo":
                Console.WriteLine(_session.Profile.ToDisplayText());
                Console.WriteLine($"- Shell: {_session.Shell.LanguageName} ({_session.Shell.Executable})");
                Console.WriteLine("- Settings: " + _store.SettingsPath + (_store.IsPortable ? " (portable)" : ""));
                return true;

            case "/prompt":
                Console.WriteLine(_session.BuildSystemPrompt());
                return true;

            case "/usage":
                Write(ConsoleColor.Cyan, $"Tokens this chat — input: {_session.TotalUsage.InputTokens:N0}, output: {_session.TotalUsage.OutputTokens:N0}");
                return true;

            case "/reset":
            case "/new":
                _session.Reset();
                Write(ConsoleColor.Green, "New chat started. Log: " + _session.Logger.CurrentPath);
                return true;

            case "/export":
            case "/export-masked":
            {
                var masked = command == "/export-masked";
                // The default file goes in the current directory, named from the local date and
                // minute, with "_masked" added for masked exports. Two exports of the same kind
                // within one minute share a name, and WriteAllText replaces the earlier file.
                var path = arg ?? Path.Combine(Environment.CurrentDirectory,
                    $"chat_{DateTime.Now:yyyy-MM-dd_HH-mm}{(masked ? "_masked" : "")}.md");
                try
                {
                    // UTF8Encoding(false) writes the file without a byte order mark.
                    File.WriteAllText(path, _session.ExportMarkdown(masked), new UTF8Encoding(false));
                    Write(ConsoleColor.Green, "Saved: " + path);
                }
                catch (Exception ex)
                {
                    Write(ConsoleColor.Red, "Export failed: " + ex.Message);
                }
                return true;
            }

            case "/mask":
                if (arg != null)
                {
                    // The nullable result lets null mark an unknown word, and "on" is accepted as
                    // an alias for "always".
                    var mode = arg.ToLowerInvariant() switch
                    {
                        "off" => (MaskingMode?)MaskingMode.Off,
                        "cloud" => MaskingMode.CloudOnly,
                        "always" or "on" => MaskingMode.Always,
                        _ => null
                    };
                    // An unknown word leaves the settings untouched and saves nothing.
                    if (mode == null)
                    {
                        Write(ConsoleColor.Yellow, "Use: /mask off | cloud | always");
                        return true;
                    }
                    _settings.Privacy.Mode = mode.Value;
                    _session.ApplySettings(_settings);
                    _store.Save(_settings);
                }
                Write(ConsoleColor.Cyan, "Masking: " + MaskingLabel());
                return true;

            case "/masked":
                // This lists the redactor's entries for the current session, showing each
                // placeholder token next to its real value.
                var entries = _session.Redactor.Entries;
                if (entries.Count == 0)
                {
                    Write(ConsoleColor.Cyan, "Nothing has been masked in this chat yet.");
                    return true;
                }
                Write(ConsoleColor.Cyan, "Masked in this chat (real values never leave this computer): " + Redactor.Describe(entries));
                foreach (var m in entries)
                    Console.WriteLine($"  {m.Token,-16} {m.Value.Replace("\n", " ")}");
                return true;

            case "/preview":
                if (string.IsNullOrWhiteSpace(arg))
                {
                    Write(ConsoleColor.Yellow, "Usage: /preview <text>");
                    return true;
                }
                Console.WriteLine(_session.PreviewMasked(arg));
                return true;

            default:
                Write(ConsoleColor.Yellow, "Unknown command. Type /help.");
                return true;
        }
    }

    private static bool NeedsKey(string providerId)
        => AiProvider.Describe(providerId).RequiresApiKey
           && SettingsStore.GetApiKey(_settings, providerId) == null;

    /// <summary>
    /// The label combines the configured scope with whether the session reports masking as active
    /// for the current provider.
    /// </summary>
    private static string MaskingLabel()
    {
        var scope = _settings.Privacy.Mode switch
        {
            MaskingMode.Off => "OFF",
            MaskingMode.Always => "always on",
            _ => "on for cloud AI only"
        };
        return $"{scope} — currently {(_session.IsMaskingActive ? "ACTIVE" : "not active")} for {_session.ProviderDisplayName}";
    }

    /// <summary>
    /// The key is always stored for the active provider. A blank entry returns early, so the
    /// settings, session and store are left unchanged.
    /// </summary>
    private static void PromptForKey()
    {
        var d = AiProvider.Describe(_settings.ActiveProvider);
        Write(ConsoleColor.Cyan, "No/new API key for " + d.DisplayName + ". Get one at " + d.KeyUrl);
        Console.Write("API key (input hidden, empty = skip): ");
        var key = ReadHidden();
        if (string.IsNullOrWhiteSpace(key))
        {
            Write(ConsoleColor.Yellow, "Skipped. Use /key later.");
            return;
        }
        SettingsStore.SetApiKey(_settings, _settings.ActiveProvider, key);
        _session.ApplySettings(_settings);
        _store.Save(_settings);
        Write(ConsoleColor.Green, "API key saved" + (OperatingSystem.IsWindows() ? " (encrypted for your Windows account)." : " (" + _store.SettingsPath + ", readable only by you)."));
    }

    private static string ReadHidden()
    {
        // Console.ReadKey cannot read redirected input, so piped input supplies the key as a plain
        // line, with end of input becoming an empty string.
        if (Console.IsInputRedirected)
            return Console.ReadLine() ?? "";

        var sb = new StringBuilder();
        while (true)
        {
            // Intercepting keys keeps the typed characters from being echoed to the screen.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
                break;
            if (key.Key == ConsoleKey.Backspace)
            {
                // Backspace removes the last collected character and does nothing when the buffer
                // is empty.
                if (sb.Length > 0)
                    sb.Length--;
                continue;
            }
            // Control characters such as Tab and Escape are dropped, so only printable characters
            // end up in the key.
            if (!char.IsControl(key.KeyChar))
                sb.Append(key.KeyChar);
        }
        Console.WriteLine();
        return sb.ToString();
    }

    private static bool Confirm(string question)
    {
        Console.Write(question + " (y/n): ");
        var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
        // Only these four answers count as yes. Anything else, including end of input, counts as
        // no.
        return answer is "y" or "yes" or "j" or "ja";
    }

    /// <summary>
    /// The console is read synchronously and an already-completed task is returned. The token is
    /// not consulted.
    /// </summary>
    private static Task<ApprovalDecision> AskApprovalAsync(ApprovalRequest req, CancellationToken ct)
    {
        Write(ConsoleColor.DarkGray, "\n>> The AI wants to run this " + req.Shell.LanguageName + " command:");
        Write(ConsoleColor.Gray, req.Command);

        if (req.Risk.IsRisky)
            Write(ConsoleColor.Red, "WARNING: this command " + string.Join("; ", req.Risk.Reasons) + ".");

        Console.Write("Run it? [y]es / [n]o / [e]dit / or type a reason to refuse: ");
        // End of input becomes an empty answer, which falls into the plain deny case below.
        var answer = Console.ReadLine()?.Trim() ?? "";

        switch (answer.ToLowerInvariant())
        {
            case "y" or "yes" or "j" or "ja":
                return Task.FromResult(ApprovalDecision.Run(req.Command));
            case "e" or "edit":
                Console.Write("New command: ");
                var edited = Console.ReadLine() ?? "";
                // A blank edited command denies the request; otherwise the edited text runs in
                // place of the original command.
                return Task.FromResult(string.IsNullOrWhiteSpace(edited)
                    ? ApprovalDecision.Deny()
                    : ApprovalDecision.Run(edited));
            case "n" or "no" or "nee" or "":
                return Task.FromResult(ApprovalDecision.Deny());
            default:
                // Any answer not matched above is passed on as the refusal reason, keeping its
                // original casing.
                return Task.FromResult(ApprovalDecision.Deny(answer));
        }
    }

    /// <summary>
    /// This is internal so the file-scoped ConsoleObserver can reuse it. The color is reset after
    /// every line so later output is not tinted.
    /// </summary>
    internal static void Write(ConsoleColor color, string text)
    {
        Console.ForegroundColor = color;
        Console.WriteLine(text);
        Console.ResetColor();
    }
}

/// <summary>Writes the chat session to the console.</summary>
file sealed class ConsoleObserver : IChatObserver
{
    public void AssistantText(string providerName, string text)
        => Program.Write(ConsoleColor.White, "\n" + providerName + ": " + text);

    public void CommandStarting(string command, bool autoApproved)
    {
        // Only auto-approved commands are announced here. Commands that needed approval were
        // already printed by AskApprovalAsync.
        if (autoApproved)
        {
            Program.Write(ConsoleColor.DarkGray, "\n>> Running (auto-approved):");
            Program.Write(ConsoleColor.Gray, command);
        }
    }

    public void CommandFinished(string label, CommandResult r)
    {
        // Cancelled is checked before TimedOut, and the exit code is shown only when neither flag
        // is set.
        var status = r.Cancelled ? "cancelled" : r.TimedOut ? "TIMED OUT" : $"exit {r.ExitCode}";
        Program.Write(ConsoleColor.DarkGray, $"[{status}, {r.Output.Length:N0} chars, {r.Duration.TotalSeconds:F1}s — full output in the log]");
    }

    public void CommandDenied(string command, string? feedback)
        => Program.Write(ConsoleColor.Red, "Not executed." + (feedback != null ? " " + feedback : ""));

    public void Info(string text) => Program.Write(ConsoleColor.Cyan, text);

    public void Error(string text) => Program.Write(ConsoleColor.Red, text);

    public void UsageUpdated(TokenUsage total)
    {
        // Not shown continuously on the console — see /usage.
    }

    public void MaskingUpdated(int maskedValues, bool active)
    {
        // Not shown continuously on the console — see /masked.
    }

    public void BusyChanged(bool busy, string? status)
    {
        // Only statuses starting with "Waiting for" are printed, and any that mention approval are
        // left out.
        if (busy && status != null && status.StartsWith("Waiting for") && !status.Contains("approval"))
            Program.Write(ConsoleColor.DarkCyan, "[" + status + "]");
    }
}
