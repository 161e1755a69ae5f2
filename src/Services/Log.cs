namespace Burgbote.Services;

/// <summary>Fehlerprotokoll burgbote.log im Konfigurationsordner.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppPaths.ConfigDir, "burgbote.log");

    /// <summary>Hängt Zeit, Text und Ausnahme an; ein Schreibfehler wird verschluckt.</summary>
    public static void Error(string text, Exception ex)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch
        {
            // das Protokoll darf das Programm nicht stören
        }
    }
}
