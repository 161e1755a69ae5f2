using Avalonia.Controls;

namespace Burgbote.Views;

/// <summary>Adressbuch: Liste, Suche und Bearbeitung der Kontakte (ContactsViewModel).</summary>
public partial class ContactsWindow : Window
{
    public ContactsWindow() => InitializeComponent();
}
