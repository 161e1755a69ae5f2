using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.VisualTree;
using Burgbote.Models;
using Burgbote.Services;
using Burgbote.ViewModels;
using Microsoft.Win32;

namespace Burgbote.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Thread-Header anklicken: klappt die Unterhaltung auf/zu.
    /// Direkt auf der Border, damit der Klick NICHT an den Listen-Selektions-Handler
    /// durchsickert (sonst oeffnet der Klick "neue Mail sofort lesen" parallel).
    /// </summary>
    public void OnThreadArrowTapped(object? sender, TappedEventArgs e)
    {
        // Marking the tap handled keeps it from reaching the list's selection handling; without it
        // the same click would also select the row and open the message for reading.
        e.Handled = true;
        // The sender's DataContext is the row's item; anything else, or a window without a
        // MainViewModel, makes the tap a no-op.
        if ((sender as Control)?.DataContext is EmailListItem item)
            (DataContext as MainViewModel)?.MessageList.ToggleThread(item);
    }

    /// <summary>
    /// Eine Zeile der Nachrichtenliste: Ungelesen-Balken, Thread-Pfeil und Inhalt.
    /// </summary>
    private Control BuildMessageRow()
    {
        // Column 0 holds the 4-pixel unread bar, column 1 sizes to the arrow box, and column 2
        // takes the remaining width for the content.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("4,Auto,*")
        };
        // The margin comes from the item, so indented rows shift as a whole, bar and arrow
        // included.
        row.Bind(Layoutable.MarginProperty, new Binding("ChildIndent"));

        // The bar has no explicit width; it fills the fixed 4-pixel column and the full row
        // height.
        var unreadBar = new Border();
        // DynamicResourceExtension follows later changes to AccentBrush, such as a theme switch,
        // which a one-time lookup would miss.
        unreadBar.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));
        unreadBar.Bind(Visual.IsVisibleProperty, new Binding("IsUnread"));
        row.Children.Add(unreadBar);

        // A transparent background rather than none makes the whole 22-pixel column hit-testable,
        // so taps between or around the glyph still reach the handler.
        var arrowBox = new Border
        {
            Width = 22,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(arrowBox, 1);
        arrowBox.Tapped += OnThreadArrowTapped;
        // Only thread heads show the arrow; on other rows the column stays in the layout but takes
        // no taps.
        arrowBox.Bind(Visual.IsVisibleProperty, new Binding("IsThreadHead"));
        ToolTip.SetTip(arrowBox, "Unterhaltung auf-/zuklappen");

        var arrowText = new TextBlock
        {
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 0, 0)
        };
        arrowText.Bind(TextBlock.TextProperty, new Binding("ThreadArrow"));
        arrowText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
        arrowBox.Child = arrowText;
        row.Children.Add(arrowBox);

        // Three rows: sender and date, subject and markers, folder label; column 1 sizes to the
        // date and marker width.
        var content = new Grid
        {
            Margin = new Thickness(10, 2, 10, 2),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };
        Grid.SetColumn(content, 2);

        var fromPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        // Ellipsis trimming keeps a long sender from pushing the date out of the Auto column.
        var fromText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 14
        };
        fromText.Bind(TextBlock.TextProperty, new Binding("DisplayFrom"));
        fromText.Bind(TextBlock.FontWeightProperty, new Binding("FromWeight"));
        fromPanel.Children.Add(fromText);

        var threadBadge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        threadBadge.Bind(Visual.IsVisibleProperty, new Binding("IsThreadHead"));
        threadBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush"));

        var threadCount = new TextBlock { FontSize = 11 };
        threadCount.Bind(TextBlock.TextProperty, new Binding("ThreadCountText"));
        threadCount.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));
        threadBadge.Child = threadCount;
        fromPanel.Children.Add(threadBadge);
        content.Children.Add(fromPanel);

        var dateText = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dateText, 1);
        dateText.Bind(TextBlock.TextProperty, new Binding("DateDisplay"));
        dateText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
        content.Children.Add(dateText);

        var subjectText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 13
        };
        Grid.SetRow(subjectText, 1);
        subjectText.Bind(TextBlock.TextProperty, new Binding("DisplaySubject"));
        subjectText.Classes.Add("subj");
        // The unread class follows Bold for styling, while the weight below follows FromWeight, so
        // both properties shape the subject's look.
        subjectText.BindClass("unread", new Binding("Bold"), null);
        subjectText.Bind(TextBlock.FontWeightProperty, new Binding("FromWeight"));
        content.Children.Add(subjectText);

        var markerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(markerPanel, 1);
        Grid.SetColumn(markerPanel, 1);

        var attachmentText = new TextBlock
        {
            Text = "Anhang",
            FontSize = 11
        };
        attachmentText.Bind(Visual.IsVisibleProperty, new Binding("HasAttachments"));
        attachmentText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
        markerPanel.Children.Add(attachmentText);

        var flagText = new TextBlock
        {
            Text = "⚑",
            FontSize = 13
        };
        flagText.Bind(Visual.IsVisibleProperty, new Binding("IsFlagged"));
        flagText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DangerBrush"));
        ToolTip.SetTip(flagText, "Zur Nachverfolgung gekennzeichnet");
        markerPanel.Children.Add(flagText);
        content.Children.Add(markerPanel);

        var folderText = new TextBlock { FontSize = 11 };
        Grid.SetRow(folderText, 2);
        // The folder label spans both columns because row 2 has nothing on the right.
        Grid.SetColumnSpan(folderText, 2);
        folderText.Bind(TextBlock.TextProperty, new Binding("FolderLabel"));
        folderText.Bind(Visual.IsVisibleProperty, new Binding("HasFolderLabel"));
        folderText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextTertiaryBrush"));
        content.Children.Add(folderText);

        row.Children.Add(content);
        return row;
    }
}
