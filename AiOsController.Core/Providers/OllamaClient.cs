using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AiOsController.Core.Chat;
using static AiOsController.Core.Providers.AiClients;

namespace AiOsController.Core.Providers;

/// <summary>
/// A local Ollama over /api/chat. Models without tool support run commands through ```run fenced
/// blocks in their answer instead; the caller's system prompt then carries <see cref="RunBlockPrompt"/>.
/// </summary>
public sealed partial class OllamaClient : IAiClient
{
    private static readonly string Name = AiProvider.Describe("ollama").DisplayName;
    internal const string RunBlockPrompt =
        "You cannot call tools here. To run a command in the user's shell, write it in a fenced code block " +
        "with the info string run, one command per block:\n```run\ncommand\n```\nThen stop and wait: the result " +
        "comes back in a message that starts with [Command result].";

    private readonly HttpClient _http;
    private readonly string _endpoint;
    private readonly string _model;
    private bool? _supportsTools;

    internal OllamaClient(HttpClient http, string endpoint, string model, string? apiKey)
        => (_http, _endpoint, _model) = (http, endpoint, model);

    /// <summary>The installed models, and whether model supports tools (null when it is not installed).</summary>
    public static async Task<(IReadOnlyList<string> Models, bool? SupportsTools)> CheckConnectionAsync(
        string endpoint, string model, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var client = new OllamaClient(http, endpoint, model, null);
        var models = await client.ListModelsAsync(ct);
        return (models, models.Contains(ShortName(model)) ? await client.SupportsToolsAsync(ct) : null);
    }

    private Task<JsonNode> CallAsync(string path, JsonNode? body, CancellationToken ct)
        => AiClients.CallAsync(_http, Name, _endpoint, path, body, ct);

    private static string ShortName(string model) => model.EndsWith(":latest") ? model[..^":latest".Length] : model;

    internal async Task<bool> SupportsToolsAsync(CancellationToken ct)
    {
        if (_supportsTools is { } known) return known;
        var json = await CallAsync("/api/show", new JsonObject { ["model"] = _model }, ct);
        return (bool)(_supportsTools = json["capabilities"]?.AsArray().Any(c => Str(c) == "tools") == true);
    }

    async Task<AiReply> IAiClient.SendAsync(string systemPrompt, IReadOnlyList<ChatMessage> history, bool offerCommandTool, CancellationToken ct)
    {
        bool tools = offerCommandTool && await SupportsToolsAsync(ct);
        bool runBlocks = offerCommandTool && !tools;
        var messages = new JsonArray(new JsonObject
        {
            ["role"] = "system",
            ["content"] = systemPrompt,
        });
        foreach (var m in history)
        {
            if (m.Role == ChatRole.Tool)
                messages.Add(runBlocks
                    ? new JsonObject { ["role"] = "user", ["content"] = ResultPrefix + m.Text }
                    : new JsonObject { ["role"] = "tool", ["content"] = m.Text, ["tool_name"] = ToolName });
            else if (m.Role == ChatRole.User)
                messages.Add(new JsonObject { ["role"] = "user", ["content"] = m.Text });
            else
            {
                var message = new JsonObject { ["role"] = "assistant", ["content"] = m.Text };
                if (runBlocks)
                    message["content"] = string.Join("\n\n",
                        m.Calls.Select(c => $"```run\n{c.Command}\n```").Prepend(m.Text).Where(s => s.Length > 0));
                else if (m.Calls.Count > 0)
                    message["tool_calls"] = new JsonArray(m.Calls.Select(c => (JsonNode)new JsonObject
                    {
                        ["function"] = new JsonObject { ["name"] = ToolName, ["arguments"] = CommandArgs(c.Command) },
                    }).ToArray());
                messages.Add(message);
            }
        }
        var body = new JsonObject { ["model"] = _model, ["messages"] = messages, ["stream"] = false };
        if (tools)
            body["tools"] = new JsonArray(new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = ToolName,
                    ["description"] = ToolDescription,
                    ["parameters"] = ToolParameters(),
                },
            });

        var json = await CallAsync("/api/chat", body, ct);
        var text = Str(json["message"]?["content"]) ?? "";
        var calls = (json["message"]?["tool_calls"]?.AsArray() ?? [])
            .Select((c, i) => new ToolCall($"call_{i + 1}", Str(c?["function"]?["arguments"]?["command"]) ?? ""))
            .ToList();
        if (runBlocks)
        {
            foreach (Match block in RunBlock().Matches(text))
                calls.Add(new ToolCall($"run_{calls.Count + 1}", block.Groups[1].Value.Trim()));
            text = RunBlock().Replace(text, "");
        }
        return new AiReply(text.Trim(), calls,
            new TokenUsage(Num(json["prompt_eval_count"]), Num(json["eval_count"])));
    }

    async Task<IReadOnlyList<string>> IAiClient.ListModelsAsync(CancellationToken ct) => await ListModelsAsync(ct);

    private async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct)
    {
        var json = await CallAsync("/api/tags", null, ct);
        return (json["models"]?.AsArray() ?? []).Select(m => Str(m?["name"])).OfType<string>().Select(ShortName).ToList();
    }

    [GeneratedRegex(@"^[ \t]*```run[ \t]*\r?\n(.*?)^[ \t]*```[ \t]*$\r?\n?", RegexOptions.Multiline | RegexOptions.Singleline)]
    private static partial Regex RunBlock();
}
