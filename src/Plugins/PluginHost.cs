using System.Reflection;
using Burgbote.Services;

namespace Burgbote.Plugins;

/// <summary>
/// Ein Plugin: eine öffentliche Klasse mit parameterlosem Konstruktor in einer DLL im
/// Plugin-Ordner. <see cref="Register"/> trägt ihre Befehle in <see cref="PluginHost"/> ein.
/// </summary>
public interface IPlugin
{
    void Register();
}

/// <summary>Lädt die Plugins und hält ihre Befehle.</summary>
public static class PluginHost
{
    /// <summary>Schaltflächen im Schreibfenster: Titel, Tooltip (oder null), Aktion.</summary>
    public static List<(string Title, string? Tooltip, Func<IComposeContext, Task> Run)> ComposeCommands { get; } = [];

    /// <summary>
    /// Lädt jede DLL im Ordner und registriert ihre Plugins; was nicht lädt, wird protokolliert
    /// und übersprungen.
    /// </summary>
    public static void LoadAll(string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var path in Directory.GetFiles(dir, "*.dll"))
        {
            try
            {
                var types = Assembly.LoadFrom(path).GetExportedTypes()
                    .Where(t => typeof(IPlugin).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false });
                foreach (var type in types)
                    ((IPlugin)Activator.CreateInstance(type)!).Register();
            }
            catch (Exception ex)
            {
                Log.Error("Plugin laden: " + path, ex);
            }
        }
    }
}
