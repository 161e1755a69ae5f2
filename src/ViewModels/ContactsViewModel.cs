/*
 * Holds a contact list with a text filter and an edit form for one contact. Reload rebuilds Items
 * from the store. Choosing a contact in the list copies its fields into the form through Edit.
 * Save checks the address with MimeKit, writes to the store, then reloads and reselects the
 * contact. The _loading flag keeps selection changes made by code from refilling the form.
 * WriteMail hands the form's name and address to whoever handles MailTo.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Burgbote.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MimeKit;

namespace Burgbote.ViewModels;

/// <summary>
/// Kontakte bearbeiten und dem bearbeiteten Kontakt eine Mail schreiben.
/// Reicht die Mail an den eingebetteten Client weiter (<see cref="MailTo"/>).
/// </summary>
public partial class ContactsViewModel : ObservableObject
{
    private readonly ContactStore _store;
    /// <summary>
    /// While true, a change to Selected made by code does not copy that contact into the form.
    /// </summary>
    private bool _loading;

    public ContactsViewModel(ContactStore store, Contact? preset = null)
    {
        _store = store;
        Reload();
        // Ist der vorgegebene Kontakt schon im Verzeichnis, öffnet er dort;
        // sonst wird er zum Bearbeiten vorausgefüllt.
        if (preset is not null)
        {
            var existing = preset.Id != 0
                ? Items.FirstOrDefault(c => c.Id == preset.Id)
                : null;
            if (existing is not null) Selected = existing;
            else Edit(preset);
        }
    }

    /// <summary>Schreibt an den bearbeiteten Kontakt eine Mail im eingebetteten Client.</summary>
    public event Action<Contact>? MailTo;

    public ObservableCollection<Contact> Items { get; } = new();
    public int Count => Items.Count;

    [ObservableProperty] private string _filter = "";
    [ObservableProperty] private Contact? _selected;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _company = "";
    [ObservableProperty] private string _position = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _status = "";

    [ObservableProperty] private string _editTitle = "Kontakt";

    [ObservableProperty] private bool _isEditing;
    /// <summary>
    /// Id of the contact in the form, where 0 means a new contact not yet in the store.
    /// </summary>
    private long _editId;

    private void Edit(Contact c)
    {
        _editId = c.Id;
        Name = c.Name;
        Company = c.Company;
        Position = c.Position;
        Email = c.Email;
        EditTitle = c.Id == 0 ? "Neuer Kontakt" : "Kontakt bearbeiten";
        IsEditing = true;
        Status = "";
    }

    private void Reload()
    {
        _loading = true;
        // The selected Id is remembered before clearing. If that contact still passes the filter
        // it is selected again; otherwise Selected becomes null.
        var keep = Selected?.Id;
        Items.Clear();
        var f = Filter?.Trim() ?? "";
        foreach (var c in _store.All
                     .Where(c => f.Length == 0
                                 || c.Name.Contains(f, StringComparison.OrdinalIgnoreCase)
                                 || c.Company.Contains(f, StringComparison.OrdinalIgnoreCase)
                                 || c.Position.Contains(f, StringComparison.OrdinalIgnoreCase)
                                 || c.Email.Contains(f, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(c => string.IsNullOrWhiteSpace(c.Name) ? c.Email : c.Name,
                              StringComparer.CurrentCultureIgnoreCase))
            Items.Add(c);
        Selected = keep is { } id ? Items.FirstOrDefault(c => c.Id == id) : null;
        _loading = false;
        // Count is derived from Items and raises no change on its own, so it is announced here.
        OnPropertyChanged(nameof(Count));
    }

    [RelayCommand]
    private void New()
    {
        Selected = null;
        Edit(new Contact());
    }

    [RelayCommand]
    private void Save()
    {
        if (!MailboxAddress.TryParse(Email.Trim(), out var addr)
            || string.IsNullOrEmpty(addr.Address) || !addr.Address.Contains('@'))
        {
            Status = "Bitte eine gültige E-Mail-Adresse eingeben.";
            return;
        }
        var c = new Contact { Id = _editId, Name = Name, Company = Company,
                              Position = Position, Email = addr.Address };
        // A false result is shown as an address that already belongs to another contact.
        if (!_store.Save(c))
        {
            Status = "Diese E-Mail-Adresse gehört bereits zu einem anderen Kontakt.";
            return;
        }
        // _editId takes c.Id as it is after Save, so a later Save targets that same record.
        _editId = c.Id;
        Reload();
        // Reselecting with _loading set skips Edit, so the "Gespeichert" status and the form
        // contents are not reset.
        _loading = true;
        Selected = Items.FirstOrDefault(i => i.Id == c.Id);
        _loading = false;
        EditTitle = "Kontakt bearbeiten";
        Status = "Gespeichert";
    }

    [RelayCommand]
    private void Delete()
    {
        if (_editId == 0) { IsEditing = false; return; }   // nur der frische „Neu"-Eintrag
        _store.Delete(_editId);
        _editId = 0;
        // Clearing Selected before Reload means nothing is reselected afterwards.
        Selected = null;
        IsEditing = false;
        Reload();
        Status = "Gelöscht";
    }

    [RelayCommand]
    private void WriteMail()
    {
        if (string.IsNullOrWhiteSpace(Email)) return;
        // The form's current values are sent, not the stored record, so mail works even for an
        // unsaved contact.
        MailTo?.Invoke(new Contact { Name = Name, Email = Email.Trim() });
    }

    partial void OnFilterChanged(string value) => Reload();

    /// <summary>Klick in der Liste öffnet den Kontakt zum Bearbeiten.</summary>
    partial void OnSelectedChanged(Contact? value)
    {
        // A null value, for example after filtering, leaves the form unchanged.
        if (_loading || value is null) return;
        Edit(value);
    }
}
