/*
 * Builds a small modal window in code for every call and hands back what the user pressed as the
 * dialog result. The three public methods differ only in the confirm label, whether Cancel is
 * visible and whether a masked text box is added; all of them go through ShowAsync. Callers read a
 * non-null result as confirm and null as backing out, and the prompt takes the typed password from
 * that same result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TaltaVio.Desktop.Services;

public interface IUserDialogService
{
    Task ShowMessageAsync(Window owner, string title, string message);
    Task<bool> ConfirmAsync(Window owner, string title, string message, string confirmText);
    /// <summary>
    /// Returns null when the dialog is cancelled or closed.
    /// </summary>
    Task<string?> PromptPasswordAsync(Window owner, string title, string message, string confirmText);
}

/// <summary>
/// Small modal Avalonia windows over the owner.
/// </summary>
public sealed class UserDialogService : IUserDialogService
{
    public Task ShowMessageAsync(Window owner, string title, string message)
        => ShowAsync(owner, title, message, "OK", withCancel: false, input: null);

    /// <summary>
    /// A confirm without an input closes with the empty string, not null, so the `is not null` test
    /// is what turns the confirm button into true and every other way of closing into false.
    /// </summary>
    public async Task<bool> ConfirmAsync(Window owner, string title, string message, string confirmText)
        => await ShowAsync(owner, title, message, confirmText, withCancel: true, input: null) is not null;

    public Task<string?> PromptPasswordAsync(Window owner, string title, string message, string confirmText)
        => ShowAsync(owner, title, message, confirmText, withCancel: true, input: new TextBox { PasswordChar = '●' });

    /// <summary>
    /// The confirm button closes with the typed text (empty without an input); cancel, Esc and the
    /// close box close with null.
    /// </summary>
    private static Task<string?> ShowAsync(Window owner, string title, string message, string confirmText, bool withCancel, TextBox? input)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var confirm = new Button { Content = confirmText, IsDefault = true, Classes = { "accent" } };
        // For a plain message the button is only hidden, so the button row is built the same way
        // for all three kinds of dialog.
        var cancel = new Button { Content = "Cancelar", IsCancel = true, IsVisible = withCancel };
        confirm.Click += (_, _) => dialog.Close(input?.Text ?? string.Empty);
        cancel.Click += (_, _) => dialog.Close(null);
        var content = new StackPanel { Margin = new Thickness(20), Spacing = 14 };
        content.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        if (input is not null)
        {
            content.Children.Add(input);
            // Focus waits for Opened because the text box is only part of a shown window from then
            // on; without it the user would have to click into the box before typing.
            dialog.Opened += (_, _) => input.Focus();
        }
        content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, confirm } });
        dialog.Content = content;
        return dialog.ShowDialog<string?>(owner);
    }
}
