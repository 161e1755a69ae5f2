/*
 * Builds, saves and sends one outgoing message for the compose window. The reply and forward
 * constructor fills in the sender account, recipients, subject, quote and threading headers from
 * the original message. The draft constructor restores the same fields from a stored DraftData.
 * Changes to the address fields, subject, sender or attachments go through MarkDirty, which counts
 * only after FinishLoading, so prefilling never marks the message as changed. AutoSave and
 * SaveDraftAsync both go through WriteDraft, which fills the shared _draft record. SendAsync
 * parses the address fields, builds the MIME message with the quote appended, sends it and then
 * deletes the draft.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Text.RegularExpressions;
using Burgbote.Models;
using Burgbote.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using MimeKit;

namespace Burgbote.ViewModels;

/// <summary>Eine Datei, die mit der Nachricht verschickt wird.</summary>
public sealed class ComposeAttachment
{
    /// <summary>
    /// Path can be set again later: WriteDraft points it at the copy inside the draft's folder.
    /// </summary>
    public string Path { get; set; } = "";
    /// <summary>
    /// Name is read from Path each time, so after a copy it follows the new location; WriteDraft
    /// uses it as the file name in the draft folder.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
}

/// <summary>
/// Schreibfenster: neue Nachricht, Antwort, Weiterleitung oder wieder geöffneter Entwurf.
/// Speichert Entwürfe im <see cref="DraftStore"/> und sendet über den <see cref="MailService"/>.
/// </summary>
public partial class ComposeViewModel : ObservableObject
{
    /// <summary>Eine Adresse eines Empfängerfelds: bis zum nächsten ',' oder ';' außerhalb von Anführungszeichen.</summary>
    [GeneratedRegex("""(?:"(?:[^"\\]|\\.)*"?|[^,;"])+""")]
    private static partial Regex AddressPart();

    private readonly MailService _mail;
    /// <summary>
    /// Holds the draft Id together with the mode and threading headers. The draft constructor
    /// replaces it with the loaded record, so later saves keep that record's Id.
    /// </summary>
    private readonly DraftData _draft = new();
    /// <summary>
    /// This is the settings list object itself, not a copy, so FromIndex always indexes the current
    /// account list.
    /// </summary>
    private readonly List<Account> _accounts = SettingsStore.Current.Accounts;
    /// <summary>
    /// An empty string means "no quote"; HasQuote and SendAsync test only its length.
    /// </summary>
    private readonly string _quoteHtml = "";
    /// <summary>
    /// Stays false until FinishLoading, so values set while the window is being filled do not count
    /// as edits and do not raise SignatureChanged.
    /// </summary>
    private bool _loaded;

    /// <summary>Neue Nachricht, auf Wunsch schon adressiert; oder Antwort/Weiterleitung von <paramref name="original"/>.</summary>
    public ComposeViewModel(MailService mail, ContactStore? contacts, ComposeMode mode = ComposeMode.New,
        MimeMessage? original = null, string to = "")
    {
        _mail = mail;
        Contacts = contacts;
        _draft.Mode = mode;
        To = to;
        Original = original;
        // New messages, replies and forwards get a signature inserted; the draft constructor
        // leaves this false because a saved body already contains one.
        InsertSignatureOnOpen = true;
        // A plain new message ends here, with FromIndex 0 and no quote; To may already be filled
        // in.
        if (original == null) return;

        // The sender is the first account whose address appears in the original's To or Cc,
        // compared case-insensitively. FindIndex gives -1 when there is no match, and Math.Max
        // turns that into account 0. Example: an original sent to zweit@localhost, where that is
        // account 1, gives FromIndex 1.
        var own = _accounts.FindIndex(a => original.To.Mailboxes.Concat(original.Cc.Mailboxes)
            .Any(m => string.Equals(m.Address, a.Email, StringComparison.OrdinalIgnoreCase)));
        FromIndex = Math.Max(own, 0);
        var date = original.Date.LocalDateTime;
        // The HTML body is preferred. A text body is HTML-encoded and its newlines become <br> so
        // it can be quoted inside HTML; if neither exists, the quote body is empty.
        var body = original.HtmlBody
                   ?? WebUtility.HtmlEncode(original.TextBody ?? "").Replace("\n", "<br>");
        if (mode == ComposeMode.Forward)
        {
            // Prefixed does not stack the same prefix twice, but different prefixes do add up:
            // "Re: Frage" becomes "Fwd: Re: Frage".
            Subject = Prefixed("Fwd: ", original.Subject);
            // The sender and subject are HTML-encoded; the date is the original's local time as
            // dd.MM.yyyy HH:mm.
            _quoteHtml = "<p>-------- Weitergeleitete Nachricht --------<br>" +
                         $"Von: {WebUtility.HtmlEncode(original.From.ToString())}<br>" +
                         $"Datum: {date:dd.MM.yyyy HH:mm}<br>Betreff: {WebUtility.HtmlEncode(original.Subject)}</p>" + body;
            // Die Anhänge des Originals werden als Dateien mitgegeben.
            foreach (var part in original.Attachments.OfType<MimePart>())
                Attachments.Add(new ComposeAttachment { Path = MainViewModel.SaveAttachmentToTemp(part, _draft.Id) });
        }
        else
        {
            Subject = Prefixed("Re: ", original.Subject);
            _quoteHtml = $"<p>Am {date:dd.MM.yyyy} um {date:HH:mm} schrieb {WebUtility.HtmlEncode(original.From.ToString())}:</p>" + body;
            var recipients = original.ReplyTo.Count > 0 ? original.ReplyTo.Mailboxes : original.From.Mailboxes;
            // Joined with "; ", which AddressPart splits on again when sending.
            To = string.Join("; ", recipients.Select(m => m.ToString()));
            if (mode == ComposeMode.ReplyAll)
            {
                // This is the sender account chosen above; with no account it is "", and no
                // recipient is filtered out by it.
                var ownAddress = Account?.Email ?? "";
                Cc = string.Join("; ", original.To.Mailboxes.Concat(original.Cc.Mailboxes)
                    .Where(m => !string.Equals(m.Address, ownAddress, StringComparison.OrdinalIgnoreCase)
                                && recipients.All(r => !string.Equals(r.Address, m.Address, StringComparison.OrdinalIgnoreCase)))
                    .Select(m => m.ToString()));
            }
            _draft.InReplyTo = original.MessageId;
            // The original's References plus its Message-Id. OfType<string> drops a null
            // Message-Id, so it is never stored as an entry.
            _draft.References = original.References.Append(original.MessageId).OfType<string>().ToList();
        }
    }

    /// <summary>Ein gespeicherter Entwurf, wieder geöffnet.</summary>
    public ComposeViewModel(MailService mail, ContactStore? contacts, DraftData draft)
    {
        _mail = mail;
        Contacts = contacts;
        // Reusing the loaded record keeps its Id, mode and threading headers for the next save and
        // for sending.
        _draft = draft;
        // The account is matched by Id; an Id that no longer exists falls back to account 0.
        FromIndex = Math.Max(_accounts.FindIndex(a => a.Id == draft.AccountId), 0);
        To = draft.To;
        Cc = draft.Cc;
        Bcc = draft.Bcc;
        Subject = draft.Subject;
        InitialBodyHtml = draft.BodyHtml;
        _quoteHtml = draft.QuoteHtml;
        // Attachment files that are no longer on disk are left out without any message.
        foreach (var file in draft.AttachmentFiles.Where(File.Exists))
            Attachments.Add(new ComposeAttachment { Path = file });
    }

    /// <summary>Fragt den Benutzer (Titel, Text, Schaltflächen → gewählte Nummer); setzt das Fenster.</summary>
    public Func<string, string, string[], Task<int>>? Ask { get; set; }

    /// <summary>Die Signatur des gewählten Kontos hat gewechselt.</summary>
    public event Action<string>? SignatureChanged;

    public ContactStore? Contacts { get; }
    public MimeMessage? Original { get; }
    public string InitialBodyHtml { get; } = "";
    /// <summary>Neue Nachrichten, Antworten und Weiterleitungen bekommen die Signatur, Entwürfe haben sie schon.</summary>
    public bool InsertSignatureOnOpen { get; }
    public ObservableCollection<ComposeAttachment> Attachments { get; } = new();
    public List<string> AccountLabels => _accounts.Select(a => a.Label).ToList();
    /// <summary>
    /// Null when FromIndex is out of range, for example when no account is configured; SendAsync
    /// then refuses to send.
    /// </summary>
    private Account? Account => FromIndex >= 0 && FromIndex < _accounts.Count ? _accounts[FromIndex] : null;
    public string CurrentSignatureHtml => Account?.SignatureHtml ?? "";

    public bool HasQuote => _quoteHtml.Length > 0;
    /// <summary>Das Zitat mit der Zeile, wer wann geschrieben hat.</summary>
    public string QuoteDisplayHtml => _quoteHtml;

    /// <summary>
    /// Changing this marks the message dirty and, once loading is finished, raises SignatureChanged
    /// with the new account's signature.
    /// </summary>
    [ObservableProperty] private int _fromIndex;
    [ObservableProperty] private string _to = "";
    [ObservableProperty] private string _cc = "";
    [ObservableProperty] private string _bcc = "";
    /// <summary>
    /// A subject change also refreshes WindowTitle.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(WindowTitle))] private string _subject = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isSending;

    /// <summary>
    /// A blank or whitespace-only subject shows "Neue Nachricht".
    /// </summary>
    public string WindowTitle => string.IsNullOrWhiteSpace(Subject) ? "Neue Nachricht" : Subject;

    /// <summary>Geändert seit dem Öffnen oder dem letzten Speichern.</summary>
    public bool IsDirty { get; private set; }
    /// <summary>Geändert seit dem letzten – auch automatischen – Speichern.</summary>
    public bool NeedsAutosave { get; private set; }

    /// <summary>Ab jetzt zählt jede Änderung als Bearbeitung.</summary>
    public void FinishLoading() => _loaded = true;

    /// <summary>
    /// Sets both flags. IsDirty is cleared only by SaveDraftAsync or a successful send;
    /// NeedsAutosave is cleared by every completed WriteDraft. Before FinishLoading the call does
    /// nothing, so object initializers and AddFile calls made during setup do not count.
    /// </summary>
    public void MarkDirty()
    {
        if (!_loaded) return;
        IsDirty = true;
        NeedsAutosave = true;
    }

    /// <summary>
    /// The base call runs first so bindings are notified. Only the five user-editable fields mark
    /// the message dirty; Status, IsSending and WindowTitle do not. Body edits are not property
    /// changes here, so callers use the public MarkDirty for them.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is nameof(To) or nameof(Cc) or nameof(Bcc) or nameof(Subject) or nameof(FromIndex))
            MarkDirty();
    }

    /// <summary>
    /// Guarded by _loaded so that setting FromIndex in a constructor does not fire the event.
    /// </summary>
    partial void OnFromIndexChanged(int value)
    {
        if (_loaded) SignatureChanged?.Invoke(CurrentSignatureHtml);
    }

    /// <summary>
    /// Changes to the collection do not pass through OnPropertyChanged, so adding and removing
    /// attachments mark the message dirty explicitly.
    /// </summary>
    public void AddFile(string path)
    {
        Attachments.Add(new ComposeAttachment { Path = path });
        MarkDirty();
    }

    public void RemoveAttachment(ComposeAttachment a)
    {
        Attachments.Remove(a);
        MarkDirty();
    }

    /// <summary>Entwurf im Hintergrund sichern, wenn sich seit dem letzten Speichern etwas geändert hat.</summary>
    public void AutoSave(string html)
    {
        // Does nothing if nothing has changed since the last write. A failure is only logged:
        // Status stays as it was and NeedsAutosave stays set, so the next call tries again.
        // IsDirty is never cleared here.
        if (!NeedsAutosave) return;
        try
        {
            WriteDraft(html);
            Status = $"Entwurf automatisch gespeichert ({DateTime.Now:HH:mm})";
        }
        catch (Exception ex)
        {
            Log.Error("Entwurf automatisch speichern", ex);
        }
    }

    /// <summary>
    /// The work runs synchronously and is wrapped in a finished Task. IsDirty is cleared only on
    /// success; on failure the result is false and the reason is shown in Status.
    /// </summary>
    public Task<bool> SaveDraftAsync(string html)
    {
        try
        {
            WriteDraft(html);
            IsDirty = false;
            Status = $"Entwurf gespeichert ({DateTime.Now:HH:mm})";
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Log.Error("Entwurf speichern", ex);
            Status = "Der Entwurf konnte nicht gespeichert werden: " + ex.Message;
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Steps in order: copy attachments into the draft folder, delete files there that are no
    /// longer attached, fill the record, save it. NeedsAutosave is cleared only after
    /// DraftStore.Save returns, so an exception at any step leaves it set.
    /// </summary>
    private void WriteDraft(string html)
    {
        var dir = DraftStore.AttachmentDir(_draft.Id);
        // Anlagen werden in den Ordner des Entwurfs kopiert, damit er auch ohne die Quelle vollständig ist.
        foreach (var a in Attachments.Where(a => System.IO.Path.GetDirectoryName(a.Path) != dir))
        {
            var copy = System.IO.Path.Combine(dir, a.Name);
            File.Copy(a.Path, copy, overwrite: true);
            // The path now lies inside dir, so later saves skip this attachment.
            a.Path = copy;
        }
        // Any file in the draft folder whose exact path is not an attachment path is deleted, so a
        // removed attachment also disappears from disk.
        foreach (var stale in Directory.GetFiles(dir).Except(Attachments.Select(a => a.Path)))
            File.Delete(stale);
        // With no account, an empty AccountId is stored, and reopening falls back to account 0.
        _draft.AccountId = Account?.Id ?? "";
        _draft.To = To;
        _draft.Cc = Cc;
        _draft.Bcc = Bcc;
        _draft.Subject = Subject;
        _draft.BodyHtml = html;
        _draft.QuoteHtml = _quoteHtml;
        _draft.AttachmentFiles = Attachments.Select(a => a.Path).ToList();
        DraftStore.Save(_draft);
        NeedsAutosave = false;
    }

    /// <summary>Entwurf samt Anlagen verwerfen.</summary>
    public void DiscardLocal() => DraftStore.Delete(_draft.Id);

    /// <summary>Baut die Nachricht und sendet sie; false mit einer Meldung in <see cref="Status"/>.</summary>
    public async Task<bool> SendAsync(string html)
    {
        // The account is taken once, so a change of FromIndex during the await does not change who
        // the message is sent from.
        var account = Account;
        if (account == null)
        {
            Status = "Kein Konto eingerichtet – bitte zuerst unter „Konten“ eines anlegen.";
            return false;
        }
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(account.Name, account.Email));
        // Each field is split with AddressPart. Commas and semicolons inside quotes do not split,
        // so "Müller, Hans" <x@y> stays one address; blank pieces are skipped.
        foreach (var (field, list) in new[] { (To, message.To), (Cc, message.Cc), (Bcc, message.Bcc) })
            foreach (var part in AddressPart().Matches(field).Select(m => m.Value.Trim()).Where(p => p.Length > 0))
            {
                // Sending stops at the first entry that fails to parse or has no '@' in its
                // address, for example "ohne-at"; the addresses of other fields are not checked
                // after that.
                if (!MailboxAddress.TryParse(part, out var address) || !address.Address.Contains('@'))
                {
                    Status = $"Ungültige Adresse: {part}";
                    return false;
                }
                list.Add(address);
            }
        // Collects the To, Cc and Bcc mailboxes without duplicates. Empty fields give no matches,
        // so all-blank fields end here.
        var recipients = message.GetRecipients(true);
        if (recipients.Count == 0)
        {
            Status = "Bitte mindestens einen Empfänger angeben.";
            return false;
        }
        message.Subject = Subject;
        if (_draft.InReplyTo != null) message.InReplyTo = _draft.InReplyTo;
        foreach (var r in _draft.References) message.References.Add(r);
        // The quote is appended after a <br> in a cite blockquote. The plain-text part is made
        // from the whole HTML, so it contains the quote too.
        var fullHtml = HasQuote ? html + "<br><blockquote type=\"cite\">" + _quoteHtml + "</blockquote>" : html;
        var body = new BodyBuilder { HtmlBody = fullHtml, TextBody = HtmlText.ToPlain(fullHtml) };
        foreach (var a in Attachments) body.Attachments.Add(a.Path);
        message.Body = body.ToMessageBody();

        // IsSending covers only the network part; finally resets it on success and on failure.
        IsSending = true;
        Status = "Wird gesendet …";
        try
        {
            await MailService.WithTrustAsync(account, async () => { await _mail.SendAsync(account, message); return true; }, Ask);
        }
        catch (Exception ex)
        {
            // On failure the draft and both dirty flags stay as they were, so the text can still
            // be saved.
            Log.Error("Senden", ex);
            Status = "Senden fehlgeschlagen: " + ex.Message;
            return false;
        }
        finally
        {
            IsSending = false;
        }
        // Gesendet: nichts mehr zu sichern, auch nicht, solange noch die Rückfrage offen ist.
        IsDirty = NeedsAutosave = false;
        // A sent message no longer needs its draft, and deleting it also removes its saved
        // attachments.
        DraftStore.Delete(_draft.Id);
        Status = "Gesendet";
        if (Contacts == null) return true;
        // The addresses returned by RecordUsage are the ones offered for the address book.
        var unknown = Contacts.RecordUsage(recipients);
        // If AskToSaveRecipients is off, they are added without asking. Otherwise they are added
        // only when Ask exists and button 0 ("Aufnehmen") is chosen; a dialog closed without a
        // choice (-1) adds nothing. The method returns true either way because the message has
        // already gone out.
        if (unknown.Count > 0 && (!SettingsStore.Current.AskToSaveRecipients
            || Ask != null && await Ask("Adressbuch", "Diese Empfänger ins Adressbuch aufnehmen?\n\n" +
                string.Join("\n", unknown.Select(m => m.ToString())), ["Aufnehmen", "Nicht aufnehmen"]) == 0))
            Contacts.AddRecipients(unknown);
        return true;
    }

    /// <summary>
    /// The test uses the trimmed prefix and ignores case, so "Re: " treats "RE:x" as already
    /// prefixed. A null subject gives just the prefix, for example "Re: ".
    /// </summary>
    private static string Prefixed(string prefix, string? subject)
    {
        subject ??= "";
        return subject.StartsWith(prefix.Trim(), StringComparison.OrdinalIgnoreCase) ? subject : prefix + subject;
    }
}
