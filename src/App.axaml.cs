using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Burgbote.Plugins;
using Burgbote.Services;
using Burgbote.ViewModels;
using Burgbote.Views;

namespace Burgbote;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            AppTheme.Apply(SettingsStore.Current.Theme);
            UpgradePasswords();
            PluginHost.LoadAll(Path.Combine(AppPaths.ConfigDir, "plugins"));
            var contacts = new ContactStore(new MailCache());
            var vm = new MainViewModel(new MailService(), contacts);
            desktop.MainWindow = new MainWindow { DataContext = vm };
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Hebt lokal verschlüsselte Passwörter in den Schlüsselbund, sobald einer da ist.</summary>
    private static void UpgradePasswords()
    {
        var changed = false;
        foreach (var account in SettingsStore.Current.Accounts)
        {
            var upgraded = SecretStore.Upgrade(account.Password);
            changed |= upgraded != account.Password;
            account.Password = upgraded;
        }
        if (changed) SettingsStore.Save();
    }
}

/// <summary>Farben und Hell/Dunkel-Umschaltung aus App.axaml.</summary>
public static class AppTheme
{
    /// <summary>system | light | dark</summary>
    public static void Apply(string theme) =>
        Application.Current!.RequestedThemeVariant = theme switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };

    /// <summary>Ein Pinsel des aktuellen Themas, null wenn es ihn nicht gibt.</summary>
    public static IBrush? Get(string key) =>
        Application.Current!.TryGetResource(key, Application.Current.ActualThemeVariant, out var value)
            ? value as IBrush
            : null;
}
