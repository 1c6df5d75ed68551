/*
 * Runs the real App headlessly. The assembly attribute has the Avalonia xUnit runner build the app
 * from DesktopTestApp, and each [AvaloniaFact] runs on the UI thread. Open writes settings.json,
 * sets Program.Args by reflection so MainWindow starts as if given --data-dir, and shows the
 * window. Tests then click by raising Click events, and poll with WaitFor for owned dialogs or for
 * text anywhere in the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using AiOsController.Core.Chat;
using AiOsController.Desktop;
using AiOsController.Desktop.Views;

[assembly: AvaloniaTestApplication(typeof(AiOsController.Tests.DesktopTestApp))]

namespace AiOsController.Tests;

public static class DesktopTestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}

/// <summary>Drives the real MainWindow, as started with --data-dir, against the stand-in.</summary>
public sealed class DesktopTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    private readonly string _dir = Directory.CreateTempSubdirectory("aios-desk").FullName;

    /// <summary>
    /// geminiKey is inserted as a raw JSON token: the default is a JSON string, while "null" leaves
    /// gemini without a key.
    /// </summary>
    private MainWindow Open(string geminiKey = "\"k\"")
    {
        File.WriteAllText(Path.Combine(_dir, "settings.json"),
            $$"""{"RenderMarkdown":false,"IncludeSystemProfile":false,"Providers":{"gemini":{"Endpoint":"{{standIn.Url}}","ApiKey":{{geminiKey}} } } }""");
        typeof(MainWindow).Assembly.GetType("AiOsController.Desktop.Program")!
            .GetProperty("Args")!.SetValue(null, new[] { "--data-dir", _dir });
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Up to 300 tries, 20 ms apart. Each try first runs queued UI jobs so pending dispatcher work
    /// can make progress before the check. Throws TimeoutException naming the type.
    /// </summary>
    private static async Task<T> WaitFor<T>(Func<T?> find) where T : class
    {
        for (int i = 0; i < 300; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (find() is { } found) return found;
            await Task.Delay(20);
        }
        throw new TimeoutException(typeof(T).Name);
    }

    /// <summary>
    /// The text of the first TextBlock in the logical tree that contains part.
    /// </summary>
    private static Task<string> WaitForText(Window w, string part)
        => WaitFor(() => w.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).FirstOrDefault(t => t?.Contains(part) == true));

    /// <summary>
    /// Raising ClickEvent directly runs the button's Click handlers without any pointer input.
    /// </summary>
    private static void Click(Window w, string name) => w.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task SendAndApproveRunsTheCommandAndShowsTheAnswer()
    {
        var w = Open();
        w.FindControl<TextBox>("InputBox")!.Text = "my ip 192.168.1.20, please run `echo hi`";
        Click(w, "SendButton");
        var approval = await WaitFor(() => w.OwnedWindows.OfType<ApprovalWindow>().FirstOrDefault());
        Assert.Equal("echo hi", approval.FindControl<TextBox>("CommandBox")!.Text);
        Click(approval, "RunButton");
        await WaitForText(w, "The command finished with exit code 0");
        await WaitForText(w, "▶ Command (approved by you)");
        // Only the IP address in the input was hidden.
        Assert.Equal("🛡 1 value hidden", w.FindControl<TextBlock>("PrivacyText")!.Text);
    }

    [AvaloniaFact]
    public async Task DenyingSendsTheCommentToTheAi()
    {
        var w = Open();
        w.FindControl<TextBox>("InputBox")!.Text = "run `touch /tmp/aios-desk`";
        Click(w, "SendButton");
        var approval = await WaitFor(() => w.OwnedWindows.OfType<ApprovalWindow>().FirstOrDefault());
        approval.FindControl<TextBox>("FeedbackBox")!.Text = "read only please";
        Click(approval, "DenyButton");
        await WaitForText(w, "Not executed — your comment: read only please");
        await WaitForText(w, "\"read only please\"");
    }

    [AvaloniaFact]
    public async Task MissingKeyOpensSettingsAndSavingStoresIt()
    {
        // With no key, opening the window must bring up SettingsWindow on its own.
        var w = Open(geminiKey: "null");
        var settings = await WaitFor(() => w.OwnedWindows.OfType<SettingsWindow>().FirstOrDefault());
        // The key box is found as the TextBox with a PasswordChar set.
        var keyBox = settings.GetLogicalDescendants().OfType<TextBox>().First(t => t.PasswordChar != default);
        keyBox.Text = "new-key";
        Click(settings, "SaveButton");
        await WaitForText(w, "Settings saved.");
        Assert.Contains("new-key", File.ReadAllText(Path.Combine(_dir, "settings.json")));
    }
}
