/*
 * Builds simple modal question windows in code. ChoiceAsync shows the text with one button per
 * label; each button closes the window with its own index, and closing the window any other way
 * gives -1. ConfirmAsync offers "Ja" and "Nein" and is true only for the first.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace Burgbote.Views;

/// <summary>Einfache Rückfragen als eigenes Fenster über dem Besitzer.</summary>
public static class Dialogs
{
    /// <summary>Ja/Nein-Frage; true bei „Ja“.</summary>
    public static async Task<bool> ConfirmAsync(Window owner, string title, string text) =>
        await ChoiceAsync(owner, title, text, ["Ja", "Nein"]) == 0;

    /// <summary>Die Nummer der gewählten Schaltfläche, -1 wenn das Fenster geschlossen wird.</summary>
    public static async Task<int> ChoiceAsync(Window owner, string title, string text, IReadOnlyList<string> buttons)
    {
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 640,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = AppTheme.Get("SurfaceBrush")
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        for (var i = 0; i < buttons.Count; i++)
        {
            // For-loop variables are shared across iterations, so each handler needs its own copy
            // of i or every button would return buttons.Count.
            var index = i;
            // The first button is styled as the main action.
            var button = new Button { Content = buttons[i], Classes = { i == 0 ? "primary" : "cmd" } };
            button.Click += (_, _) => dialog.Close(index);
            row.Children.Add(button);
        }
        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 16,
            Children = { new SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, row }
        };
        // Closing through the title bar gives a null result, which becomes -1.
        return await dialog.ShowDialog<int?>(owner) ?? -1;
    }
}
