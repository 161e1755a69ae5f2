using System.Collections.ObjectModel;
using Avalonia;

namespace Burgbote.ViewModels;

/// <summary>
/// Die Nachrichtenliste: flach oder nach Unterhaltungen gruppiert, deren übrige Nachrichten
/// eingeklappt unter dem Kopf stehen.
/// </summary>
public class MessageListViewModel
{
    private static readonly Thickness Indent = new(24, 0, 0, 0);

    /// <summary>Die sichtbaren Zeilen.</summary>
    public ObservableCollection<EmailListItem> Items { get; } = new();

    /// <summary>Füllt die Liste neu; <paramref name="messages"/> ist neueste zuerst.</summary>
    public void SetMessages(IReadOnlyList<EmailListItem> messages, bool conversations)
    {
        Items.Clear();
        foreach (var m in messages)
        {
            m.ThreadChildren = [];
            m.IsExpanded = false;
            m.ChildIndent = default;
        }
        if (!conversations)
        {
            foreach (var m in messages) Items.Add(m);
            return;
        }
        foreach (var group in GroupThreads(messages))
        {
            var head = group[0];
            head.ThreadChildren = group.Skip(1).ToList();
            foreach (var child in head.ThreadChildren) child.ChildIndent = Indent;
            Items.Add(head);
        }
    }

    /// <summary>
    /// Nachrichten, die über References oder In-Reply-To verbunden sind, bilden eine
    /// Unterhaltung. Reihenfolge der Gruppen und innerhalb der Gruppen wie die Eingabe.
    /// </summary>
    public static List<List<EmailListItem>> GroupThreads(IReadOnlyList<EmailListItem> messages)
    {
        var parent = new Dictionary<string, string>();
        string Find(string id)
        {
            while (parent.TryGetValue(id, out var p) && p != id) id = p;
            return id;
        }
        string KeyOf(EmailListItem m) => m.MessageId ?? "\0" + m.Account.Id + m.Uid;
        foreach (var m in messages)
        {
            var root = Find(KeyOf(m));
            parent[root] = root;
            foreach (var r in m.References)
            {
                var other = Find(r);
                if (other != root) parent[other] = root;
            }
        }
        return messages.GroupBy(m => Find(KeyOf(m))).Select(g => g.ToList()).ToList();
    }

    /// <summary>Klappt die Unterhaltung unter ihrem Kopf auf oder zu.</summary>
    public void ToggleThread(EmailListItem head)
    {
        var index = Items.IndexOf(head);
        if (!head.IsThreadHead || index < 0) return;
        head.IsExpanded = !head.IsExpanded;
        if (head.IsExpanded)
            for (var i = 0; i < head.ThreadChildren.Count; i++) Items.Insert(index + 1 + i, head.ThreadChildren[i]);
        else
            foreach (var child in head.ThreadChildren) Items.Remove(child);
    }
}
