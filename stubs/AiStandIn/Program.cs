// A stand-in for the Google Gemini, Anthropic Claude and Ollama HTTP APIs, for running and testing without
// those services. It is not the real services: its answers are computed from each request.
// Start: dotnet run --project stubs/AiStandIn -- --port 8787 [--key K]   (listens on 127.0.0.1 only)
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

int port = 8787;
string? key = null;
for (int i = 0; i + 1 < args.Length; i += 2)
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--key") key = args[i + 1];
var app = StandIn.Create(port, key);
await app.StartAsync();
Console.WriteLine($"AI stand-in (not the real services) listening on {string.Join(", ", app.Urls)}");
await app.WaitForShutdownAsync();

public static class StandIn
{
    static readonly string[] Gemini = ["gemini-2.5-flash", "gemini-2.5-pro", "gemini-2.5-flash-lite"];
    static readonly string[] Claude = ["claude-sonnet-4-5", "claude-opus-4-1", "claude-haiku-4-5"];
    static readonly Dictionary<string, bool> Ollama = new() { ["llama3.2"] = true, ["qwen2.5"] = true, ["phi4"] = false };
    static readonly string[] TextKeys = ["text", "content", "output", "command"];

    public static WebApplication Create(int port, string? requiredKey = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapGet("/v1beta/models", (HttpRequest req) => GeminiKey(req, requiredKey) ?? Json(new JsonObject
        {
            ["models"] = new JsonArray([.. Gemini.Select(m => GeminiModel(m, "generateContent", "countTokens")),
                GeminiModel("gemini-embedding-001", "embedContent")]),
        }));
        app.MapPost("/v1beta/models/{*rest}", async (string rest, HttpRequest req) =>
        {
            if (GeminiKey(req, requiredKey) is { } refused) return refused;
            var model = rest.Split(':')[0];
            // Only generateContent on the listed chat models is served here; any other method gets
            // this 404, including countTokens, which the model list above advertises, and
            // streamGenerateContent, both of which the real Gemini API accepts.
            if (!rest.EndsWith(":generateContent") || !Gemini.Contains(model))
                return GeminiError(404, $"models/{model} is not found for API version v1beta, or is not supported for generateContent.", "NOT_FOUND");
            var body = await Body(req);
            if ((body["contents"]?.AsArray() ?? []).SelectMany(c => c?["parts"]?.AsArray() ?? [])
                .Any(p => p?["functionCall"] is { } call && Str(p["thoughtSignature"]) != Signature(call)))
                return GeminiError(400, "Function call is missing a thought_signature in functionCall parts.", "INVALID_ARGUMENT");
            var parts = body["contents"]?.AsArray().LastOrDefault()?["parts"]?.AsArray() ?? [];
            var lastPart = parts.LastOrDefault();
            var result = lastPart?["functionResponse"] != null ? lastPart : null;
            var tool = Str(body["tools"]?[0]?["functionDeclarations"]?[0]?["name"]);
            var system = Join(body["systemInstruction"]);
            // The token counts i and o are estimates from the character count, (length + 3) / 4.
            // For example, 10 characters give 3 tokens. The real services count tokens with a
            // tokenizer.
            var (text, command, i, o) = Answer(system, Join(lastPart), result != null, tool != null, system + Join(body["contents"]));
            var call = new JsonObject { ["name"] = tool, ["args"] = Args(command ?? "") };
            var part = command == null ? new JsonObject { ["text"] = text }
                : new JsonObject { ["functionCall"] = call, ["thoughtSignature"] = Signature(call) };
            return Json(new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject
                {
                    ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(part) }, ["finishReason"] = "STOP",
                }),
                ["usageMetadata"] = new JsonObject { ["promptTokenCount"] = i, ["candidatesTokenCount"] = o, ["totalTokenCount"] = i + o },
                ["modelVersion"] = model,
            });
        });

        app.MapGet("/v1/models", (HttpRequest req) => ClaudeKey(req, requiredKey) ?? Json(new JsonObject
        {
            ["data"] = new JsonArray([.. Claude.Select(m => new JsonObject { ["type"] = "model", ["id"] = m })]),
            ["has_more"] = false,
        }));
        app.MapPost("/v1/messages", async (HttpRequest req) =>
        {
            // This checks only x-api-key. The real Anthropic API also rejects a request that lacks
            // the anthropic-version header, but this stub ignores that header and all others.
            if (ClaudeKey(req, requiredKey) is { } refused) return refused;
            var body = await Body(req);
            var model = Str(body["model"]) ?? "";
            if (!Claude.Contains(model)) return ClaudeError(404, "not_found_error", $"model: {model}");
            var content = body["messages"]?.AsArray().LastOrDefault()?["content"];
            var lastBlock = (content as JsonArray)?.LastOrDefault() ?? content;
            var result = Str((lastBlock as JsonObject)?["type"]) == "tool_result" ? lastBlock : null;
            var tool = Str(body["tools"]?[0]?["name"]);
            var system = Join(body["system"]);
            var (text, command, i, o) = Answer(system, Join(lastBlock), result != null, tool != null, system + Join(body["messages"]));
            var block = command == null ? new JsonObject { ["type"] = "text", ["text"] = text }
                : new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N"), ["name"] = tool, ["input"] = Args(command) };
            return Json(new JsonObject
            {
                ["id"] = "msg_" + Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant",
                ["model"] = model, ["content"] = new JsonArray(block),
                ["stop_reason"] = command == null ? "end_turn" : "tool_use", ["stop_sequence"] = null,
                ["usage"] = new JsonObject { ["input_tokens"] = i, ["output_tokens"] = o },
            });
        });

        // Each entry carries only a name with ":latest" appended. Real Ollama also reports fields
        // such as size, digest and modified_at for each model.
        app.MapGet("/api/tags", () => Json(new JsonObject
        {
            ["models"] = new JsonArray([.. Ollama.Keys.Select(m => new JsonObject { ["name"] = m + ":latest" })]),
        }));
        app.MapPost("/api/show", async (HttpRequest req) =>
        {
            var body = await Body(req);
            var model = ShortName(Str(body["model"] ?? body["name"]));
            return !Ollama.TryGetValue(model, out var tools) ? OllamaNotFound(model)
                : Json(new JsonObject { ["capabilities"] = tools ? new JsonArray("completion", "tools") : new JsonArray("completion") });
        });
        // The stub never reads the stream field and always answers with one complete JSON object.
        // Ollama streams newline-delimited chunks unless the request sets stream to false.
        app.MapPost("/api/chat", async (HttpRequest req) =>
        {
            var body = await Body(req);
            var model = ShortName(Str(body["model"]));
            if (!Ollama.TryGetValue(model, out var canTools)) return OllamaNotFound(model);
            var tool = Str(body["tools"]?[0]?["function"]?["name"]);
            if (tool != null && !canTools)
                return Json(new JsonObject { ["error"] = $"registry.ollama.ai/library/{model}:latest does not support tools" }, 400);
            var messages = body["messages"]?.AsArray() ?? [];
            var last = messages.LastOrDefault();
            var system = string.Join("\n", messages.Where(m => Str(m?["role"]) == "system").Select(m => Str(m?["content"])));
            var (text, command, i, o) = Answer(system, Str(last?["content"]) ?? "", Str(last?["role"]) == "tool", tool != null, Join(messages));
            var message = new JsonObject { ["role"] = "assistant", ["content"] = text };
            if (command != null)
                message["tool_calls"] = new JsonArray(new JsonObject { ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = Args(command) } });
            return Json(new JsonObject
            {
                ["model"] = Str(body["model"]), ["created_at"] = DateTime.UtcNow.ToString("o"), ["message"] = message,
                ["done"] = true, ["done_reason"] = "stop", ["prompt_eval_count"] = i, ["eval_count"] = o,
            });
        });
        return app;
    }

    // The reply to the last message (a summary of a command result, a command to run, or an echo) and the token counts.
    static (string Text, string? Command, int In, int Out) Answer(string system, string last, bool isResult, bool tools, string sent)
    {
        (string, string?, int, int) Reply(string text, string? command = null)
            => (text, command, (sent.Length + 3) / 4, ((text + command).Length + 3) / 4);
        const string ResultPrefix = "[Command result]";
        if (isResult || last.StartsWith(ResultPrefix))
            return Reply(Summary(isResult ? last : last[ResultPrefix.Length..]));
        var unfenced = Regex.Replace(last, "```.*?(```|$)", "", RegexOptions.Singleline);
        var command = Regex.Match(unfenced, "`([^`\r\n]+)`") is { Success: true } m ? m.Groups[1].Value.Trim() : null;
        if (command != null && tools) return Reply("", command);
        if (command != null && system.Contains("```run"))
            return Reply($"I will run `{command}` for you.\n\n```run\n{command}\n```");
        return Reply("You said:\n\n" + last.Trim());
    }

    static string Summary(string result)
    {
        if (Regex.IsMatch(result, @"\buser (has )?(refused|denied|declined)|(refused|denied|declined) by the user", RegexOptions.IgnoreCase))
        {
            var reason = Regex.Match(result, @"(?:reason|feedback)\s*:\s*(.+)", RegexOptions.IgnoreCase);
            return reason.Success ? $"The user refused to run the command, saying: \"{reason.Groups[1].Value.Trim()}\"."
                : "The user refused to run the command and gave no reason.";
        }
        var exit = Regex.Match(result, @"^\s*Exit code:\s*(-?\d+)", RegexOptions.Multiline);
        var lines = result.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("Exit code:")).ToList();
        return $"The command finished with exit code {(exit.Success ? exit.Groups[1].Value : "unknown")}: " +
            $"{lines.Count} line{(lines.Count == 1 ? "" : "s")} of output. First line: `{lines.FirstOrDefault()}`.";
    }

    static IEnumerable<string> Texts(JsonNode? n) => n switch
    {
        JsonArray a => a.SelectMany(Texts),
        JsonObject o => o.Where(p => p.Value is not JsonValue || TextKeys.Contains(p.Key)).SelectMany(p => Texts(p.Value)),
        _ => Str(n) is { } s ? [s] : [],
    };

    static JsonObject Args(string command) => new() { ["command"] = command };
    // The signature the stand-in gives a functionCall part and wants back with it: a hash of the call.
    static string Signature(JsonNode call) => Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(Str(call["name"]) + "\n" + Str(call["args"]?["command"]))));
    static string Join(JsonNode? n) => string.Join("\n", Texts(n));
    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static string ShortName(string? model) => (model ?? "").Replace(":latest", "");
    static async Task<JsonObject> Body(HttpRequest req)
    {
        var text = await new StreamReader(req.Body).ReadToEndAsync();
        Console.WriteLine($"{req.Method} {req.Path} {text.ReplaceLineEndings(" ")}");
        return JsonNode.Parse(text) as JsonObject ?? new();
    }
    static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static IResult Json(JsonNode node, int status = 200) => Results.Content(node.ToJsonString(Relaxed), "application/json", null, status);

    static JsonObject GeminiModel(string name, params string[] methods)
        => new() { ["name"] = "models/" + name, ["supportedGenerationMethods"] = JsonSerializer.SerializeToNode(methods) };

    static IResult? GeminiKey(HttpRequest req, string? required)
    {
        string? key = req.Headers["x-goog-api-key"].FirstOrDefault() ?? req.Query["key"].FirstOrDefault();
        if (string.IsNullOrEmpty(key))
            return GeminiError(403, "Method doesn't allow unregistered callers (callers without established identity). " +
                "Please use API Key or other form of API consumer identity to call this API.", "PERMISSION_DENIED");
        return required != null && key != required
            ? GeminiError(400, "API key not valid. Please pass a valid API key.", "INVALID_ARGUMENT", "API_KEY_INVALID") : null;
    }

    static IResult GeminiError(int code, string message, string status, string? reason = null)
    {
        var error = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status };
        if (reason != null)
            error["details"] = new JsonArray(new JsonObject { ["@type"] = "type.googleapis.com/google.rpc.ErrorInfo", ["reason"] = reason });
        return Json(new JsonObject { ["error"] = error }, code);
    }

    static IResult? ClaudeKey(HttpRequest req, string? required)
    {
        var key = req.Headers["x-api-key"].FirstOrDefault();
        return string.IsNullOrEmpty(key) ? ClaudeError(401, "authentication_error", "x-api-key header is required")
            : required != null && key != required ? ClaudeError(401, "authentication_error", "invalid x-api-key") : null;
    }

    static IResult ClaudeError(int code, string type, string message)
        => Json(new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } }, code);

    static IResult OllamaNotFound(string model)
        => Json(new JsonObject { ["error"] = $"model \"{model}\" not found, try pulling it first" }, 404);
}
