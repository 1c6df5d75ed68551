/*
 * Builds modal Avalonia dialogs in code. MessageAsync, ConfirmAsync and InputAsync each assemble a
 * body control and pass it, with (label, result, accent) button tuples, to ShowCoreAsync.
 * ShowCoreAsync places the body above a right-aligned button row, shows the window modally over
 * the owner, and returns the clicked button's result object, or null on Escape. Each caller maps
 * that object to its own return type. ShellOpen separately launches a target with the OS default
 * handler.
 */
using Avalonia.Controls;

namespace AiOsController.Desktop.Views;

/// <summary>Styled in-app modal dialogs (replaces native MessageBox/InputBox).</summary>
public static class Dialogs
{
    public static readonly Avalonia.Media.FontFamily Mono =
        new("Cascadia Mono, Consolas, DejaVu Sans Mono, Menlo, monospace");

    public static async Task MessageAsync(Window owner, string title, string text, bool mono = false)
    {
        // With mono set, the text goes in a read-only wrapping TextBox in the monospace font, and
        // mono is also passed as large, giving a resizable 860x620 window. Otherwise it goes in a
        // selectable text block capped at 520 wide.
        Control body = mono
            ? new TextBox { Text = text, IsReadOnly = true, AcceptsReturn = true,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            FontFamily = Mono, FontSize = 13 }
            : new SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520 };
        await ShowAsync(owner, title, body, mono, ("OK", true, true));
    }

    public static async Task<bool> ConfirmAsync(Window owner, string title, string text,
        string yes = "Yes", string no = "Cancel")
    {
        var body = new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520 };
        var result = await ShowAsync(owner, title, body, false, (no, false, false), (yes, true, true));
        // Only the yes button's true result counts; Cancel (false) or Escape (null) both give
        // false.
        return result is true;
    }

    public static async Task<string?> InputAsync(Window owner, string title, string prompt, string initial = "")
    {
        var box = new TextBox { Text = initial, MinWidth = 420 };
        // The Opened callback sets dlgRef, so an Enter press before the window opens does nothing.
        // After that, Enter closes with "ok" exactly as the OK button does.
        Window? dlgRef = null;
        box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) dlgRef?.Close("ok"); };
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock { Text = prompt, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520 });
        body.Children.Add(box);
        var result = await ShowCoreAsync(owner, title, body, false,
            w => { dlgRef = w; box.Focus(); },
            ("Cancel", null, false), ("OK", "ok", true)) as string;
        // Only the "ok" result returns text, trimmed, so "  name " becomes "name". Cancel and
        // Escape return null.
        return result == "ok" ? box.Text?.Trim() : null;
    }

    private static Task<object?> ShowAsync(Window owner, string title, Control body, bool large,
        params (string label, object? result, bool accent)[] buttons)
        => ShowCoreAsync(owner, title, body, large, null, buttons);

    private static async Task<object?> ShowCoreAsync(Window owner, string title, Control body, bool large,
        Action<Window>? onOpened, params (string label, object? result, bool accent)[] buttons)
    {
        var dlg = new Window
        {
            Title = title,
            MinWidth = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = large,
            ShowInTaskbar = false,
        };
        // Large dialogs get a fixed size. Others shrink to their content but stay at least 360
        // wide.
        if (large) { dlg.Width = 860; dlg.Height = 620; } else dlg.SizeToContent = SizeToContent.WidthAndHeight;

        var buttonRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 16, 0, 0),
        };
        foreach (var (label, result, accent) in buttons)
        {
            var b = new Button
            {
                Content = label,
                MinWidth = 90,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            };
            if (accent) b.Classes.Add("accent");
            // Each handler captures its own tuple's result and closes the dialog with that value.
            b.Click += (_, _) => dlg.Close(result);
            buttonRow.Children.Add(b);
        }

        var panel = new DockPanel { Margin = new Avalonia.Thickness(20) };
        // The button row is added first and docked to the bottom, so the body, added last, fills
        // the remaining space.
        DockPanel.SetDock(buttonRow, Avalonia.Controls.Dock.Bottom);
        panel.Children.Add(buttonRow);
        panel.Children.Add(body);
        dlg.Content = panel;

        // Esc closes/cancels.
        dlg.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) dlg.Close(null); };
        // onOpened runs only once the window is shown, which is when InputAsync can focus its box.
        if (onOpened is not null) dlg.Opened += (_, _) => onOpened(dlg);

        return await dlg.ShowDialog<object?>(owner);
    }

    /// <summary>Open a file/folder/URL with the OS default application.</summary>
    public static void ShellOpen(string target)
    {
        try
        {
            // Windows uses shell execute, while macOS and other systems pass the target as one
            // argument to open or xdg-open. Launch failures are swallowed silently.
            if (OperatingSystem.IsWindows())
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                System.Diagnostics.Process.Start("open", new[] { target });
            else
                System.Diagnostics.Process.Start("xdg-open", new[] { target });
        }
        catch { /* best effort */ }
    }
}
