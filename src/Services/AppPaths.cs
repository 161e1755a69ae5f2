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
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Burgbote");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
