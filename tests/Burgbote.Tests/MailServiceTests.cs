/*
 * Exercises MailService against the mail servers at the test host: a message sent by SMTP must
 * show up in the inbox over both IMAP and POP3, and a TLS connection with an unknown certificate
 * must fail until its fingerprint is stored on the account. SendAsync gives each message a GUID
 * subject, so an inbox that still holds earlier messages can be searched for exactly one match.
 * The trust test adds the account to the shared settings and removes it and saves again in
 * finally.
 */
using Burgbote.Models;
using Burgbote.Services;
using MimeKit;

namespace Burgbote.Tests;

/// <summary>Server access through MailService against the stand-in servers.</summary>
public class MailServiceTests
{
    private readonly MailService _mail = new();

    /// <summary>Sends a message to the test user by SMTP and returns its unique subject.</summary>
    internal static async Task<string> SendAsync(MailService mail, Action<MimeMessage>? shape = null)
    {
        // The "N" format gives 32 hex digits without hyphens, so the subject stays unique across
        // runs.
        var subject = "Test " + Guid.NewGuid().ToString("N");
        var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = "Hallo" } };
        message.From.Add(new MailboxAddress("Absender", "absender@example.org"));
        message.To.Add(new MailboxAddress("Test", "test@localhost"));
        shape?.Invoke(message);
        await mail.SendAsync(TestSetup.Account(), message);
        return subject;
    }

    [Theory]
    [InlineData(IncomingProtocol.Imap, 1143)]
    [InlineData(IncomingProtocol.Pop3, 1110)]
    public async Task SentMessageIsListedUnreadAndLoadedThenRead(IncomingProtocol protocol, int port)
    {
        var subject = await SendAsync(_mail, m => m.Body = new Multipart("mixed")
        {
            new TextPart("plain") { Text = "Hallo" },
            new MimePart("application", "pdf") { FileName = "a.pdf", Content = new MimeContent(new MemoryStream([1, 2])) }
        });
        var account = TestSetup.Account(protocol, port);

        var list = await _mail.ListInboxAsync(account);
        var item = Assert.Single(list, i => i.Subject == subject);
        Assert.True(item.IsUnread && item.HasAttachments);
        Assert.Equal("Absender", item.From);
        // The list must come back newest first: the UIDs in list order equal those sorted by date
        // descending.
        Assert.Equal(list.OrderByDescending(i => i.Date).Select(i => i.Uid), list.Select(i => i.Uid));

        var message = await _mail.LoadAsync(item);
        Assert.Equal("Hallo", message.TextBody?.Trim());
        // Loading the message is expected to mark it read, so a fresh listing no longer reports it
        // unread.
        Assert.False(Assert.Single(await _mail.ListInboxAsync(account), i => i.Subject == subject).IsUnread);
    }

    [Fact]
    public async Task Imaps_UntrustedUntilFingerprintStored_ThenAskedOnceThroughWithTrust()
    {
        var account = TestSetup.Account(IncomingProtocol.Imap, 1993, SecurityMode.SslTls);
        var ex = await Assert.ThrowsAsync<UntrustedCertificateException>(() => _mail.ListInboxAsync(account));
        Assert.Equal(1993, ex.Info.Port);

        var asked = 0;
        SettingsStore.Current.Accounts.Add(account);
        try
        {
            // The callback counts prompts and answers 0, after which the fingerprint is expected
            // on the account and the next listing passes without asking; answering 1 below lets
            // the exception through.
            await MailService.WithTrustAsync(account, () => _mail.ListInboxAsync(account), (_, text, _) =>
            {
                asked++;
                Assert.Contains(ex.Info.FingerprintPretty, text);
                return Task.FromResult(0);
            });
            await _mail.ListInboxAsync(account);
            Assert.Equal(1, asked);
            Assert.Equal([ex.Info.Fingerprint], account.TrustedFingerprints);

            account.TrustedFingerprints.Clear();
            await Assert.ThrowsAsync<UntrustedCertificateException>(() =>
                MailService.WithTrustAsync(account, () => _mail.ListInboxAsync(account), (_, _, _) => Task.FromResult(1)));
        }
        finally
        {
            SettingsStore.Current.Accounts.Remove(account);
            SettingsStore.Save();
        }
    }
}
