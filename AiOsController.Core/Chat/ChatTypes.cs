using AiOsController.Core.Platform;

namespace AiOsController.Core.Chat;

/// <summary>What the session reports while it works; every member may be called from any thread.</summary>
public interface IChatObserver
{
    void AssistantText(string providerName, string text);
    void CommandStarting(string command, bool autoApproved);
    void CommandFinished(string label, CommandResult result);
    void CommandDenied(string command, string? feedback);
    void Info(string text);
    void Error(string text);
    void UsageUpdated(TokenUsage total);
    void MaskingUpdated(int maskedValues, bool active);
    void BusyChanged(bool busy, string? status);
}

public readonly record struct TokenUsage(long InputTokens, long OutputTokens)
{
    public static TokenUsage operator +(TokenUsage a, TokenUsage b)
        => new(a.InputTokens + b.InputTokens, a.OutputTokens + b.OutputTokens);
}

public sealed class CommandResult
{
    public int? ExitCode { get; init; }
    public string Output { get; init; } = "";
    public TimeSpan Duration { get; init; }
    public bool TimedOut { get; init; }
    public bool Cancelled { get; init; }
    public bool Success => ExitCode == 0 && !TimedOut && !Cancelled;
}

public sealed class ApprovalRequest(string command, RiskAssessment risk, ShellInfo shell)
{
    public string Command { get; } = command;
    public RiskAssessment Risk { get; } = risk;
    public ShellInfo Shell { get; } = shell;
}

public sealed class ApprovalDecision
{
    public bool Approved { get; private init; }
    public string Command { get; private init; } = "";
    internal string? Feedback { get; private init; }

    public static ApprovalDecision Run(string command) => new() { Approved = true, Command = command };
    public static ApprovalDecision Deny(string? feedback = null) => new() { Feedback = feedback };
}

public enum ChatRole { User, Assistant, Tool }

/// <summary>
/// One message of the chat, kept with the real values; masking is applied when it is sent.
/// An assistant message may ask for commands (Calls); a Tool message answers one call.
/// </summary>
public sealed class ChatMessage
{
    public ChatRole Role { get; init; }
    public string Text { get; init; } = "";
    internal List<ToolCall> Calls { get; init; } = new();
    internal string? CallId { get; init; }
}

/// <summary>A command the AI asked for; Signature is the opaque value Gemini wants back with the call.</summary>
internal sealed record ToolCall(string Id, string Command, string? Signature = null);
