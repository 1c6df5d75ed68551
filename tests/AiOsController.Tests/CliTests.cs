/*
 * Runs the built aioscli.dll with dotnet as a child process. Each test writes a whole scripted
 * stdin and closes it, reads all of stdout, and requires exit code 0. Settings writes a
 * settings.json into the per-instance temp folder with every provider pointed at the fixture URL,
 * and returns that folder for --data-dir. Each input line is one thing typed by the user: a chat
 * message, an answer to a prompt, or a slash command. Every script ends with /exit.
 */
using System.Diagnostics;

namespace AiOsController.Tests;

/// <summary>Drives the real aioscli with redirected input against the stand-in.</summary>
public sealed class CliTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    private readonly string _dir = Directory.CreateTempSubdirectory("aios-cli").FullName;

    private async Task<string> RunAsync(string input, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = _dir };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "aioscli.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Closing stdin after the write lets the CLI see end of input. Stdout is read to the end
        // before waiting for exit, so a full output pipe cannot stall the child.
        using var p = Process.Start(psi)!;
        await p.StandardInput.WriteAsync(input);
        p.StandardInput.Close();
        var output = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    private string Settings(string provider)
    {
        // With $$, only {{...}} interpolates, so single braces stay literal JSON. Only gemini gets
        // a key; claude has none.
        File.WriteAllText(Path.Combine(_dir, "settings.json"), $$"""
            {"ActiveProvider":"{{provider}}","IncludeSystemProfile":false,"Providers":{
              "gemini":{"Endpoint":"{{standIn.Url}}","ApiKey":"k"},
              "claude":{"Endpoint":"{{standIn.Url}}"},
              "ollama":{"Endpoint":"{{standIn.Url}}"} } }
            """);
        return _dir;
    }

    [Fact]
    public async Task ChatTurnWithApprovalEditAndRefusal()
    {
        // "y" approves the first command. "e" followed by a line replaces the second command. The
        // delete command is refused with the comment "not now", which must reach the last Gemini
        // answer.
        var output = await RunAsync("please run `echo one`\ny\nrun `echo two`\ne\necho three\nrun `rm -rf /tmp/aios-x`\nnot now\n/usage\n/exit\n",
            "--data-dir", Settings("gemini"));
        Assert.Contains("exit code 0: 1 line of output. First line: `one`", output);
        Assert.Contains("First line: `The user changed the command to: echo three`", output);
        Assert.Contains("WARNING: this command deletes files or folders.", output);
        Assert.Contains("Not executed. not now", output);
        Assert.Contains("not now", output[output.LastIndexOf("Google Gemini:")..]);
        Assert.DoesNotContain("input: 0,", output);
    }

    [Fact]
    public async Task KeyPromptProviderModelAndApprovalCommands()
    {
        // Starting on claude with no key: the empty first line skips the key prompt. /provider
        // claude prompts again and "new-key" is saved. Then an unknown provider, a model whose
        // "models/" prefix is dropped on output, the model list, /test, and chat-only mode, under
        // which `echo x` must not run. "/mask never" must print the usage, and "/mask always" must
        // be saved to settings.json.
        var output = await RunAsync("\n/provider claude\nnew-key\n/provider nope\n/model models/claude-haiku-4-5\n/models\n/test\n/approve chat\nrun `echo x`\n/approve\n/mask never\n/mask always\n/exit\n",
            "--data-dir", Settings("claude"), "--model", "claude-opus-4-1");
        Assert.Contains("No/new API key for Anthropic Claude", output);
        Assert.Contains("Skipped. Use /key later.", output);
        Assert.Contains("API key saved", output);
        Assert.Contains("Unknown provider. Use: gemini, claude or ollama", output);
        Assert.Contains("Model: claude-haiku-4-5", output);
        Assert.Contains("  - claude-sonnet-4-5", output);
        Assert.Contains("OK — Anthropic Claude answered:", output);
        Assert.DoesNotContain("[exit", output);
        Assert.Contains("Approval mode: AskEveryCommand", output);
        Assert.Contains("Use: /mask off | cloud | always", output);
        var saved = File.ReadAllText(Path.Combine(_dir, "settings.json"));
        Assert.Contains("\"Mode\": \"Always\"", saved);
        Assert.Contains("new-key", saved);
    }

    [Fact]
    public async Task MaskingPreviewExportAndNoSave()
    {
        var dir = Settings("gemini");
        var before = File.ReadAllText(Path.Combine(dir, "settings.json"));
        // Triple quotes enclose a multi-line message. The export into "none/x.md" must fail, the
        // masked export must omit the password and the full export must keep it, and /new must
        // leave nothing masked. With --no-save, settings.json must stay byte-identical.
        var output = await RunAsync("\"\"\"\nmy ip 192.168.1.20\npassword=hunter2\n\"\"\"\n/masked\n/preview mac aa:bb:cc:dd:ee:ff\n/export-masked m.md\n/export none/x.md\n/export all.md\n/new\n/masked\n/exit\n",
            "--data-dir", dir, "--no-save", "--provider", "gemini");
        Assert.Contains("[LAN_IP_1]       192.168.1.20", output);
        Assert.Contains("1 IP address, 1 password", output);
        Assert.Contains("mac [MAC_1]", output);
        Assert.Contains("Export failed: ", output);
        Assert.DoesNotContain("hunter2", File.ReadAllText(Path.Combine(dir, "m.md")));
        Assert.Contains("hunter2", File.ReadAllText(Path.Combine(dir, "all.md")));
        Assert.Contains("Nothing has been masked in this chat yet.", output);
        Assert.Equal(before, File.ReadAllText(Path.Combine(dir, "settings.json")));
    }

    [Fact]
    public async Task DiagnosticsRunAndSysinfo()
    {
        // flushdns changes the system and is refused with "n" at its confirmation; overview runs
        // and its output joins the chat. /sysinfo must report bash as the shell and the settings
        // path.
        var output = await RunAsync("/diag\n/diag flushdns\nn\n/diag overview\n/run echo mine\n/sysinfo\n/prompt\n/exit\n", "--data-dir", Settings("gemini"));
        Assert.Contains("[changes system]", output);
        Assert.Contains("changes your system. Continue? (y/n)", output);
        Assert.Contains("You said:\n\nI ran the diagnostic", output);
        Assert.Contains("The output was added to the chat", output);
        Assert.Contains("- Shell: bash", output);
        Assert.Contains("- Settings: " + Path.Combine(_dir, "settings.json"), output);
        Assert.Contains("COMMANDS", output);
    }
}
