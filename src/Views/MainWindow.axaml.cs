/*
 * Builds the mail client's main window and its code-built message list, and turns button, menu and
 * list events into calls on the MainViewModel held in DataContext. Compose, contacts and accounts
 * windows are shown owned by this window, and each compose view model gets its own Ask delegate so
 * its dialogs appear over its window. Attachment handlers read the MimePart from the sender's
 * DataContext and report success or failure in Vm.Status instead of throwing. Message rows are
 * assembled in code, and their bindings resolve by property name against each EmailListItem.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.VisualTree;
using Burgbote.Models;
using Burgbote.Services;
using Burgbote.ViewModels;
using Microsoft.Win32;
using MimeKit;

namespace Burgbote.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Each realized list item gets a fresh control tree from BuildMessageRow; the data
        // argument is ignored, and the bindings pick up the item through the row's DataContext.
        MessageListBox.ItemTemplate = new FuncDataTemplate<EmailListItem>((_, _) => BuildMessageRow());
        AttachmentList.ItemsPanel = new FuncTemplate<Panel?>(CreateAttachmentsPanel);
        AttachmentList.ItemTemplate = new FuncDataTemplate<MimePart>((_, _) => CreateAttachmentButton());
        // Beim Öffnen einmal abrufen; Rückfragen (Zertifikate) erscheinen über diesem Fenster.
        Opened += (_, _) =>
        {
            // Ask is assigned before Execute runs, so the very first fetch can already show a
            // dialog.
            Vm.Ask = (title, text, buttons) => Dialogs.ChoiceAsync(this, title, text, buttons);
            Vm.FetchCommand.Execute(null);
        };
    }

    /// <summary>
    /// DataContext must hold a MainViewModel before any handler runs; a different type throws
    /// InvalidCastException, and null fails on the first member access.
    /// </summary>
    private MainViewModel Vm => (MainViewModel)DataContext!;

    /// <summary>Schreibfenster öffnen; Rückfragen beim Senden erscheinen über ihm.</summary>
    private void OpenCompose(ComposeViewModel vm)
    {
        // The window is created before Ask is assigned because the lambda captures it; Show(this)
        // makes it a non-modal window owned by the main window.
        var window = new ComposeWindow { DataContext = vm };
        vm.Ask = (title, text, buttons) => Dialogs.ChoiceAsync(window, title, text, buttons);
        window.Show(this);
    }

    /// <summary>Neue Nachricht, Antworten, Allen antworten, Weiterleiten – die Art steht im Tag.</summary>
    private void OnCompose(object? sender, RoutedEventArgs e)
    {
        // The button's Tag must be a string that exactly names a ComposeMode member, for example
        // "New"; any other text makes Enum.Parse throw.
        var mode = Enum.Parse<ComposeMode>((string)((Control)sender!).Tag!);
        // Modes other than New need a selected original and do nothing without one.
        if (mode != ComposeMode.New && Vm.Original == null) return;
        OpenCompose(new ComposeViewModel(Vm.Mail, Vm.Contacts, mode, mode == ComposeMode.New ? null : Vm.Original));
    }

    /// <summary>Die gespeicherten Entwürfe als Menü; ein gewählter öffnet sich im Schreibfenster.</summary>
    private void OnDrafts(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        // The menu is rebuilt from DraftStore on every click, so newly saved drafts show up
        // without any refresh step.
        foreach (var draft in DraftStore.LoadAll())
        {
            var item = new MenuItem
            {
                Header = $"{(draft.Subject.Length > 0 ? draft.Subject : "(kein Betreff)")} – {draft.To} ({draft.SavedAt:dd.MM.yyyy HH:mm})"
            };
            // Each handler captures its own draft, since the foreach variable is new on every
            // iteration.
            item.Click += (_, _) => OpenCompose(new ComposeViewModel(Vm.Mail, Vm.Contacts, draft));
            menu.Items.Add(item);
        }
        // With no drafts an empty menu is not opened; only the status text changes.
        if (menu.Items.Count == 0)
        {
            Vm.Status = "Keine Entwürfe vorhanden.";
            return;
        }
        menu.Open((Control)sender!);
    }

    private void OnContacts(object? sender, RoutedEventArgs e)
    {
        var vm = new ContactsViewModel(Vm.Contacts);
        // Choosing "mail to" on a contact opens a New-style compose window with the contact's
        // AddressText filled in as recipient.
        vm.MailTo += c => OpenCompose(new ComposeViewModel(Vm.Mail, Vm.Contacts, to: c.AddressText));
        new ContactsWindow { DataContext = vm }.Show(this);
    }

    private void OnAccounts(object? sender, RoutedEventArgs e) =>
        new AccountsWindow { DataContext = new AccountsViewModel() }.Show(this);

    /// <summary>Anhang in eine temporäre Datei schreiben und mit dem Standardprogramm öffnen.</summary>
    private void OnOpenAttachment(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not MimePart part) return;
        try
        {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) is passed on every open.
            var path = MainViewModel.SaveAttachmentToTemp(part, Guid.NewGuid().ToString("N"));
            // UseShellExecute must be true so the operating system opens the file with its
            // associated program instead of trying to run the path as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("Anhang öffnen", ex);
            Vm.Status = "Der Anhang konnte nicht geöffnet werden: " + ex.Message;
        }
    }

    /// <summary>
    /// As an async void handler it must catch everything itself, because an escaping exception
    /// could not be observed by any caller.
    /// </summary>
    private async void OnSaveAttachment(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not MimePart part) return;
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                { Title = "Anhang speichern", SuggestedFileName = part.FileName });
            // A cancelled picker gives null, and a location without a local path also ends here
            // silently.
            if (file?.TryGetLocalPath() is not { } path) return;
            MainViewModel.SaveAttachment(part, path);
            Vm.Status = "Gespeichert: " + path;
        }
        catch (Exception ex)
        {
            Log.Error("Anhang speichern", ex);
            Vm.Status = "Der Anhang konnte nicht gespeichert werden: " + ex.Message;
        }
    }

    private async void OnSaveAllAttachments(object? sender, RoutedEventArgs e)
    {
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                { Title = "Alle Anhänge speichern" });
            // Only the first chosen folder is used; a cancelled picker returns an empty list.
            if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } dir) return;
            // The count returned by SaveAllAttachments goes straight into the status text.
            Vm.Status = $"{Vm.SaveAllAttachments(dir)} Anhänge gespeichert in {dir}";
        }
        catch (Exception ex)
        {
            Log.Error("Anhänge speichern", ex);
            Vm.Status = "Die Anhänge konnten nicht gespeichert werden: " + ex.Message;
        }
    }

    /// <summary>
    /// Thread-Header anklicken: klappt die Unterhaltung auf/zu.
    /// Direkt auf der Border, damit der Klick NICHT an den Listen-Selektions-Handler
    /// durchsickert (sonst oeffnet der Klick "neue Mail sofort lesen" parallel).
    /// </summary>
    public void OnThreadArrowTapped(object? sender, TappedEventArgs e)
    {
        // Handled is set before the type check, so the tap never reaches the list even when the
        // DataContext is not an EmailListItem.
        e.Handled = true;
        // Uses a safe cast instead of Vm, so a missing view model means nothing happens rather
        // than an exception.
        if ((sender as Control)?.DataContext is EmailListItem item)
            (DataContext as MainViewModel)?.MessageList.ToggleThread(item);
    }

    /// <summary>
    /// Eine Zeile der Nachrichtenliste: Ungelesen-Balken, Thread-Pfeil und Inhalt.
    /// </summary>
    private Control BuildMessageRow()
    {
        // Columns are a 4-pixel unread bar, an auto-sized arrow box and the content, which fills
        // the rest.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("4,Auto,*")
        };
        // The margin comes from ChildIndent, so the item can set how far its row is indented.
        row.Bind(Layoutable.MarginProperty, new Binding("ChildIndent"));

        var unreadBar = new Border();
        // A dynamic resource reference follows later changes of the AccentBrush resource instead
        // of copying the brush once.
        unreadBar.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));
        unreadBar.Bind(Visual.IsVisibleProperty, new Binding("IsUnread"));
        row.Children.Add(unreadBar);

        // The transparent background makes the whole 22-pixel box hit-testable; without a
        // background, clicks beside the glyph would fall through to the list.
        var arrowBox = new Border
        {
            Width = 22,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(arrowBox, 1);
        arrowBox.Tapped += OnThreadArrowTapped;
        // The list selects on pointer press, before Tapped comes; the press stops here as well.
        arrowBox.PointerPressed += (_, e) => e.Handled = true;
        // Only thread heads show the arrow; when hidden, the Auto column shrinks to zero and the
        // content moves left.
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

        // Row 0 holds sender and date, row 1 subject and markers, row 2 the folder label across
        // both columns.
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

        var fromText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 14
        };
        // Binding paths are plain strings checked only at runtime, so renaming an EmailListItem
        // property silently empties the matching field.
        fromText.Bind(TextBlock.TextProperty, new Binding("DisplayFrom"));
        fromText.Bind(TextBlock.FontWeightProperty, new Binding("FromWeight"));
        fromPanel.Children.Add(fromText);

        var threadBadge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The count badge appears under the same IsThreadHead condition as the arrow.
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
        // Alongside the fixed "subj" class, the "unread" class is switched on and off by the
        // item's Bold value, so styles can target unread subjects.
        subjectText.BindClass("unread", new Binding("Bold"), null);
        // The subject reuses FromWeight, so sender and subject always share one font weight.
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
        // The "Anhang" label is visible only when HasAttachments is true.
        attachmentText.Bind(Visual.IsVisibleProperty, new Binding("HasAttachments"));
        attachmentText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
        markerPanel.Children.Add(attachmentText);

        var flagText = new TextBlock
        {
            Text = "⚑",
            FontSize = 13
        };
        // The flag glyph is visible only when IsFlagged is true.
        flagText.Bind(Visual.IsVisibleProperty, new Binding("IsFlagged"));
        flagText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DangerBrush"));
        ToolTip.SetTip(flagText, "Zur Nachverfolgung gekennzeichnet");
        markerPanel.Children.Add(flagText);
        content.Children.Add(markerPanel);

        var folderText = new TextBlock { FontSize = 11 };
        Grid.SetRow(folderText, 2);
        Grid.SetColumnSpan(folderText, 2);
        folderText.Bind(TextBlock.TextProperty, new Binding("FolderLabel"));
        // When HasFolderLabel is false, the Auto-height third row takes no space.
        folderText.Bind(Visual.IsVisibleProperty, new Binding("HasFolderLabel"));
        folderText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextTertiaryBrush"));
        content.Children.Add(folderText);

        row.Children.Add(content);
        return row;
    }
}
