/*
 * Starts one shell command and gathers its stdout and stderr lines together until it exits, times
 * out or is cancelled. The timeout and the caller's token feed one linked token. When that token
 * fires, the whole process tree is killed, and the result records whether the caller or the
 * timeout stopped it.
 */
using System.Diagnostics;
using System.Text;
using AiOsController.Core.Platform;

namespace AiOsController.Core.Chat;

/// <summary>Runs one command in the shell: stdout and stderr together, a timeout, and cancellation that kills the process tree.</summary>
internal static class CommandRunner
{
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

    internal static async Task<CommandResult> RunAsync(ShellInfo shell, string command, TimeSpan timeout, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var output = new StringBuilder();
        using var process = new Process { StartInfo = shell.StartInfo(command) };
        // Both streams call this handler, possibly at the same time, so the lock guards the
        // builder; lines keep their order of arrival.
        DataReceivedEventHandler collect = (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            // A failure to start becomes a result whose output explains the failure, not an
            // exception.
            return new CommandResult { Output = "Could not start " + shell.Executable + ": " + ex.Message, Duration = watch.Elapsed };
        }
        // Closing stdin means a command that reads input sees end of input instead of waiting for
        // it.
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        bool stopped = false;
        try
        {
            await process.WaitForExitAsync(linked.Token);
            // The parameterless WaitForExit also waits until the redirected output has been read
            // to its end.
            process.WaitForExit();
        }
        catch (OperationCanceledException)
        {
            stopped = true;
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Waits at most three seconds for the killed process to go away.
            process.WaitForExit(3000);
        }
        string text;
        lock (output) text = output.ToString().TrimEnd();
        return new CommandResult
        {
            ExitCode = stopped ? null : process.ExitCode,
            Output = text,
            Duration = watch.Elapsed,
            Cancelled = stopped && ct.IsCancellationRequested,
            TimedOut = stopped && !ct.IsCancellationRequested,
        };
    }
}
