using System.Text.Json.Serialization;

namespace Burgbote.Models;

/// <summary>
/// Ein E-Mail-Konto. <see cref="Password"/> hält nur, was SecretStore.Protect geliefert hat.
/// </summary>
public sealed class Account
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";

    public IncomingProtocol Protocol { get; set; }
    public string IncomingHost { get; set; } = "";
    public int IncomingPort { get; set; } = 993;
    public SecurityMode IncomingSecurity { get; set; }

    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 465;
    public SecurityMode SmtpSecurity { get; set; }

    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string SignatureHtml { get; set; } = "";

    /// <summary>SHA-256-Fingerabdrücke der Zertifikate, denen der Benutzer vertraut hat.</summary>
    public List<string> TrustedFingerprints { get; set; } = new();

    /// <summary>Anzeige im Feld „Von“.</summary>
    [JsonIgnore]
    public string Label => string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} <{Email}>";
}
