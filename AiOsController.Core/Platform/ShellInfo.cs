using System.Diagnostics;

namespace AiOsController.Core.Platform;

/// <summary>The shell that runs commands: PowerShell on Windows, bash (else sh) on Linux, zsh/bash on macOS.</summary>
public sealed class ShellInfo
{
    public string LanguageName { get; }
    public string Executable { get; }
    internal bool IsPowerShell => LanguageName == "PowerShell";

    private ShellInfo(string languageName, string executable)
    {
        LanguageName = languageName;
        Executable = executable;
    }

    internal static ShellInfo For(SystemProfile profile)
    {
        if (profile.IsWindows)
            return new ShellInfo("PowerShell", FindOnPath("pwsh.exe") ?? "powershell.exe");
        string[] order = profile.Family == OsFamily.MacOs ? ["zsh", "bash", "sh"] : ["bash", "sh"];
        foreach (var name in order)
            if (FindOnPath(name) is { } path)
                return new ShellInfo(name, path);
        return new ShellInfo("sh", "/bin/sh");
    }

    private static string? FindOnPath(string file)
        => (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, file))
            .FirstOrDefault(File.Exists);

    internal ProcessStartInfo StartInfo(string command)
    {
        var psi = new ProcessStartInfo(Executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (IsPowerShell)
            foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-Command" }) psi.ArgumentList.Add(a);
        else
            psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(command);
        return psi;
    }
}
