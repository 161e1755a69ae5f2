using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Burgbote.Models;

[assembly: AvaloniaTestApplication(typeof(Burgbote.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Burgbote.Tests;

/// <summary>
/// Points the config folder at a fresh temporary one before anything uses it, and starts the
/// program's App headless for tests that need windows.
/// </summary>
public static class TestSetup
{
    /// <summary>The stand-in servers started by stubs/start-mailservers.sh.</summary>
    public const string Host = "127.0.0.1";

    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("burgbote-tests").FullName);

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
