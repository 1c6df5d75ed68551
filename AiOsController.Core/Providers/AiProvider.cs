using AiOsController.Core.Chat;

namespace AiOsController.Core.Providers;

public sealed record ProviderDescriptor(
    string Id,
    string DisplayName,
    bool RequiresApiKey,
    string KeyUrl,
    IReadOnlyList<string> SuggestedModels)
{
    internal string DefaultModel => SuggestedModels[0];
    internal string DefaultEndpoint { get; init; } = "";
    internal bool IsLocal => !RequiresApiKey;
}

public static class AiProvider
{
    public static IReadOnlyList<ProviderDescriptor> All { get; } =
    [
        new("gemini", "Google Gemini", true, "https://aistudio.google.com/apikey",
            ["gemini-2.5-flash", "gemini-2.5-pro", "gemini-2.5-flash-lite"])
            { DefaultEndpoint = "https://generativelanguage.googleapis.com" },
        new("claude", "Anthropic Claude", true, "https://console.anthropic.com/settings/keys",
            ["claude-sonnet-4-5", "claude-opus-4-1", "claude-haiku-4-5"])
            { DefaultEndpoint = "https://api.anthropic.com" },
        new("ollama", "Ollama (local)", false, "https://ollama.com/download",
            ["llama3.2", "qwen2.5", "phi4"])
            { DefaultEndpoint = "http://localhost:11434" },
    ];

    /// <summary>The descriptor of a provider id (ignoring case); an unknown id gives the first provider.</summary>
    public static ProviderDescriptor Describe(string? id)
        => All.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}

/// <summary>What the AI answered: text, and/or commands it wants to run.</summary>
internal sealed record AiReply(string Text, IReadOnlyList<ToolCall> Calls, TokenUsage Usage);

/// <summary>A failure of the AI service, with a message fit for the user.</summary>
public sealed class AiServiceException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>One client per provider, over its HTTP API.</summary>
internal interface IAiClient
{
    /// <summary>
    /// Sends the chat. history holds the real values already masked by the caller. When
    /// offerCommandTool is false the request carries no command tool.
    /// </summary>
    Task<AiReply> SendAsync(string systemPrompt, IReadOnlyList<ChatMessage> history, bool offerCommandTool, CancellationToken ct);

    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct);
}
