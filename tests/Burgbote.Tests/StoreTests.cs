/*
 * Checks the stores and helpers behind the view models: contact saving, suggestion and bulk
 * replacement, settings address matching and persistence, draft files, HTML to text, the local
 * secret form and certificate descriptions. Contacts is one static store shared by both contact
 * tests, so each begins with ReplaceAll. The settings and draft tests write into the config folder
 * that TestSetup points at a fresh temporary directory, and the settings test resets theme and
 * accounts and saves at its end.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Burgbote.Services;
using Burgbote.ViewModels;
using MimeKit;

namespace Burgbote.Tests;

/// <summary>The stores and helpers the jobs rest on: contacts, settings, drafts, text, secrets, certificates.</summary>
public class StoreTests
{
    private static readonly ContactStore Contacts = new(new MailCache());

    [Fact]
    public void ContactStore_SaveRefusesStoredAddress_SuggestOrdersByUse()
    {
        Contacts.ReplaceAll([]);
        Assert.True(Contacts.Save(new Contact { Name = "Anna", Email = "anna@a.de" }));
        Assert.True(Contacts.Save(new Contact { Name = "Anton", Company = "Anwalt", Email = "anton@b.de" }));
        Assert.False(Contacts.Save(new Contact { Name = "Doppelt", Email = "anna@a.de" }));

        var unknown = Contacts.RecordUsage([new MailboxAddress("", "anton@b.de"), new MailboxAddress("", "neu@c.de"),
                                            new MailboxAddress("", "NEU@c.de")]);
        Assert.Equal("neu@c.de", Assert.Single(unknown).Address);
        // Anton ranks before Anna after one use, though both match "an".
        Assert.Equal(["anton@b.de", "anna@a.de"], Contacts.Suggest("an").Select(c => c.Email));
        Assert.Empty(Contacts.Suggest("  "));
    }

    [Fact]
    public void ContactStore_ReplaceAllSkipsBlankAndDuplicates_AutomaticOnesCountAndGo()
    {
        // The second address differs only by a trailing space and is dropped as a duplicate, and
        // the blank one is skipped, leaving x (automatic) and y.
        Contacts.ReplaceAll([
            new BackupContact { Email = "x@a.de", Auto = true },
            new BackupContact { Email = "x@a.de " },
            new BackupContact { Email = " ", Name = "ohne" },
            new BackupContact { Email = "y@a.de" }]);
        Assert.Equal(2, Contacts.All.Count);
        Assert.Equal(1, Contacts.CountAutomatic());
        Contacts.DeleteAutomatic();
        Assert.Equal("y@a.de", Assert.Single(Contacts.All).Email);
    }

    [Fact]
    public void SettingsStore_MatchesAddressesAndDomains()
    {
        Assert.True(SettingsStore.Matches(["A@B.de"], "a@b.de"));
        Assert.False(SettingsStore.Matches(["a@b.de"], "c@b.de"));
        Assert.True(SettingsStore.Matches(["b.de"], "x@b.de"));
        // With a leading @ the entry also matches the subdomain mail.b.de; below, a bare domain
        // does not match the mere suffix in xb.de.
        Assert.True(SettingsStore.Matches(["@b.de"], "x@mail.b.de"));
        Assert.False(SettingsStore.Matches(["b.de"], "x@xb.de"));
    }

    [Fact]
    public void SettingsStore_BrokenFileGivesDefaults_SaveReloadKeepsValues()
    {
        // An unparsable file must make Reload fall back to defaults, among them the "system"
        // theme.
        File.WriteAllText(SettingsStore.FilePath, "{ kaputt");
        SettingsStore.Reload();
        Assert.Equal("system", SettingsStore.Current.Theme);

        SettingsStore.Current.Theme = "dark";
        SettingsStore.Current.Accounts.Add(TestSetup.Account());
        SettingsStore.Save();
        SettingsStore.Reload();
        Assert.Equal("dark", SettingsStore.Current.Theme);
        Assert.Equal(1143, Assert.Single(SettingsStore.Current.Accounts).IncomingPort);
        SettingsStore.Current.Accounts.Clear();
        SettingsStore.Current.Theme = "system";
        SettingsStore.Save();
    }

    [Fact]
    public void DraftStore_SaveLoadDelete_BrokenFileSkipped()
    {
        var draft = new DraftData { Mode = ComposeMode.Reply, To = "a@b.de", Subject = "Entwurf", References = ["<r@x>"] };
        File.WriteAllText(Path.Combine(DraftStore.AttachmentDir(draft.Id), "a.txt"), "x");
        DraftStore.Save(draft);
        // A broken JSON file beside the drafts, found through the parent of a draft's attachment
        // folder, must be skipped by LoadAll without failing.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(DraftStore.AttachmentDir("z"))!, "kaputt.json"), "{");

        var loaded = Assert.Single(DraftStore.LoadAll(), d => d.Id == draft.Id);
        Assert.Equal((ComposeMode.Reply, "a@b.de", "Entwurf", "<r@x>"),
            (loaded.Mode, loaded.To, loaded.Subject, loaded.References[0]));

        DraftStore.Delete(draft.Id);
        Assert.DoesNotContain(DraftStore.LoadAll(), d => d.Id == draft.Id);
        Assert.False(Directory.Exists(Path.Combine(AppPaths.ConfigDir, "drafts", draft.Id + "_files")));
    }

    [Fact]
    public void HtmlText_SkipsScriptAndStyle_BlocksBreakLines_TextPartWins()
    {
        var plain = HtmlText.ToPlain("<html><head><title>T</title><style>p{}</style></head><body>" +
                                     "<script>x()</script><p>Eins</p><div>Zwei   drei</div>vier<br>fünf</body></html>");
        // Expected: title, style and script dropped; a paragraph ends with a blank line, a div and
        // br each with a line break, and runs of spaces collapse to one.
        Assert.Equal("Eins\n\nZwei drei\nvier\nfünf", plain);

        var body = new BodyBuilder { TextBody = "Text", HtmlBody = "<p>HTML</p>" };
        // With both parts the plain-text one wins; with only HTML its converted text is returned.
        Assert.Equal("Text", HtmlText.GetBody(new MimeMessage { Body = body.ToMessageBody() }));
        Assert.Equal("HTML", HtmlText.GetBody(new MimeMessage { Body = new BodyBuilder { HtmlBody = "<p>HTML</p>" }.ToMessageBody() }));
    }

    [Fact]
    public void SecretStore_LocalFormRoundTrips_UnknownPrefixThrows()
    {
        var stored = SecretStore.Protect("geheim");
        Assert.StartsWith("aes:", stored);
        Assert.DoesNotContain("geheim", stored);
        Assert.Equal("geheim", SecretStore.Unprotect(stored));
        Assert.Equal("", SecretStore.Unprotect(SecretStore.Protect("")));
        // An unknown prefix before the colon is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => SecretStore.Unprotect("rot13:trurvz"));
    }

    [Fact]
    public void CertificateInfo_FingerprintPrettyAndDescribe()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=mail.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Self-signed and expired a day ago, so Describe should report both the unrecognised
        // issuer and the expiry.
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-10), DateTimeOffset.Now.AddDays(-1));

        var info = CertificateInfo.From(cert, SslPolicyErrors.RemoteCertificateChainErrors, "mail.example", 993);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(cert.RawData)), info.Fingerprint);
        Assert.Equal(info.Fingerprint, CertificateInfo.FingerprintOf(cert));
        // SHA-256 gives 32 bytes, 64 hex digits; the pairs joined by 31 colons make 95 characters.
        Assert.Equal(95, info.FingerprintPretty.Length);
        Assert.Equal(info.Fingerprint[..2] + ":" + info.Fingerprint[2..4], info.FingerprintPretty[..5]);

        var text = info.Describe();
        Assert.Contains("mail.example:993", text);
        Assert.Contains("nicht von einer anerkannten Stelle", text);
        Assert.Contains("abgelaufen.", text);
        // Only chain errors are passed in, so no name mismatch is reported.
        Assert.DoesNotContain("Name im Zertifikat", text);
        Assert.Contains(info.FingerprintPretty, text);
    }
}
