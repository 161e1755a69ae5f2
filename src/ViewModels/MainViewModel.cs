/*
 * Runs the main window: it fetches the inboxes of all accounts into one list sorted by date and
 * hands it to MessageListViewModel, either flat or grouped into conversations. It also loads the
 * selected row's full message for the reading pane. _all keeps the last fetched list, so toggling
 * ConversationView rebuilds the view without fetching again. Setting Original notifies every Read*
 * property and Attachments together. The static helpers write decoded attachments to disk,
 * including the temporary copies that forwarded messages use.
 */
using Burgbote.Models;
using Burgbote.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MimeKit;

namespace Burgbote.ViewModels;

/// <summary>
/// Hauptfenster: Posteingänge aller Konten abrufen, Liste und Unterhaltungen, Lesebereich.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Newest first; only FetchAsync replaces it.
    /// </summary>
    private List<EmailListItem> _all = [];

    public MainViewModel(MailService mail, ContactStore contacts)
    {
        Mail = mail;
        Contacts = contacts;
    }

    public MailService Mail { get; }
    public ContactStore Contacts { get; }
    public MessageListViewModel MessageList { get; } = new();

    /// <summary>Fragt den Benutzer (Titel, Text, Schaltflächen → gewählte Nummer); setzt das Fenster.</summary>
    public Func<string, string, string[], Task<int>>? Ask { get; set; }

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private EmailListItem? _selected;

    /// <summary>Die gelesene Nachricht; Vorlage für Antworten und Weiterleiten.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage), nameof(ReadFrom), nameof(ReadTo), nameof(ReadDate),
        nameof(ReadSubject), nameof(ReadBody), nameof(Attachments))]
    private MimeMessage? _original;

    public bool HasMessage => Original != null;
    public string ReadFrom => Original?.From.ToString() ?? "";
    public string ReadTo => Original?.To.ToString() ?? "";
    public string ReadDate => Original?.Date.LocalDateTime.ToString("dd.MM.yyyy HH:mm") ?? "";
    public string ReadSubject => Original?.Subject ?? "";
    /// <summary>
    /// Empty when no message is loaded; otherwise HtmlText.GetBody picks the body that is shown.
    /// </summary>
    public string ReadBody => Original == null ? "" : HtmlText.GetBody(Original);
    /// <summary>
    /// Builds a new list on each read and keeps only MimePart attachments.
    /// </summary>
    public List<MimePart> Attachments => Original?.Attachments.OfType<MimePart>().ToList() ?? [];

    /// <summary>Unterhaltungen zusammenfassen; wird gespeichert und baut die Liste neu.</summary>
    public bool ConversationView
    {
        // The value lives only in the settings; there is no field behind it here.
        get => SettingsStore.Current.ConversationView;
        set
        {
            // Setting the same value does nothing, so there is no extra save and no rebuild.
            if (value == ConversationView) return;
            SettingsStore.Current.ConversationView = value;
            SettingsStore.Save();
            OnPropertyChanged();
            // Rebuilding from _all also collapses all expanded conversations, because SetMessages
            // resets them.
            MessageList.SetMessages(_all, value);
        }
    }

    /// <summary>Ruft die Posteingänge aller Konten ab.</summary>
    [RelayCommand]
    private async Task FetchAsync()
    {
        var accounts = SettingsStore.Current.Accounts;
        // Without accounts, the list and Status message stay as they were and nothing is fetched.
        if (accounts.Count == 0)
        {
            Status = "Noch kein Konto eingerichtet – bitte unter „Konten“ eines anlegen.";
            return;
        }
        Status = "Abrufen …";
        var all = new List<EmailListItem>();
        var errors = new List<string>();
        foreach (var account in accounts)
        {
            try
            {
                // Each account is fetched in its own try block, so one failing server does not
                // stop the others; its error is collected for Status.
                var items = await MailService.WithTrustAsync(account, () => Mail.ListInboxAsync(account), Ask);
                // Rows get an account label only when there is more than one account.
                if (accounts.Count > 1)
                    foreach (var i in items) i.FolderLabel = account.Label;
                all.AddRange(items);
            }
            catch (Exception ex)
            {
                Log.Error("Abrufen: " + account.Label, ex);
                errors.Add($"{account.Label}: {ex.Message}");
            }
        }
        // Sorted newest first across all accounts, the order SetMessages expects.
        _all = all.OrderByDescending(i => i.Date).ToList();
        MessageList.SetMessages(_all, ConversationView);
        // One message gives "1 Nachricht". If any account failed, only the error text is shown,
        // even though the messages of the other accounts are listed.
        Status = errors.Count > 0 ? "Fehler beim Abrufen – " + string.Join("; ", errors)
            : _all.Count == 1 ? "1 Nachricht" : $"{_all.Count} Nachrichten";
    }

    /// <summary>
    /// This is async void, so exceptions are caught here because nothing awaits it. Clearing the
    /// selection keeps the last message on display.
    /// </summary>
    async partial void OnSelectedChanged(EmailListItem? value)
    {
        if (value == null) return;
        try
        {
            var message = await MailService.WithTrustAsync(value.Account, () => Mail.LoadAsync(value), Ask);
            // Nur anzeigen, wenn in der Zwischenzeit keine andere Zeile gewählt wurde.
            if (Selected == value) Original = message;
        }
        catch (Exception ex)
        {
            Log.Error("Nachricht laden", ex);
            Status = "Die Nachricht konnte nicht geladen werden: " + ex.Message;
        }
    }

    /// <summary>Schreibt den dekodierten Inhalt eines Anhangs in die Datei.</summary>
    public static void SaveAttachment(MimePart part, string path)
    {
        // File.Create replaces an existing file; a part without content leaves an empty file.
        using var stream = File.Create(path);
        part.Content?.DecodeTo(stream);
    }

    /// <summary>Schreibt den Anhang in den temporären Ordner burgbote/<paramref name="folder"/>; liefert den Pfad.</summary>
    public static string SaveAttachmentToTemp(MimePart part, string folder)
    {
        // Result is the system temp folder, then burgbote, then the given folder; it is created if
        // missing.
        var dir = Path.Combine(Path.GetTempPath(), "burgbote", folder);
        Directory.CreateDirectory(dir);
        // GetFileName removes any directory part in the attachment's file name, and a missing name
        // becomes "Anhang". Attachments with the same name overwrite each other.
        var path = Path.Combine(dir, Path.GetFileName(part.FileName ?? "Anhang"));
        SaveAttachment(part, path);
        return path;
    }

    /// <summary>Alle Anhänge der gelesenen Nachricht in den Ordner; liefert deren Anzahl.</summary>
    public int SaveAllAttachments(string folder)
    {
        // Taken once, because the Attachments property builds a new list on each read.
        var parts = Attachments;
        for (var i = 0; i < parts.Count; i++)
            SaveAttachment(parts[i], Path.Combine(folder, Path.GetFileName(parts[i].FileName ?? $"Anhang{i + 1}")));
        return parts.Count;
    }
}
