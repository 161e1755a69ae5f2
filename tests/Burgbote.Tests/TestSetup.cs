using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Burgbote.Models;

[assembly: AvaloniaTestApplication(typeof(Burgbote.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Burgbote.Tests;

/// <summary>
/// Points the config folder at a fresh temporary one and the session bus nowhere before anything
/// uses them, and starts the program's App headless for tests that need windows.
/// </summary>
public static class TestSetup
{
    /// <summary>The stand-in servers started by stubs/start-mailservers.sh.</summary>
    public const string Host = "127.0.0.1";

    [ModuleInitializer]
    internal static void Init()
    {
        var config = Directory.CreateTempSubdirectory("burgbote-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // A session bus that does not answer keeps secret-tool away from the desktop keyring.
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", "unix:path=" + Path.Combine(config, "kein-bus"));
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>An account of the stand-in servers' test user, like one saved in the accounts window.</summary>
    public static Account Account(IncomingProtocol protocol = IncomingProtocol.Imap, int port = 1143,
        SecurityMode security = SecurityMode.None) => new()
    {
        Name = "Test", Email = "test@localhost", UserName = "test",
        Password = Services.SecretStore.Protect("geheim"),
        Protocol = protocol, IncomingHost = Host, IncomingPort = port, IncomingSecurity = security,
        SmtpHost = Host, SmtpPort = 2525, SmtpSecurity = SecurityMode.None
    };
}
