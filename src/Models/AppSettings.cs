using System.Text.Json.Serialization;

namespace Burgbote.Models;

/// <summary>
/// Defaults below apply when a key is missing from the saved JSON.
/// </summary>
public sealed class AppSettings
{
    public bool StartMinimized { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;

    /// <summary>Kurzer Signalton bei neuer Mail.</summary>
    public bool NotificationSound { get; set; } = true;

    /// <summary>system | light | dark</summary>
    public string Theme { get; set; } = "system";
    /// <summary>
    /// Defaults to false, unlike the other tray and notification switches.
    /// </summary>
    public bool Autostart { get; set; }

    /// <summary>Nachfragen, ob neue Absender ins Adressbuch sollen.</summary>
    public bool AskToSaveRecipients { get; set; } = true;

    public bool ConversationView { get; set; }

    /// <summary>Die eingerichteten E-Mail-Konten.</summary>
    public List<Account> Accounts { get; set; } = new();

    /// <summary>Gesperrte Absender.</summary>
    public List<string> BlockedSenders { get; set; } = new();

    /// <summary>Nie aussortieren.</summary>
    public List<string> SafeSenders { get; set; } = new();

    /// <summary>
    /// Adresse der Update-Ankündigung.
    /// Leer = vorgeschlagener Standard <see cref="DefaultUpdateUrl"/>.
    /// </summary>
    public string UpdateUrl { get; set; } = "";

    public bool CheckUpdatesOnStart { get; set; } = true;
    /// <summary>
    /// Default(DateTime) means no check has been recorded yet.
    /// </summary>
    public DateTime LastUpdateCheck { get; set; }

    /// <summary>Der tatsächlich abzufragende Wert: eigener – oder vorgeschlagener – Standort.</summary>
    [JsonIgnore]
    public string EffectiveUpdateUrl
        => string.IsNullOrWhiteSpace(UpdateUrl) ? DefaultUpdateUrl : UpdateUrl.Trim();

    /// <summary>Standard-Ziel.</summary>
    public const string DefaultUpdateUrl = "https://updates.example/downloads/burgbote/update.json";
}
