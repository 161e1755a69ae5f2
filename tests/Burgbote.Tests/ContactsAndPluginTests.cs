/*
 * Drives the contacts view model through a full edit cycle on an emptied store, and checks that
 * the plugin host loads a plugin assembly from a folder while logging the path of a file it cannot
 * load. The first test shares one ContactStore between the view model and the direct Suggest call,
 * so a delete through the view model must show in the store itself.
 */
using Burgbote.Plugins;
using Burgbote.Services;
using Burgbote.ViewModels;

namespace Burgbote.Tests;

public class ContactsAndPluginTests
{
    [Fact]
    public void ContactsViewModel_SaveFilterRefuseDuplicateDelete()
    {
        var store = new ContactStore(new MailCache());
        store.ReplaceAll([]);
        var vm = new ContactsViewModel(store);
        Contact? mailTo = null;
        // Captures the contact raised by the write-mail command so its address text can be
        // checked.
        vm.MailTo += c => mailTo = c;

        vm.NewCommand.Execute(null);
        (vm.Name, vm.Company, vm.Email) = ("Anna", "Burg AG", "anna-ohne-at");
        vm.SaveCommand.Execute(null);
        Assert.Equal("Bitte eine gültige E-Mail-Adresse eingeben.", vm.Status);
        vm.Email = "anna@burg.de";
        vm.SaveCommand.Execute(null);
        Assert.Equal("Gespeichert", vm.Status);
        vm.NewCommand.Execute(null);
        (vm.Name, vm.Company, vm.Email) = ("Bert", "Tal GmbH", "anna@burg.de");
        vm.SaveCommand.Execute(null);
        Assert.Equal("Diese E-Mail-Adresse gehört bereits zu einem anderen Kontakt.", vm.Status);
        vm.Email = "bert@tal.de";
        vm.SaveCommand.Execute(null);
        Assert.Equal(2, vm.Count);

        // Only Anna holds "burg", in both company and address, so a single row remains.
        vm.Filter = "burg";
        Assert.Equal("Anna", Assert.Single(vm.Items).Name);
        vm.Selected = vm.Items[0];
        vm.WriteMailCommand.Execute(null);
        Assert.Equal("Anna <anna@burg.de>", mailTo?.AddressText);
        vm.DeleteCommand.Execute(null);
        vm.Filter = "";
        Assert.Equal("bert@tal.de", Assert.Single(vm.Items).Email);
        Assert.Equal("Bert", Assert.Single(store.Suggest("tal")).Name);
    }

    [Fact]
    public void PluginHost_LoadsPluginsFromFolder_LogsOneThatFails()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "GreetingPlugin.dll"), Path.Combine(dir, "GreetingPlugin.dll"));
        // A text file with a .dll name that cannot load as an assembly; LoadAll is expected to log
        // its path and go on.
        File.WriteAllText(Path.Combine(dir, "kaputt.dll"), "kein Assembly");

        PluginHost.LoadAll(dir);

        Assert.Contains(PluginHost.ComposeCommands, c => c.Title == "Gruß einfügen");
        Assert.Contains("Plugin laden: " + Path.Combine(dir, "kaputt.dll"), File.ReadAllText(Log.FilePath));
    }
}
