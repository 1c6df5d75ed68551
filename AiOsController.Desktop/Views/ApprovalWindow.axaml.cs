/*
 * Dialog that shows a command for approval and lets the user edit it. It closes with a run or deny
 * decision, or null. The constructor fills the fields from the request and shows a risk banner
 * when the request is flagged. It then wires the buttons and the Escape key to Close with a
 * decision.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AiOsController.Core.Chat;

namespace AiOsController.Desktop.Views;

/// <summary>
/// The run-or-don't dialog. Its dialog result is an <see cref="ApprovalDecision"/>;
/// null when the window is closed without a choice.
/// </summary>
public partial class ApprovalWindow : Window
{
    /// <summary>
    /// Command as first received. The copy button falls back to it when the edit box text is null.
    /// </summary>
    private readonly string _original = "";

    public ApprovalWindow()
    {
        InitializeComponent();
    }

    public ApprovalWindow(ApprovalRequest request, string headerText) : this()
    {
        _original = request.Command;
        HeaderText.Text = headerText;
        CommandBox.Text = request.Command;

        if (request.Risk.IsRisky)
        {
            RiskBorder.IsVisible = true;
            RiskText.Text = "⚠ Careful: this command " + string.Join("; ", request.Risk.Reasons)
                            + ". Check it before you run it.";
            Title = "⚠ Risky command — run it?";
        }

        RunButton.Click += (_, _) =>
        {
            var edited = CommandBox.Text ?? "";
            // Clearing the box and pressing Run counts as a denial without feedback, not a run of
            // an empty command.
            Close(string.IsNullOrWhiteSpace(edited)
                ? ApprovalDecision.Deny()
                : ApprovalDecision.Run(edited));
        };

        DenyButton.Click += (_, _) =>
        {
            // Blank feedback becomes null; any other feedback is sent trimmed.
            var feedback = string.IsNullOrWhiteSpace(FeedbackBox.Text) ? null : FeedbackBox.Text.Trim();
            Close(ApprovalDecision.Deny(feedback));
        };

        CopyButton.Click += async (_, _) =>
        {
            if (Clipboard is not null)
                await Clipboard.SetTextAsync(CommandBox.Text ?? _original);
        };

        KeyDown += (_, e) =>
        {
            // Escape denies without passing on any feedback typed into the box.
            if (e.Key == Key.Escape) Close(ApprovalDecision.Deny());
        };

        // Focus the safe button so a stray Enter refuses rather than runs.
        Opened += (_, _) => DenyButton.Focus();
    }
}
