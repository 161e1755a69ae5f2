using System.Security.Cryptography;
using System.Text;

namespace Burgbote.Services;

/// <summary>
/// Bewahrt Konto-Passwörter wirksam vor dem Lesen durch andere Prozesse und Benutzer
/// desselben Rechners:
/// <list type="bullet">
/// <item>Windows: DPAPI, an das Windows-Konto des Benutzers gebunden.</item>
/// <item>Linux: <b>Desktop-Schlüsselbund</b> (Secret-Service per <c>secret-tool</c>).</item>
/// <item>Als Rückfall AES-GCM mit einem an den Benutzer gebundenen Schlüssel.</item>
/// </list>
/// </summary>
public static class SecretStore
{
    /// <summary>
    /// Extra DPAPI entropy; changing this string makes every stored "dpapi:" value undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Burgbote.v1");

    public static string Protect(string plain)
    {
        // Empty or null input stores as "", which Unprotect turns back into "" without touching
        // any backend.
        if (string.IsNullOrEmpty(plain)) return "";
        var data = Encoding.UTF8.GetBytes(plain);
        if (OperatingSystem.IsWindows())
        {
            var enc = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
            return "dpapi:" + Convert.ToBase64String(enc);
        }
        // Linux: zuerst der Desktop-Schlüsselbund
        if (OperatingSystem.IsLinux())
        {
            // A null id means no keyring or a failed store, so the method falls through to local
            // AES-GCM.
            var id = LinuxKeyring.TryStore(plain);
            if (id != null) return "secret:" + id;
        }
        // Rückfall: AES-GCM, Schlüssel an den Benutzer gebunden
        var key = GetOrCreateKey();
        // A fresh random 12-byte nonce per call; GCM must never reuse a nonce with the same key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, data, cipher, tag);
        // Layout is nonce (12 bytes), then tag (16), then ciphertext; Unprotect reads the same
        // offsets, so both sides must change together.
        var buf = new byte[12 + 16 + cipher.Length];
        Buffer.BlockCopy(nonce, 0, buf, 0, 12);
        Buffer.BlockCopy(tag, 0, buf, 12, 16);
        Buffer.BlockCopy(cipher, 0, buf, 28, cipher.Length);
        return "aes:" + Convert.ToBase64String(buf);
    }

    /// <summary>
    /// The prefix selects the backend; a value written on another OS throws instead of returning
    /// garbage.
    /// </summary>
    public static string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        if (stored.StartsWith("dpapi:", StringComparison.Ordinal))
        {
            if (!OperatingSystem.IsWindows())
                throw new InvalidOperationException("Passwort wurde unter Windows gespeichert – bitte im Konto neu eingeben.");
            // Skips the 6-character "dpapi:" prefix; "secret:" is 7 and "aes:" is 4 below.
            var enc = Convert.FromBase64String(stored[6..]);
            var dec = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(dec);
        }
        if (stored.StartsWith("secret:", StringComparison.Ordinal))
        {
            if (!OperatingSystem.IsLinux())
                throw new InvalidOperationException("Passwort liegt im Linux-Schlüsselbund – bitte im Konto neu eingeben.");
            // A null lookup (locked keyring, missing entry, tool failure) becomes an exception
            // asking the user to re-enter.
            return LinuxKeyring.Lookup(stored[7..])
                   ?? throw new InvalidOperationException("Passwort im Schlüsselbund nicht gefunden (Schlüsselbund gesperrt?) – bitte im Konto neu eingeben.");
        }
        if (stored.StartsWith("aes:", StringComparison.Ordinal))
        {
            var buf = Convert.FromBase64String(stored[4..]);
            var nonce = buf.AsSpan(0, 12);
            var tag = buf.AsSpan(12, 16);
            var cipher = buf.AsSpan(28);
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(GetOrCreateKey(), 16);
            // Throws if the tag does not match, for example after key.bin was replaced or the
            // value was altered.
            aes.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        throw new InvalidOperationException("Unbekanntes Passwortformat – bitte im Konto neu eingeben.");
    }

    /// <summary>
    /// Hebt lokal verschlüsselte Passwörter nachträglich in den Desktop-Schlüsselbund,
    /// sobald einer da ist. Wird dabei kein Schlüsselbund erreicht, bleibt der alte Wert.
    /// </summary>
    public static string Upgrade(string stored)
    {
        // Only "aes:" values on Linux with a reachable keyring are moved; everything else comes
        // back unchanged.
        if (!OperatingSystem.IsLinux() || !stored.StartsWith("aes:", StringComparison.Ordinal) || !LinuxKeyring.Available)
            return stored;
        try
        {
            // Any failure to decrypt or store keeps the old value, so an upgrade never loses a
            // password.
            var id = LinuxKeyring.TryStore(Unprotect(stored));
            return id != null ? "secret:" + id : stored;
        }
        catch
        {
            return stored;
        }
    }

    /// <summary>Wo wird das Passwort verwahrt?</summary>
    public static string Describe(string stored) => stored.Split(':')[0] switch
    {
        "dpapi" => "Windows-Datenschutz (DPAPI)",
        "secret" => "Schlüsselbund des Desktops",
        "aes" => "lokal verschlüsselt (kein Schlüsselbund gefunden)",
        _ => "–"
    };

    /// <summary>
    /// The 32-byte key is created on first use and reused afterwards; deleting key.bin makes every
    /// "aes:" value unreadable.
    /// </summary>
    private static byte[] GetOrCreateKey()
    {
        var path = Path.Combine(AppPaths.ConfigDir, "key.bin");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        // Benutzer-Rechte der Datei konsequent durchsetzen, sonst bestimmt die
        // Prozess-Umask die Rechte und andere Benutzer könnten den Schlüssel lesen.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
