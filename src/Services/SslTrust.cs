/*
 * Describes a server certificate that failed automatic checking so the user can decide whether to
 * trust it, and carries that description in an exception. From copies subject, issuer, validity
 * and the policy errors, and it computes the fingerprint the same way as FingerprintOf, so values
 * from the two match. Describe turns the errors and certificate data into the German prompt text.
 * UntrustedCertificateException hands the CertificateInfo to whoever catches it.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Burgbote.Services;

/// <summary>
/// Beschreibung eines Serverzertifikats, das zur Entscheidung vorgelegt wird.
/// Fingerabdruck und Inhalt kommen bewusst vom Zertifikat selbst und nicht
/// vom Server — sie sind das einzige Stück, auf das man sich verlassen kann,
/// um zu prüfen, ob es wirklich der eigene Server ist.
/// </summary>
public sealed class CertificateInfo
{
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string Subject { get; init; } = "";
    public string Issuer { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public DateTime ValidFrom { get; init; }
    public DateTime ValidTo { get; init; }
    public SslPolicyErrors Errors { get; init; }

    /// <summary>SHA-256 in Großbuchstaben, zusammenhängend — so wird er gesichert.</summary>
    public static string FingerprintOf(X509Certificate cert)
    {
        using var c = new X509Certificate2(cert);
        // SHA-256 over the raw DER bytes gives 32 bytes, which Convert.ToHexString writes as 64
        // uppercase hex digits with no separators.
        return Convert.ToHexString(SHA256.HashData(c.RawData));
    }

    public static CertificateInfo From(X509Certificate cert, SslPolicyErrors errors, string host, int port)
    {
        using var c = new X509Certificate2(cert);
        return new CertificateInfo
        {
            Host = host,
            Port = port,
            Subject = c.Subject,
            Issuer = c.Issuer,
            ValidFrom = c.NotBefore,
            ValidTo = c.NotAfter,
            Fingerprint = Convert.ToHexString(SHA256.HashData(c.RawData)),
            Errors = errors,
        };
    }

    /// <summary>Fingerabdruck menschenfreundlich gliedern: AA:BB:CC:…</summary>
    public string FingerprintPretty =>
        string.Join(":", Enumerable.Range(0, Fingerprint.Length / 2).Select(i => Fingerprint.Substring(i * 2, 2)));

    public string Describe()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Der Server {Host}:{Port} verwendet ein Zertifikat, das nicht automatisch geprüft werden konnte.");
        sb.AppendLine();

        if (Errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            sb.AppendLine("• Der Name im Zertifikat passt nicht zum Servernamen.");
        if (Errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
            sb.AppendLine("• Das Zertifikat stammt nicht von einer anerkannten Stelle (z. B. selbstsigniert) oder ist abgelaufen.");
        // Expiry is checked apart from the error flags, by comparing local now with NotAfter, so
        // an expired certificate can appear under both this bullet and the chain bullet.
        if (DateTime.Now > ValidTo)
            sb.AppendLine("• Das Zertifikat ist abgelaufen.");

        sb.AppendLine();
        sb.AppendLine($"Inhaber:   {Subject}");
        sb.AppendLine($"Aussteller: {Issuer}");
        sb.AppendLine($"Gültig:    {ValidFrom:dd.MM.yyyy} – {ValidTo:dd.MM.yyyy}");
        sb.AppendLine();
        sb.AppendLine("SHA-256-Fingerabdruck:");
        // FingerprintPretty splits the 64 digits into 32 pairs joined by colons; with an odd
        // length the last digit would be dropped.
        sb.AppendLine(FingerprintPretty);
        sb.AppendLine();
        sb.Append(
            "Nur vertrauen, wenn es Ihr eigener Server ist und der Fingerabdruck stimmt. " +
            "Burgbote merkt sich genau dieses Zertifikat und warnt erneut, falls es sich ändert.");
        return sb.ToString();
    }
}

/// <summary>
/// The message names only the host; the full details needed for a trust prompt travel in Info.
/// </summary>
public sealed class UntrustedCertificateException(CertificateInfo info)
    : Exception($"Zertifikat von {info.Host} wurde nicht vertraut.")
{
    public CertificateInfo Info { get; } = info;
}
