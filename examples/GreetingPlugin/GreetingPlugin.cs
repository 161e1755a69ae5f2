using Burgbote.Plugins;

namespace GreetingPlugin;

/// <summary>Beispiel-Plugin: hängt im Schreibfenster eine Grußformel an den Text an.</summary>
public class GreetingPlugin : IPlugin
{
    public void Register() =>
        PluginHost.ComposeCommands.Add(("Gruß einfügen", "Hängt „Mit freundlichen Grüßen“ an den Text an", ctx =>
        {
            ctx.SetBodyHtml(ctx.GetBodyHtml() + "<br><br>Mit freundlichen Grüßen");
            return Task.CompletedTask;
        }));
}
