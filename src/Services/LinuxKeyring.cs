using System.Diagnostics;

namespace Burgbote.Services;

/// <summary>
/// Anbindung an den Schlüsselbund des Desktops (freedesktop Secret Service) über
/// <c>secret-tool</c>.
/// Fehlt das Werkzeug oder ist der Schlüsselbund gesperrt, liefert alles
/// <c>null</c>/<c>false</c> und der Aufrufer fällt auf die lokale Verschlüsselung zurück.
/// </summary>
internal static class LinuxKeyring
{
    private static bool? _available;

    /// <summary>
    /// Probed once per process and cached, so a keyring that appears later goes unnoticed until
    /// restart.
    /// </summary>
    public static bool Available => _available ??= Probe();

    private static bool Probe()
    {
        try
        {
            // The search is only a reachability test; its result set is ignored.
            var (code, _) = Run(["search", "application", "burgbote-probe"]);
            // 0 = gefunden, 1 = nichts gefunden; alles andere (2 = Dienst nicht erreichbar) ist negativ
            return code is 0 or 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Legt das Geheimnis ab. Rückgabe: Kennung oder <c>null</c> bei Fehlschlag.</summary>
    public static string? TryStore(string secret)
    {
        if (!Available) return null;
        // The random id is the only link between the stored string and the keyring entry.
        var id = Guid.NewGuid().ToString("N");
        try
        {
            var (code, _) = Run(
                ["store", "--label=Burgbote E-Mail", "application", "burgbote", "key", id],
                stdin: secret);
            return code == 0 ? id : null;
        }
        catch
        {
            return null;
        }
    }

    public static string? Lookup(string id)
    {
        try
        {
            var (code, outText) = Run(["lookup", "application", "burgbote", "key", id]);
            // Output is returned as printed, without trimming.
            return code == 0 ? outText : null;
        }
        catch
        {
            return null;
        }
    }

    private static (int Code, string Out) Run(string[] args, string? stdin = null)
    {
        var psi = new ProcessStartInfo("secret-tool")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        if (stdin != null) p.StandardInput.Write(stdin);
        // Closing stdin even when it is empty keeps secret-tool from waiting for input.
        p.StandardInput.Close();
        // Reading stdout in the background avoids a deadlock when the pipe buffer fills, and leaves
        // the timed wait below in force while the tool blocks.
        var outText = p.StandardOutput.ReadToEndAsync();
        // Waits 10 seconds (10_000 ms); on timeout the process is killed and -1 marks failure.
        if (!p.WaitForExit(10_000))
        {
            try { p.Kill(); } catch { }
            return (-1, "");
        }
        return (p.ExitCode, outText.Result);
    }
}
