/*
 * Drives ChatSession end to end against the HTTP endpoint of StandInFixture. Every provider points
 * at standIn.Url, approvals are answered by a delegate, and RecordingObserver turns each callback
 * into a prefixed string that assertions search. Each test builds its session through Session,
 * which resets it and then clears the fixture's recorded requests, so Requests holds only traffic
 * the test itself causes. Recorded requests start with the path, a space, then the body, which
 * later tests use to pick out and parse a request.
 */
using AiOsController.Core.Chat;
using AiOsController.Core.Config;
using AiOsController.Core.Logging;
using AiOsController.Core.Platform;
using AiOsController.Core.Privacy;

namespace AiOsController.Tests;

/// <summary>Records what the session reports.</summary>
internal sealed class RecordingObserver : IChatObserver
{
    /// <summary>
    /// One string per callback, in call order: "text:", "start:{autoApproved}:{command}",
    /// "done:{exit}:{output}", "denied:{command}:{feedback}", "info:", "error:". Usage, masking and
    /// busy callbacks are dropped.
    /// </summary>
    public List<string> Events { get; } = new();
    /// <summary>
    /// Only assistant texts, prefix kept, joined with newlines.
    /// </summary>
    public string Texts => string.Join("\n", Events.Where(e => e.StartsWith("text:")));
    public void AssistantText(string providerName, string text) => Events.Add("text:" + text);
    public void CommandStarting(string command, bool autoApproved) => Events.Add($"start:{autoApproved}:{command}");
    public void CommandFinished(string label, CommandResult result) => Events.Add($"done:{result.ExitCode}:{result.Output}");
    public void CommandDenied(string command, string? feedback) => Events.Add($"denied:{command}:{feedback}");
    public void Info(string text) => Events.Add("info:" + text);
    public void Error(string text) => Events.Add("error:" + text);
    public void UsageUpdated(TokenUsage total) { }
    public void MaskingUpdated(int maskedValues, bool active) { }
    public void BusyChanged(bool busy, string? status) { }
}

/// <summary>
/// xUnit shares one fixture across the class but builds a new instance per test, so _observer,
/// _asked and _dir are fresh for each test.
/// </summary>
public sealed class ChatSessionTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    private readonly RecordingObserver _observer = new();
    /// <summary>
    /// Every approval request the handler received, in order.
    /// </summary>
    private readonly List<ApprovalRequest> _asked = new();
    /// <summary>
    /// A new temp folder per instance; chat logs go under it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("aios-chat").FullName;

    private ChatSession Session(string provider = "gemini", ApprovalMode mode = ApprovalMode.AskEveryCommand,
        Func<ApprovalRequest, ApprovalDecision>? decide = null, string? model = null)
    {
        // Every provider is pointed at the fixture with key "k", whichever one is active, so later
        // switches via ApplySettings still work.
        var settings = new AppSettings { ActiveProvider = provider, ApprovalMode = mode };
        if (model != null) settings.ForProvider(provider).Model = model;
        foreach (var id in new[] { "gemini", "claude", "ollama" })
        {
            settings.ForProvider(id).Endpoint = standIn.Url;
            SettingsStore.SetApiKey(settings, id, "k");
        }
        var session = new ChatSession(settings, SystemProfile.Detect(), new ChatLogger(Path.Combine(_dir, "logs")))
        {
            Observer = _observer,
            ApprovalHandler = (r, _) => { _asked.Add(r); return Task.FromResult((decide ?? (x => ApprovalDecision.Run(x.Command)))(r)); },
        };
        session.Reset();
        // Cleared after setup so assertions see only requests sent by the test body.
        standIn.Requests.Clear();
        return session;
    }

    [Fact]
    public async Task ApprovedCommandRunsAndItsOutputReachesTheAi()
    {
        var session = Session();
        await session.SendUserMessageAsync("please run `echo hello`", default);
        // The default handler approves as proposed, so there is exactly one request, and the start
        // event shows autoApproved False.
        Assert.Equal("echo hello", Assert.Single(_asked).Command);
        Assert.Contains("start:False:echo hello", _observer.Events);
        Assert.Contains("done:0:hello", _observer.Events);
        Assert.Contains("exit code 0", _observer.Texts);
        // Usage must have been counted from the reply.
        Assert.True(session.TotalUsage.InputTokens > 0);
        // The command output must also land in the current log file.
        Assert.Contains("hello", File.ReadAllText(session.Logger.CurrentPath));
    }

    [Theory]
    [InlineData(ApprovalMode.AskForRiskyCommands, "ls /", false, true)]
    [InlineData(ApprovalMode.AskForRiskyCommands, "rm -rf /tmp/aios-none", true, true)]
    [InlineData(ApprovalMode.AskEveryCommand, "ls /", true, true)]
    [InlineData(ApprovalMode.NeverRun, "ls /", false, false)]
    public async Task ApprovalModeDecidesWhetherToAskAndRun(ApprovalMode mode, string command, bool asks, bool runs)
    {
        var session = Session(mode: mode);
        await session.SendUserMessageAsync($"run `{command}`", default);
        Assert.Equal(asks, _asked.Count == 1);
        Assert.Equal(runs, _observer.Events.Any(e => e.StartsWith("done:")));
        // A run without a question must be reported as auto-approved, so the expected flag is the
        // inverse of asks.
        if (runs) Assert.Contains($"start:{!asks}:{command}", _observer.Events);
        // Only modes that can run commands send the "functionDeclarations" field in requests.
        Assert.Equal(mode != ApprovalMode.NeverRun, standIn.Requests.Any(r => r.Contains("functionDeclarations")));
    }

    [Fact]
    public async Task DenialReachesTheAiWithTheReasonAndEditsRun()
    {
        // The first command is edited from "echo a" to "echo b" before running. Any other command
        // is denied with a reason, which must reach both the denial event and the assistant text.
        var session = Session(decide: r => r.Command == "echo a" ? ApprovalDecision.Run("echo b") : ApprovalDecision.Deny("only read"));
        await session.SendUserMessageAsync("run `echo a`", default);
        Assert.Contains("done:0:b", _observer.Events);
        await session.SendUserMessageAsync("run `touch /tmp/x`", default);
        Assert.Contains("denied:touch /tmp/x:only read", _observer.Events);
        Assert.Contains("only read", _observer.Texts);
    }

    [Fact]
    public async Task MaskingHidesValuesFromCloudAndRestoresThemInCommands()
    {
        var session = Session();
        // Holds an IP and a password. Requests must carry only the placeholders, while the
        // approval request and the assistant text show the real address again.
        const string text = "my server 192.168.1.20, password=hunter2, run `echo 192.168.1.20`";
        await session.SendUserMessageAsync(text, default);
        var sent = string.Join("\n", standIn.Requests);
        Assert.Contains("[LAN_IP_1]", sent);
        Assert.Contains("[PASSWORD_1]", sent);
        Assert.DoesNotContain("192.168.1.20", sent);
        Assert.DoesNotContain("hunter2", sent);
        Assert.Contains("First line: `192.168.1.20`", _observer.Texts);
        Assert.Equal("echo 192.168.1.20", _asked[0].Command);
        // Two entries whose values come from text: the address and the password.
        Assert.Equal(2, session.Redactor.Entries.Count(e => text.Contains(e.Value)));
        Assert.DoesNotContain("hunter2", session.ExportMarkdown(masked: true));
        Assert.Contains("hunter2", session.ExportMarkdown());
        // The known address reuses [LAN_IP_1], and a new one is numbered [LAN_IP_2].
        Assert.Equal("at [LAN_IP_1], [LAN_IP_2]", session.PreviewMasked("at 192.168.1.20, 10.0.0.5"));
        // Filtered to values from text, so it checks that the two original entries are unchanged
        // after the preview.
        Assert.Equal(2, session.Redactor.Entries.Count(e => text.Contains(e.Value)));
        // A placeholder typed into a manual command is replaced by the real value before running,
        // as the output shows.
        await session.RunManualCommandAsync("echo [LAN_IP_1]", default);
        Assert.Contains("done:0:192.168.1.20", _observer.Events);
    }

    [Fact]
    public async Task CloudOnlyMaskingDoesNotMaskForOllama()
    {
        var session = Session("ollama");
        // With default settings, masking reports inactive for the ollama provider, and the address
        // reaches the assistant text unchanged.
        Assert.False(session.IsMaskingActive);
        await session.SendUserMessageAsync("my server is 192.168.1.20", default);
        Assert.Contains("192.168.1.20", _observer.Texts);
    }

    [Fact]
    public async Task SwitchingProviderKeepsTheChat()
    {
        var session = Session();
        await session.SendUserMessageAsync("run `echo one`", default);
        // A fresh settings object for claude, applied mid-chat to the same session.
        var settings = new AppSettings { ActiveProvider = "claude" };
        settings.ForProvider("claude").Endpoint = standIn.Url;
        SettingsStore.SetApiKey(settings, "claude", "k");
        session.ApplySettings(settings);
        await session.SendUserMessageAsync("and now?", default);
        // Picks the last request sent to the Messages path.
        var toClaude = standIn.Requests.Last(r => r.StartsWith("/v1/messages "));
        // The earlier command and its result must be replayed to the new provider as plain text
        // blocks in exactly this JSON form.
        Assert.Contains("""{"type":"text","text":"[Ran command] `echo one`"}""", toClaude);
        Assert.Contains("""{"type":"text","text":"[Command result]\nExit code: 0\none"}""", toClaude);
        Assert.DoesNotContain(_observer.Events, e => e.StartsWith("error:"));
        Assert.Equal(ChatRole.Assistant, session.History[^1].Role);
        Assert.Equal("Anthropic Claude", session.ProviderDisplayName);
    }

    [Fact]
    public async Task AnEmptyReplyStaysOutOfTheHistory()
    {
        var session = Session("claude");
        // The fixture's next reply has no content blocks at all.
        standIn.NextReply = """{"content":[],"usage":{"input_tokens":5,"output_tokens":0}}""";
        await session.SendUserMessageAsync("hi", default);
        // The empty reply adds nothing, so only the user's message is in the history.
        Assert.Equal(ChatRole.User, session.History.Single().Role);
        await session.SendUserMessageAsync("again", default);
        // The next request must not contain an empty text block either.
        Assert.DoesNotContain("""{"type":"text","text":""}""", standIn.Requests[^1]);
        Assert.Contains("You said:\n\nagain", _observer.Texts);
    }

    [Fact]
    public async Task AnOllamaModelWithoutToolsIsToldOfRunBlocksInThePromptItSees()
    {
        // The model set here is one the test treats as lacking tools.
        var session = Session("ollama", model: "phi4");
        await session.SendUserMessageAsync("run `echo x`", default);
        Assert.Contains("done:0:x", _observer.Events);
        // The prompt must offer ```run blocks instead of the run_command tool.
        var prompt = session.BuildSystemPromptAsSent();
        Assert.Contains("```run", prompt);
        Assert.DoesNotContain("run_command", prompt);
        var request = standIn.Requests.Last(r => r.StartsWith("/api/chat "));
        // Slicing from the first space drops the path and keeps the JSON body. Its leading space
        // is whitespace to the parser. messages[0].content must equal the prompt exactly.
        Assert.Equal(prompt, (string?)System.Text.Json.Nodes.JsonNode.Parse(request[request.IndexOf(' ')..])!["messages"]![0]!["content"]);
    }

    [Fact]
    public async Task ManualCommandAndDiagnosticJoinTheHistory()
    {
        var session = Session();
        await session.RunManualCommandAsync("echo mine", default);
        // The manual command becomes the first history entry.
        Assert.Contains("echo mine", session.History.Single().Text);
        // The first diagnostic that does not change the system.
        var script = session.Diagnostics.First(d => !d.ChangesSystem);
        await session.RunDiagnosticAsync(script, default);
        Assert.Contains(script.Title, session.History[1].Text);
        Assert.Equal(ChatRole.Assistant, session.History[^1].Role);
        var log = session.Logger.CurrentPath;
        // Reset clears the history and switches to a new log file.
        session.Reset();
        Assert.Empty(session.History);
        Assert.NotEqual(log, session.Logger.CurrentPath);
    }

    [Fact]
    public async Task ServiceErrorIsReportedNotThrown()
    {
        var session = Session();
        // New settings with no key set, still pointing at the fixture.
        var settings = new AppSettings();
        settings.ForProvider("gemini").Endpoint = standIn.Url;
        session.ApplySettings(settings);
        await session.SendUserMessageAsync("hi", default);
        // SendUserMessageAsync reports the failure through the observer instead of throwing, while
        // TestConnectionAsync lets AiServiceException propagate.
        Assert.Contains(_observer.Events, e => e.StartsWith("error:Google Gemini: 403"));
        await Assert.ThrowsAsync<Core.Providers.AiServiceException>(() => session.TestConnectionAsync(default));
    }

    [Fact]
    public async Task RunnerTimesOutAndCancelsByKillingTheProcess()
    {
        var shell = Session().Shell;
        // A 300 ms timeout against a 20 s sleep: TimedOut is set, and output written before the
        // timeout is kept.
        var timedOut = await CommandRunner.RunAsync(shell, "echo start; sleep 20", TimeSpan.FromMilliseconds(300), default);
        Assert.True(timedOut.TimedOut);
        Assert.Equal("start", timedOut.Output);
        using var cts = new CancellationTokenSource(300);
        // Cancelled after 300 ms by the token. A Duration under 10 s shows the run was ended
        // rather than waited out.
        var cancelled = await CommandRunner.RunAsync(shell, "sleep 20 | cat", TimeSpan.FromMinutes(1), cts.Token);
        Assert.True(cancelled.Cancelled && cancelled.Duration < TimeSpan.FromSeconds(10));
        var failed = await CommandRunner.RunAsync(shell, "echo err >&2; exit 3", TimeSpan.FromMinutes(1), default);
        // stderr lands in Output, and exit 3 gives Success false.
        Assert.Equal((3, "err", false), (failed.ExitCode, failed.Output, failed.Success));
    }
}
