using AiOsController.Core.Chat;
using AiOsController.Core.Providers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace AiOsController.Tests;

public sealed class StandInFixture : IAsyncLifetime
{
    private readonly WebApplication _app = StandIn.Create(0);
    public string Url => _app.Urls.First();
    public HttpClient Http { get; } = new();
    /// <summary>The path and body of each request the stand-in received.</summary>
    public List<string> Requests { get; } = new();
    /// <summary>When set, the next POST is answered with this JSON instead of the stand-in's own answer.</summary>
    public string? NextReply { get; set; }

    public StandInFixture() => _app.Use(async (context, next) =>
    {
        context.Request.EnableBuffering();
        Requests.Add(context.Request.Path + " " + await new StreamReader(context.Request.Body).ReadToEndAsync());
        context.Request.Body.Position = 0;
        if (context.Request.Method == "POST" && NextReply is { } reply)
        {
            NextReply = null;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(reply);
        }
        else await next();
    });

    public Task InitializeAsync() => _app.StartAsync();

    public async Task DisposeAsync()
    {
        Http.Dispose();
        await _app.DisposeAsync();
    }
}

public sealed class ProviderTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    private IAiClient Client(string id, string? key = "k", string? model = null)
        => AiClients.Create(id, standIn.Url, model ?? AiProvider.Describe(id).DefaultModel, key, standIn.Http);

    private static ChatMessage User(string text) => new() { Role = ChatRole.User, Text = text };

    /// <summary>Asks for a command, then sends its result back.</summary>
    private static async Task<(AiReply Call, AiReply Answer)> RunTurnAsync(IAiClient client, string system = "sys")
    {
        var history = new List<ChatMessage> { User("please run `uname -a`") };
        var call = await client.SendAsync(system, history, true, default);
        Assert.Equal("uname -a", Assert.Single(call.Calls).Command);
        history.Add(new ChatMessage { Role = ChatRole.Assistant, Text = call.Text, Calls = [.. call.Calls] });
        history.Add(new ChatMessage { Role = ChatRole.Tool, CallId = call.Calls[0].Id, Text = "Exit code: 0\nLinux box\n" });
        var answer = await client.SendAsync(system, history, true, default);
        Assert.Contains("exit code 0", answer.Text);
        Assert.Empty(answer.Calls);
        return (call, answer);
    }

    [Theory]
    [InlineData("gemini")]
    [InlineData("claude")]
    [InlineData("ollama")]
    public async Task A_turn_runs_a_command_and_the_models_are_listed(string id)
    {
        var client = Client(id);
        var (call, _) = await RunTurnAsync(client);
        Assert.True(call.Usage.InputTokens > 0 && call.Usage.OutputTokens > 0);
        Assert.Contains(AiProvider.Describe(id).DefaultModel, await client.ListModelsAsync(default));
    }

    [Theory]
    [InlineData("gemini")]
    [InlineData("claude")]
    [InlineData("ollama")]
    public async Task Without_the_tool_the_request_carries_none(string id)
    {
        var reply = await Client(id).SendAsync("sys", [User("what does `ls` do?")], false, default);
        Assert.Empty(reply.Calls);
        Assert.Equal("You said:\n\nwhat does `ls` do?", reply.Text);
    }

    [Fact]
    public async Task An_ollama_model_without_tools_runs_commands_through_run_blocks()
    {
        var (call, _) = await RunTurnAsync(Client("ollama", model: "phi4"), OllamaClient.RunBlockPrompt);
        Assert.Equal("run_1", call.Calls[0].Id);
        Assert.DoesNotContain("```", call.Text);
    }

    [Theory]
    [InlineData("gemini", "Google Gemini: 403 Forbidden — Method doesn't allow unregistered callers")]
    [InlineData("claude", "Anthropic Claude: 401 Unauthorized — x-api-key header is required")]
    public async Task A_missing_key_is_refused_with_a_readable_message(string id, string expected)
    {
        var e = await Assert.ThrowsAsync<AiServiceException>(
            () => Client(id, key: null).SendAsync("sys", [User("hi")], true, default));
        Assert.StartsWith(expected, e.Message);
    }

    [Fact]
    public async Task An_unreachable_service_is_reported()
    {
        var client = AiClients.Create("ollama", "http://127.0.0.1:1", "llama3.2", null, standIn.Http);
        var e = await Assert.ThrowsAsync<AiServiceException>(() => client.ListModelsAsync(default));
        Assert.StartsWith("Cannot reach Ollama (local) at http://127.0.0.1:1: ", e.Message);
    }

    [Theory]
    [InlineData("llama3.2", true)]
    [InlineData("phi4", false)]
    [InlineData("mistral", null)]
    public async Task Check_connection_lists_models_and_tool_support(string model, bool? tools)
    {
        var (models, supportsTools) = await OllamaClient.CheckConnectionAsync(standIn.Url, model, default);
        Assert.Equal(["llama3.2", "qwen2.5", "phi4"], models);
        Assert.Equal(tools, supportsTools);
    }
}
