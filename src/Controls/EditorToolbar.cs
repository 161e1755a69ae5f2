using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Burgbote.Controls;

/// <summary>Die Formatleiste: Fett, Kursiv, Unterstrichen für die Auswahl im <see cref="Editor"/>.</summary>
public class EditorToolbar : UserControl
{
    public EditorToolbar()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Avalonia.Thickness(12, 2) };
        bar.Children.Add(Button("F", "Fett", TextFormat.Bold, FontWeight.Bold, FontStyle.Normal));
        bar.Children.Add(Button("K", "Kursiv", TextFormat.Italic, FontWeight.Normal, FontStyle.Italic));
        var underline = Button("U", "Unterstrichen", TextFormat.Underline, FontWeight.Normal, FontStyle.Normal);
        ((TextBlock)underline.Content!).TextDecorations = TextDecorations.Underline;
        bar.Children.Add(underline);
        Content = bar;
    }

    /// <summary>Der Editor, dessen Auswahl ausgezeichnet wird.</summary>
    public RichEditor? Editor { get; set; }

    private Button Button(string text, string tip, TextFormat format, FontWeight weight, FontStyle style)
    {
        // Nicht fokussierbar, damit die Auswahl im Editor beim Klick bestehen bleibt.
        var button = new Button
        {
            Content = new TextBlock { Text = text, FontWeight = weight, FontStyle = style },
            Focusable = false,
            Classes = { "cmd" }
        };
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => Editor?.ToggleFormat(format);
        return button;
    }
}
