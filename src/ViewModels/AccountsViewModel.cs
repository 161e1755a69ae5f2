using System.Collections.ObjectModel;
using Burgbote.Models;
using Burgbote.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MimeKit;

namespace Burgbote.ViewModels;

/// <summary>
/// Konten einrichten: Liste und Bearbeitung, gespeichert in den Einstellungen. Ein
/// eingegebenes Passwort wird mit <see cref="SecretStore.Protect"/> verwahrt; ein leeres Feld
/// behält das gespeicherte.
/// </summary>
public partial class AccountsViewModel : ObservableObject
{
    private bool _loading;
    private Account? _editing;

    public AccountsViewModel() => Reload();

    public ObservableCollection<Account> Items { get; } = new();
    public string[] Protocols { get; } = ["IMAP", "POP3"];
    public string[] SecurityModes { get; } = ["SSL/TLS", "STARTTLS", "keine"];

    [ObservableProperty] private Account? _selected;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editTitle = "Konto";
    [ObservableProperty] private string _status = "";

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private int _protocolIndex;
    [ObservableProperty] private string _incomingHost = "";
    [ObservableProperty] private int _incomingPort;
    [ObservableProperty] private int _incomingSecurityIndex;
    [ObservableProperty] private string _smtpHost = "";
    [ObservableProperty] private int _smtpPort;
    [ObservableProperty] private int _smtpSecurityIndex;
    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _passwordLocation = "";
    [ObservableProperty] private string _signatureHtml = "";

    private void Reload()
    {
        _loading = true;
        Items.Clear();
        foreach (var a in SettingsStore.Current.Accounts) Items.Add(a);
        Selected = _editing != null && Items.Contains(_editing) ? _editing : null;
        _loading = false;
    }

    private void Edit(Account? a)
    {
        _editing = a;
        a ??= new Account();
        Name = a.Name;
        Email = a.Email;
        ProtocolIndex = (int)a.Protocol;
        IncomingHost = a.IncomingHost;
        IncomingPort = a.IncomingPort;
        IncomingSecurityIndex = (int)a.IncomingSecurity;
        SmtpHost = a.SmtpHost;
        SmtpPort = a.SmtpPort;
        SmtpSecurityIndex = (int)a.SmtpSecurity;
        UserName = a.UserName;
        Password = "";
        PasswordLocation = SecretStore.Describe(a.Password);
        SignatureHtml = a.SignatureHtml;
        EditTitle = _editing == null ? "Neues Konto" : "Konto bearbeiten";
        IsEditing = true;
        Status = "";
    }

    [RelayCommand]
    private void New()
    {
        Selected = null;
        Edit(null);
    }

    [RelayCommand]
    private void Save()
    {
        if (!MailboxAddress.TryParse(Email.Trim(), out var addr) || !addr.Address.Contains('@'))
        {
            Status = "Bitte eine gültige E-Mail-Adresse eingeben.";
            return;
        }
        if (string.IsNullOrWhiteSpace(IncomingHost) || string.IsNullOrWhiteSpace(SmtpHost))
        {
            Status = "Bitte den Server für den Posteingang und den SMTP-Server angeben.";
            return;
        }
        if (IncomingPort is < 1 or > 65535 || SmtpPort is < 1 or > 65535)
        {
            Status = "Bitte gültige Ports (1–65535) angeben.";
            return;
        }
        var account = _editing ?? new Account();
        account.Name = Name.Trim();
        account.Email = addr.Address;
        account.Protocol = (IncomingProtocol)ProtocolIndex;
        account.IncomingHost = IncomingHost.Trim();
        account.IncomingPort = IncomingPort;
        account.IncomingSecurity = (SecurityMode)IncomingSecurityIndex;
        account.SmtpHost = SmtpHost.Trim();
        account.SmtpPort = SmtpPort;
        account.SmtpSecurity = (SecurityMode)SmtpSecurityIndex;
        account.UserName = UserName.Trim();
        account.SignatureHtml = SignatureHtml;
        if (Password.Length > 0) account.Password = SecretStore.Protect(Password);
        if (_editing == null) SettingsStore.Current.Accounts.Add(account);
        SettingsStore.Save();
        _editing = account;
        Reload();
        Password = "";
        PasswordLocation = SecretStore.Describe(account.Password);
        EditTitle = "Konto bearbeiten";
        Status = "Gespeichert";
    }

    [RelayCommand]
    private void Delete()
    {
        if (_editing != null)
        {
            SettingsStore.Current.Accounts.Remove(_editing);
            SettingsStore.Save();
        }
        _editing = null;
        IsEditing = false;
        Reload();
        Status = "Gelöscht";
    }

    partial void OnSelectedChanged(Account? value)
    {
        if (_loading || value is null) return;
        Edit(value);
    }
}
