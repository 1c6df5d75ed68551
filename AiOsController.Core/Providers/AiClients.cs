/*
 * Builds the client for a provider id and holds what the clients share: the single run_command
 * tool definition, the plain-text forms of a command call and its result, tolerant JSON readers,
 * and one HTTP call routine. Create picks the client by the id that AiProvider.Describe returns,
 * and any id other than claude or ollama gets a Gemini client. CallAsync sends the request and
 * returns the parsed JSON. HTTP, timeout and JSON failures become AiServiceException, while a
 * cancellation the caller asked for passes through unchanged.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiOsController.Core.Providers;

/// <summary>The factory of the provider clients and the HTTP and JSON code they share.</summary>
internal static class AiClients
{
    internal const string ToolName = "run_command";
    internal const string ToolDescription =
        "Run a command in the user's shell on this computer and get its output (stdout and stderr) and exit code.";

    /// <summary>Starts a command's result when it goes to the AI as plain text.</summary>
    internal const string ResultPrefix = "[Command result]\n";

    /// <summary>A command call written as plain text, for requests that carry no tool blocks.</summary>
    internal static string CallAsText(string command) => $"[Ran command] `{command}`";

    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    internal static IAiClient Create(string providerId, string endpoint, string model, string? apiKey, HttpClient http)
        => AiProvider.Describe(providerId).Id switch
        {
            "claude" => new ClaudeClient(http, endpoint, model, apiKey),
            "ollama" => new OllamaClient(http, endpoint, model, apiKey),
            _ => new GeminiClient(http, endpoint, model, apiKey),
        };

    /// <summary>The JSON schema of the tool's one parameter, "command".</summary>
    internal static JsonObject ToolParameters() => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["command"] = new JsonObject { ["type"] = "string", ["description"] = "The command line to run." },
        },
        ["required"] = new JsonArray("command"),
    };

    internal static JsonObject CommandArgs(string command) => new() { ["command"] = command };

    internal static string? Str(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// A missing, non-numeric or non-integer node reads as 0, just as Str gives null for anything
    /// that is not a JSON string.
    /// </summary>
    internal static long Num(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;

    /// <summary>Adds a part to the last turn when it has the same role, else starts a new turn.</summary>
    internal static void AddPart(JsonArray turns, string role, string partsKey, JsonNode part)
    {
        // Consecutive parts of one role are merged. For example, with turns [{role:user,
        // parts:[a]}], adding part b for user gives parts [a, b], while adding it for model
        // appends a second turn.
        if (turns.Count > 0 && turns[^1] is JsonObject last && Str(last["role"]) == role)
            last[partsKey]!.AsArray().Add(part);
        else
            turns.Add(new JsonObject { ["role"] = role, [partsKey] = new JsonArray(part) });
    }

    /// <summary>Calls the API: a POST when body is given, else a GET. Failures become AiServiceException.</summary>
    internal static async Task<JsonNode> CallAsync(HttpClient http, string name, string endpoint, string path,
        JsonNode? body, CancellationToken ct, params (string Name, string? Value)[] headers)
    {
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post,
            endpoint.TrimEnd('/') + path);
        if (body != null)
            request.Content = new StringContent(body.ToJsonString(Relaxed), Encoding.UTF8, "application/json");
        // Headers whose value is null are skipped, so a client can pass an optional key header
        // unconditionally.
        foreach (var (header, value) in headers)
            if (value != null) request.Headers.TryAddWithoutValidation(header, value);
        try
        {
            using var response = await http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                throw new AiServiceException($"{name}: {(int)response.StatusCode} " +
                    $"{response.ReasonPhrase ?? response.StatusCode.ToString()} — {ErrorMessage(text)}");
            // A body that is the JSON literal null parses to null and is replaced by an empty
            // object.
            return JsonNode.Parse(text) ?? new JsonObject();
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            // The token is not cancelled here, so the cancellation comes from HttpClient's own
            // timeout rather than from the user.
            throw new AiServiceException($"{name} did not answer in time.", e);
        }
        catch (HttpRequestException e)
        {
            throw new AiServiceException($"Cannot reach {name} at {endpoint}: {e.Message}", e);
        }
        catch (JsonException e)
        {
            throw new AiServiceException($"{name} sent an answer that is not valid JSON: {e.Message}", e);
        }
    }

    private static string ErrorMessage(string body)
    {
        try
        {
            var error = (JsonNode.Parse(body) as JsonObject)?["error"];
            // The error field may be a plain string or an object with a message; an empty result
            // falls through to the raw body.
            if ((Str(error) ?? Str(error?["message"])) is { Length: > 0 } message) return message;
        }
        catch (JsonException) { }
        body = body.Trim();
        // An 800-character body, such as an HTML error page, is cut to its first 500 characters
        // plus an ellipsis.
        return body.Length == 0 ? "(no details)" : body.Length > 500 ? body[..500] + "…" : body;
    }
}
