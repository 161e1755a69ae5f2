/*
 * Tests ComposeViewModel from start to finish: sending, drafts, prefilled replies and forwards,
 * and switching signatures. It also tests RichEditor's HTML handling. The account list in
 * SettingsStore is global, so the constructor resets it to one test account with the signature
 * "<i>Erste</i>" and Dispose clears it. The send test checks results by listing and loading the
 * inbox through the same MailService.
 */
using Avalonia.Headless.XUnit;
using Burgbote.Controls;
using Burgbote.Models;
using Burgbote.Services;
using Burgbote.ViewModels;
using MimeKit;

namespace Burgbote.Tests;

/// <summary>The compose window's view model and editor: sending, drafts, reply and forward.</summary>
public class ComposeTests : IDisposable
{
    private readonly MailService _mail = new();
    private readonly ContactStore _contacts = new(new MailCache());

    public ComposeTests()
    {
        SettingsStore.Current.Accounts.Clear();
        SettingsStore.Current.Accounts.Add(TestSetup.Account());
        SettingsStore.Current.Accounts[0].SignatureHtml = "<i>Erste</i>";
    }

    public void Dispose() => SettingsStore.Current.Accounts.Clear();

    /// <summary>
    /// Each file gets its own temp subdirectory, so repeated names such as notiz.txt do not collide
    /// and the attachment keeps its exact name.
    /// </summary>
    private static string TempFile(string name, string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task SendAsync_DeliversHtmlTextAttachmentsAndReplyHeaders_RecordsRecipients()
    {
        // A comma in the sender name checks that quoting survives both sending and the later
        // reply, where the name is asserted again.
        SettingsStore.Current.Accounts[0].Name = "Müller, Hans";
        // The random part makes the second recipient unknown to the address book, so Ask must be
        // called exactly once. The GUID subject finds this message in the shared inbox.
        var vm = new ComposeViewModel(_mail, _contacts)
        {
            To = "test@localhost; Neu <neu" + Guid.NewGuid().ToString("N")[..6] + "@example.org>",
            Subject = "Gesendet " + Guid.NewGuid().ToString("N")
        };
        var asked = 0;
        // The first call returns 0, which is "Aufnehmen", so the unknown recipient is added; asked
        // counts the calls.
        vm.Ask = (_, _, _) => Task.FromResult(asked++);
        vm.AddFile(TempFile("notiz.txt", "Inhalt"));
        Assert.True(await vm.SendAsync("Hallo <b>fett</b>"), vm.Status);
        // Sending cleared NeedsAutosave, so this autosave writes nothing and no draft with this
        // subject may exist.
        vm.AutoSave("später");
        Assert.DoesNotContain(DraftStore.LoadAll(), d => d.Subject == vm.Subject);

        var item = Assert.Single(await _mail.ListInboxAsync(SettingsStore.Current.Accounts[0]), i => i.Subject == vm.Subject);
        Assert.True(item.HasAttachments);
        var sent = await _mail.LoadAsync(item);
        Assert.Contains("<b>fett</b>", sent.HtmlBody);
        // The text part is made from the HTML, so the tags are gone.
        Assert.Equal("Hallo fett", sent.TextBody?.Trim());
        Assert.Equal(2, sent.To.Count);
        var part = Assert.IsAssignableFrom<MimePart>(Assert.Single(sent.Attachments));
        Assert.Equal("notiz.txt", part.FileName);
        Assert.Equal(1, asked);
        Assert.NotNull(_contacts.FindByEmail(sent.To.Mailboxes.Last().Address));

        var reply = new ComposeViewModel(_mail, _contacts, ComposeMode.Reply, sent);
        // The added address lets the assertion below check both mailbox names: the original sender
        // with its name and the new address with none.
        reply.To += "; zweit@example.org";
        Assert.True(await reply.SendAsync("Antwort"), reply.Status);
        var answer = await _mail.LoadAsync(Assert.Single(await _mail.ListInboxAsync(SettingsStore.Current.Accounts[0]),
            i => i.Subject == "Re: " + vm.Subject));
        Assert.Equal(sent.MessageId, answer.InReplyTo);
        Assert.Equal(["Müller, Hans", ""], answer.To.Mailboxes.Select(m => m.Name));
        Assert.Contains(sent.MessageId, answer.References);
        Assert.Contains("schrieb", answer.HtmlBody);
    }

    [Fact]
    public async Task SendAsync_MissingOrBadRecipientOrServerDown_GivesStatusAndFalse()
    {
        // An empty To with an existing account gives the "no recipient" error before any address
        // check.
        var vm = new ComposeViewModel(_mail, null) { Subject = "x" };
        Assert.False(await vm.SendAsync("x"));
        Assert.Equal("Bitte mindestens einen Empfänger angeben.", vm.Status);

        vm.To = "ohne-at";
        Assert.False(await vm.SendAsync("x"));
        Assert.StartsWith("Ungültige Adresse", vm.Status);

        vm.To = "a@b.de";
        // Port 1 makes the connection fail. The change stays on the shared account until Dispose
        // clears the list.
        SettingsStore.Current.Accounts[0].SmtpPort = 1;
        Assert.False(await vm.SendAsync("x"));
        Assert.StartsWith("Senden fehlgeschlagen", vm.Status);
        Assert.False(vm.IsSending);
    }

    [Fact]
    public async Task Draft_SavedAndReopened_KeepsEveryField_AutoSaveOnlyAfterChanges()
    {
        // Initializers and AddFile run before FinishLoading, so IsDirty must still be false.
        var vm = new ComposeViewModel(_mail, null, ComposeMode.New, null, "a@b.de") { Cc = "c@d.de", Bcc = "e@f.de", Subject = "Entwurf" };
        vm.AddFile(TempFile("plan.txt", "Plan"));
        Assert.False(vm.IsDirty);
        vm.FinishLoading();
        vm.Subject = "Entwurf " + Guid.NewGuid().ToString("N");
        Assert.True(vm.IsDirty && vm.NeedsAutosave);
        // Autosave clears only NeedsAutosave; IsDirty waits for the explicit save below.
        vm.AutoSave("<b>Text</b>");
        Assert.False(vm.NeedsAutosave);
        Assert.True(vm.IsDirty);
        Assert.True(await vm.SaveDraftAsync("<b>Text</b>"));
        Assert.False(vm.IsDirty);

        var draft = Assert.Single(DraftStore.LoadAll(), d => d.Subject == vm.Subject);
        var again = new ComposeViewModel(_mail, null, draft);
        Assert.Equal((vm.To, vm.Cc, vm.Bcc, vm.Subject, "<b>Text</b>"), (again.To, again.Cc, again.Bcc, again.Subject, again.InitialBodyHtml));
        // The reopened attachment is the copy in the draft folder, so its content is checked
        // instead of its path.
        Assert.Equal("Plan", File.ReadAllText(Assert.Single(again.Attachments).Path));
        Assert.False(again.InsertSignatureOnOpen);

        again.DiscardLocal();
        Assert.DoesNotContain(DraftStore.LoadAll(), d => d.Id == draft.Id);
    }

    [Fact]
    public void ReplyReplyAllForward_ArePrefilled_ChangingFromSwapsSignature()
    {
        // The original is addressed to this second account, so replies pick FromIndex 1 and the
        // signature "Zweite".
        SettingsStore.Current.Accounts.Add(new Account { Email = "zweit@localhost", SignatureHtml = "Zweite" });
        var original = new MimeMessage { Subject = "Re: Frage", MessageId = "m1@x", Date = new DateTimeOffset(2026, 3, 4, 10, 30, 0, TimeSpan.Zero) };
        original.From.Add(new MailboxAddress("Anna", "anna@a.de"));
        original.ReplyTo.Add(new MailboxAddress("", "liste@a.de"));
        original.To.AddRange([new MailboxAddress("", "zweit@localhost"), new MailboxAddress("", "bert@b.de")]);
        original.Cc.Add(new MailboxAddress("", "carl@c.de"));
        original.References.Add("m0@x");
        var body = new BodyBuilder { TextBody = "Frage?" };
        body.Attachments.Add("daten.csv", new byte[] { 1, 2, 3 });
        original.Body = body.ToMessageBody();

        var reply = new ComposeViewModel(_mail, null, ComposeMode.Reply, original);
        Assert.Equal(("liste@a.de", "", "Re: Frage", 1), (reply.To, reply.Cc, reply.Subject, reply.FromIndex));
        // The From header is HTML-encoded in the quote line.
        Assert.Contains("schrieb &quot;Anna&quot; &lt;anna@a.de&gt;:", reply.QuoteDisplayHtml);
        Assert.Contains("Frage?", reply.QuoteDisplayHtml);

        var all = new ComposeViewModel(_mail, null, ComposeMode.ReplyAll, original);
        Assert.Equal("bert@b.de; carl@c.de", all.Cc);

        var forward = new ComposeViewModel(_mail, null, ComposeMode.Forward, original);
        Assert.Equal(("", "Fwd: Re: Frage"), (forward.To, forward.Subject));
        // Forwarding writes the original attachment's bytes to a temp file.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Assert.Single(forward.Attachments).Path));
        Assert.Contains("Weitergeleitete Nachricht", forward.QuoteDisplayHtml);

        string? signature = null;
        forward.SignatureChanged += html => signature = html;
        Assert.Equal("Zweite", forward.CurrentSignatureHtml);
        // FromIndex changes raise SignatureChanged only after FinishLoading, so switching to
        // account 0 must report "<i>Erste</i>".
        forward.FinishLoading();
        forward.FromIndex = 0;
        Assert.Equal("<i>Erste</i>", signature);
    }

    [AvaloniaFact]
    public void RichEditor_HtmlRoundTrip_SignatureReplaced_FormatToggled()
    {
        var editor = new RichEditor();
        editor.SetHtml("<p>Hallo <strong>fett</strong> <em>schräg</em></p><u>unter</u> &lt;x&gt;");
        // strong and em come back as b and i, and the paragraph becomes a <br>.
        Assert.Equal("Hallo <b>fett</b> <i>schräg</i><br><u>unter</u> &lt;x&gt;", editor.GetHtml());

        // Each call replaces the previous signature, which is kept three <br> below the text,
        // instead of adding another one.
        editor.ReplaceSignature("<b>Sig</b> 1");
        editor.ReplaceSignature("Sig 2");
        Assert.Equal("Hallo <b>fett</b> <i>schräg</i><br><u>unter</u> &lt;x&gt;<br><br><br>Sig 2", editor.GetHtml());
        editor.ReplaceSignature("<b>Sig 3</b>");
        editor.ReplaceSignature("<i>Sig 4</i>");
        Assert.Equal("Hallo <b>fett</b> <i>schräg</i><br><u>unter</u> &lt;x&gt;<br><br><br><i>Sig 4</i>", editor.GetHtml());

        editor.SetHtml("eins zwei");
        var changed = 0;
        editor.DocumentChanged += (_, _) => changed++;
        // The test reaches the inner TextEditor, the Grid's first child, to set a selection
        // directly; 5 and 4 select "zwei".
        var textEditor = (AvaloniaEdit.TextEditor)((Avalonia.Controls.Grid)editor.Content!).Children[0];
        textEditor.Select(5, 4);
        editor.ToggleFormat(TextFormat.Bold);
        Assert.Equal("eins <b>zwei</b>", editor.GetHtml());
        textEditor.Select(0, 9);
        editor.ToggleFormat(TextFormat.Bold);
        Assert.Equal("<b>eins zwei</b>", editor.GetHtml());
        editor.ToggleFormat(TextFormat.Bold);
        Assert.Equal("eins zwei", editor.GetHtml());
        // Three toggles raise three DocumentChanged events; the SetHtml call before subscribing is
        // not counted.
        Assert.Equal(3, changed);
    }
}
