namespace Burgbote.Services;

/// <summary>
/// Ablageorte des Programms. Unter Linux folgt der Konfigurationsordner XDG_CONFIG_HOME
/// (sonst ~/.config), unter Windows %APPDATA%.
/// </summary>
public static class AppPaths
{
    /// <summary>Konfigurationsordner des Programms; wird beim ersten Zugriff angelegt.</summary>
    public static string ConfigDir
    {
        get
        {
            // Create: without it a missing ~/.config (or XDG_CONFIG_HOME) yields "" and the folder
            // would land in the working directory.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create), "Burgbote");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
