/*
 * Tests threading of the message list, the conversation rows in a headless main window, and saving
 * attachments to disk. Item builds entries whose Uid, MessageId and Subject are all the given id,
 * dated on that day of January, so a thread can be named by its ids. The window test clicks the
 * arrow glyph with real pointer events and runs the dispatcher's jobs before checking the view
 * model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Burgbote.Models;
using Burgbote.Services;
using Burgbote.ViewModels;
using Burgbote.Views;
using MimeKit;

namespace Burgbote.Tests;

/// <summary>The main window's message list, conversations and attachments.</summary>
public class MainWindowTests
{
    private static readonly Account Account = new() { Id = "k" };

    private static EmailListItem Item(string id, int day, params string[] references) => new()
    {
        Account = Account, Uid = id, MessageId = id, Subject = id, From = "a@b.de",
        Date = new DateTimeOffset(2026, 1, day, 0, 0, 0, TimeSpan.Zero), References = [.. references]
    };

    [Fact]
    public void GroupThreads_JoinsByReferencesAndInReplyTo_EvenThroughMissingRoot()
    {
        // Expected: d and e both reference the absent x and d also references c, so d, c and e
        // form one group though x is not listed; b joins a through its reference; groups and
        // members keep newest-first order.
        var groups = MessageListViewModel.GroupThreads([
            Item("d", 9, "x", "c"), Item("single", 8), Item("c", 7, "x"), Item("b", 6, "a"), Item("a", 5), Item("e", 4, "x")]);
        Assert.Equal([["d", "c", "e"], ["single"], ["b", "a"]],
            groups.Select(g => g.Select(i => i.Uid).ToArray()).ToArray());
    }

    [AvaloniaFact]
    public void MessageRows_ShowConversationHead_ArrowTapOpensAndClosesIt()
    {
        SettingsStore.Current.Accounts.Clear();
        var vm = new MainViewModel(new MailService(), new ContactStore(new MailCache()));
        vm.MessageList.SetMessages([Item("b", 6, "a"), Item("single", 5), Item("a", 4)], conversations: true);
        var window = new MainWindow { DataContext = vm, Width = 1000, Height = 600 };
        window.Show();

        TextBlock[] Texts() => window.GetVisualDescendants().OfType<ListBoxItem>()
            .SelectMany(r => r.GetVisualDescendants().OfType<TextBlock>()).Where(t => t.IsEffectivelyVisible).ToArray();
        // Collapsed, the three messages give two rows: the head of the b-and-a thread, and single.
        Assert.Equal(2, window.GetVisualDescendants().OfType<ListBoxItem>().Count());
        Assert.Contains(Texts(), t => t.Text == "2");
        Assert.Contains(Texts(), t => t.Text == "▸");

        void TapArrow()
        {
            var arrow = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text is "▸" or "▾");
            // Clicks near the arrow's top centre, translated into window coordinates, because
            // MouseDown and MouseUp take window points.
            var point = arrow.TranslatePoint(new Point(arrow.Bounds.Width / 2, 5), window)!.Value;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
        TapArrow();
        Assert.Equal(["b", "a", "single"], vm.MessageList.Items.Select(i => i.Uid));
        Assert.Contains(Texts(), t => t.Text == "▾");
        Assert.Null(vm.Selected);
        // Expanded children carry a left indent of 24.
        Assert.Equal(24, vm.MessageList.Items[1].ChildIndent.Left);
        Thread.Sleep(600); // else the second click counts as a double tap
        TapArrow();
        Assert.Equal(["b", "single"], vm.MessageList.Items.Select(i => i.Uid));
        window.Close();
    }

    [Fact]
    public void SaveAllAttachments_WritesTheDecodedBytes()
    {
        // Since 7 shares no factor with 256, the 3000 values of i*7 cover every byte value, so the
        // file shows whether the attachment was decoded rather than written in its transfer
        // encoding.
        var bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        var body = new BodyBuilder { TextBody = "x" };
        body.Attachments.Add("bild.bin", bytes);
        body.Attachments.Add("text.txt", "Grüße"u8.ToArray());
        var vm = new MainViewModel(new MailService(), new ContactStore(new MailCache()))
        {
            Original = new MimeMessage { Body = body.ToMessageBody() }
        };
        var dir = Directory.CreateTempSubdirectory().FullName;

        Assert.Equal(2, vm.SaveAllAttachments(dir));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "bild.bin")));
        Assert.Equal("Grüße"u8.ToArray(), File.ReadAllBytes(Path.Combine(dir, "text.txt")));
    }
}
