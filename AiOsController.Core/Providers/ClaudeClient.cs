using System.Text.Json.Nodes;
using AiOsController.Core.Chat;
using static AiOsController.Core.Providers.AiClients;

namespace AiOsController.Core.Providers;

/// <summary>Anthropic Claude over the Messages API with tool use.</summary>
internal sealed class ClaudeClient(HttpClient http, string endpoint, string model, string? apiKey) : IAiClient
{
    private static readonly string Name = AiProvider.Describe("claude").DisplayName;

    private Task<JsonNode> CallAsync(string path, JsonNode? body, CancellationToken ct)
        => AiClients.CallAsync(http, Name, endpoint, path, body, ct,
            ("x-api-key", apiKey), ("anthropic-version", "2023-06-01"));

    public async Task<AiReply> SendAsync(string systemPrompt, IReadOnlyList<ChatMessage> history, bool offerCommandTool, CancellationToken ct)
    {
        // Without tools the API refuses tool blocks, so earlier calls and results then go as text.
        static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };
        var messages = new JsonArray();
        foreach (var m in history)
        {
            if (m.Role == ChatRole.Tool)
            {
                AddPart(messages, "user", "content", offerCommandTool
                    ? new JsonObject { ["type"] = "tool_result", ["tool_use_id"] = m.CallId, ["content"] = m.Text }
                    : Text(ResultPrefix + m.Text));
                continue;
            }
            var role = m.Role == ChatRole.User ? "user" : "assistant";
            if (m.Text.Length > 0 || m.Calls.Count == 0)
                AddPart(messages, role, "content", Text(m.Text));
            foreach (var call in m.Calls)
                AddPart(messages, role, "content", offerCommandTool
                    ? new JsonObject { ["type"] = "tool_use", ["id"] = call.Id, ["name"] = ToolName, ["input"] = CommandArgs(call.Command) }
                    : Text(CallAsText(call.Command)));
        }
        var body = new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = 4096,
            ["system"] = systemPrompt,
            ["messages"] = messages,
        };
        if (offerCommandTool)
            body["tools"] = new JsonArray(new JsonObject
            {
                ["name"] = ToolName,
                ["description"] = ToolDescription,
                ["input_schema"] = ToolParameters(),
            });

        var json = await CallAsync("/v1/messages", body, ct);
        var text = "";
        var calls = new List<ToolCall>();
        foreach (var block in json["content"]?.AsArray() ?? [])
            switch (Str(block?["type"]))
            {
                case "text": text += Str(block!["text"]); break;
                case "tool_use":
                    calls.Add(new ToolCall(Str(block!["id"]) ?? $"call_{calls.Count + 1}", Str(block["input"]?["command"]) ?? ""));
                    break;
            }
        var usage = json["usage"];
        return new AiReply(text.Trim(), calls, new TokenUsage(Num(usage?["input_tokens"]), Num(usage?["output_tokens"])));
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct)
    {
        var json = await CallAsync("/v1/models?limit=1000", null, ct);
        return (json["data"]?.AsArray() ?? []).Select(m => Str(m?["id"])).OfType<string>().ToList();
    }
}
