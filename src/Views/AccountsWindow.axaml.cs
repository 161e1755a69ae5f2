/*
 * Window for setting up mail accounts; the code only loads its XAML.
 */
using Avalonia.Controls;

namespace Burgbote.Views;

/// <summary>E-Mail-Konten einrichten (AccountsViewModel).</summary>
public partial class AccountsWindow : Window
{
    public AccountsWindow() => InitializeComponent();
}
