using System.Net.Security;
using Burgbote.Models;
using Burgbote.ViewModels;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Burgbote.Services;

/// <summary>
/// Zugriff auf die Server eines Kontos über MailKit: Posteingang auflisten, eine Nachricht
/// laden, senden. Ein Zertifikat, das die Prüfung nicht besteht, wird nur angenommen, wenn
/// der Benutzer genau ihm vertraut hat; sonst <see cref="UntrustedCertificateException"/>.
/// </summary>
public sealed class MailService
{
    /// <summary>Der Posteingang des Kontos, neueste zuerst.</summary>
    public async Task<List<EmailListItem>> ListInboxAsync(Account account)
    {
        var list = new List<EmailListItem>();
        if (account.Protocol == IncomingProtocol.Imap)
        {
            using var imap = new ImapClient();
            await ConnectAsync(imap, account, account.IncomingHost, account.IncomingPort, account.IncomingSecurity);
            await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
            var items = MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags
                        | MessageSummaryItems.BodyStructure | MessageSummaryItems.References | MessageSummaryItems.InternalDate;
            var summaries = imap.Inbox.Count > 0 ? await imap.Inbox.FetchAsync(0, -1, items) : [];
            foreach (var m in summaries)
            {
                var flags = m.Flags ?? MessageFlags.None;
                list.Add(new EmailListItem
                {
                    Account = account,
                    Uid = m.UniqueId.Id.ToString(),
                    From = Sender(m.Envelope!.From),
                    Subject = m.Envelope.Subject ?? "",
                    Date = m.Envelope.Date ?? m.InternalDate ?? DateTimeOffset.MinValue,
                    MessageId = m.Envelope.MessageId,
                    References = ThreadIds(m.References, m.Envelope.InReplyTo),
                    HasAttachments = m.Attachments.Any(),
                    Flags = (flags.HasFlag(MessageFlags.Seen) ? MsgFlags.Seen : 0)
                            | (flags.HasFlag(MessageFlags.Flagged) ? MsgFlags.Flagged : 0)
                            | (flags.HasFlag(MessageFlags.Answered) ? MsgFlags.Answered : 0)
                            | (flags.HasFlag(MessageFlags.Draft) ? MsgFlags.Draft : 0),
                });
            }
            await imap.DisconnectAsync(true);
        }
        else
        {
            using var pop = new Pop3Client();
            await ConnectAsync(pop, account, account.IncomingHost, account.IncomingPort, account.IncomingSecurity);
            var uids = await pop.GetMessageUidsAsync();
            var seen = ReadPop3Seen(account);
            for (var i = 0; i < uids.Count; i++)
            {
                // Nur die Kopfzeilen; der Inhalt bleibt auf dem Server.
                using var stream = await pop.GetStreamAsync(i, headersOnly: true);
                var m = await MimeMessage.LoadAsync(stream);
                list.Add(new EmailListItem
                {
                    Account = account,
                    Uid = uids[i],
                    From = Sender(m.From),
                    Subject = m.Subject ?? "",
                    Date = m.Date,
                    MessageId = m.MessageId,
                    References = ThreadIds(m.References, m.InReplyTo),
                    // POP3 liefert keine Struktur: ein gemischter Inhalt gilt als „mit Anhang“.
                    HasAttachments = m.Body?.ContentType.IsMimeType("multipart", "mixed") == true,
                    Flags = seen.Contains(uids[i]) ? MsgFlags.Seen : MsgFlags.None,
                });
            }
            await pop.DisconnectAsync(true);
        }
        return list.OrderByDescending(i => i.Date).ToList();
    }

    /// <summary>Lädt die ganze Nachricht und setzt ihre Gelesen-Markierung.</summary>
    public async Task<MimeMessage> LoadAsync(EmailListItem item)
    {
        var account = item.Account;
        MimeMessage message;
        if (account.Protocol == IncomingProtocol.Imap)
        {
            using var imap = new ImapClient();
            await ConnectAsync(imap, account, account.IncomingHost, account.IncomingPort, account.IncomingSecurity);
            await imap.Inbox.OpenAsync(FolderAccess.ReadWrite);
            var uid = new UniqueId(uint.Parse(item.Uid));
            message = await imap.Inbox.GetMessageAsync(uid);
            await imap.Inbox.AddFlagsAsync(uid, MessageFlags.Seen, true);
            await imap.DisconnectAsync(true);
        }
        else
        {
            using var pop = new Pop3Client();
            await ConnectAsync(pop, account, account.IncomingHost, account.IncomingPort, account.IncomingSecurity);
            var index = (await pop.GetMessageUidsAsync()).IndexOf(item.Uid);
            if (index < 0) throw new InvalidOperationException("Die Nachricht liegt nicht mehr auf dem Server.");
            message = await pop.GetMessageAsync(index);
            await pop.DisconnectAsync(true);
            // POP3 kennt keine Markierungen: gelesene Nachrichten merkt sich das Programm selbst.
            var seen = ReadPop3Seen(account);
            if (seen.Add(item.Uid)) File.WriteAllLines(Pop3SeenPath(account), seen);
        }
        item.IsUnread = false;
        return message;
    }

    /// <summary>Sendet die Nachricht über den SMTP-Server des Kontos.</summary>
    public async Task SendAsync(Account account, MimeMessage message)
    {
        using var smtp = new SmtpClient();
        await ConnectAsync(smtp, account, account.SmtpHost, account.SmtpPort, account.SmtpSecurity);
        await smtp.SendAsync(message);
        await smtp.DisconnectAsync(true);
    }

    /// <summary>
    /// Führt <paramref name="action"/> aus; lehnt der Server ein unbekanntes Zertifikat vor, wird
    /// mit <paramref name="ask"/> gefragt, ob ihm vertraut werden soll, und dann erneut versucht.
    /// </summary>
    public static async Task<T> WithTrustAsync<T>(Account account, Func<Task<T>> action,
        Func<string, string, string[], Task<int>>? ask)
    {
        while (true)
        {
            try
            {
                return await action();
            }
            catch (UntrustedCertificateException ex) when (ask != null)
            {
                if (await ask("Zertifikat prüfen", ex.Info.Describe(), ["Vertrauen", "Abbrechen"]) != 0) throw;
                account.TrustedFingerprints.Add(ex.Info.Fingerprint);
                SettingsStore.Save();
            }
        }
    }

    private static async Task ConnectAsync(IMailService client, Account account, string host, int port, SecurityMode security)
    {
        CertificateInfo? rejected = null;
        client.ServerCertificateValidationCallback = (_, cert, _, errors) =>
        {
            if (errors == SslPolicyErrors.None) return true;
            if (cert == null) return false;
            if (account.TrustedFingerprints.Contains(CertificateInfo.FingerprintOf(cert))) return true;
            rejected = CertificateInfo.From(cert, errors, host, port);
            return false;
        };
        var options = security switch
        {
            SecurityMode.SslTls => SecureSocketOptions.SslOnConnect,
            SecurityMode.StartTls => SecureSocketOptions.StartTls,
            _ => SecureSocketOptions.None
        };
        try
        {
            await client.ConnectAsync(host, port, options);
        }
        catch (Exception) when (rejected != null)
        {
            throw new UntrustedCertificateException(rejected);
        }
        // SMTP meldet sich nur an, wenn der Server AUTH anbietet.
        if (client is not SmtpClient || client.AuthenticationMechanisms.Count > 0)
            await client.AuthenticateAsync(account.UserName.Length > 0 ? account.UserName : account.Email,
                SecretStore.Unprotect(account.Password));
    }

    /// <summary>Die Namen der Absender, bei fehlendem Namen die Adresse.</summary>
    private static string Sender(InternetAddressList from) =>
        string.Join(", ", from.Mailboxes.Select(m => string.IsNullOrEmpty(m.Name) ? m.Address : m.Name));

    /// <summary>References und In-Reply-To zusammen, ohne Doppelte.</summary>
    private static List<string> ThreadIds(IEnumerable<string>? references, string? inReplyTo) =>
        (references ?? []).Append(inReplyTo).OfType<string>().Where(r => r.Length > 0).Distinct().ToList();

    private static string Pop3SeenPath(Account account) => Path.Combine(AppPaths.ConfigDir, $"pop3-seen-{account.Id}.txt");

    private static HashSet<string> ReadPop3Seen(Account account) =>
        File.Exists(Pop3SeenPath(account)) ? File.ReadAllLines(Pop3SeenPath(account)).ToHashSet() : [];
}
