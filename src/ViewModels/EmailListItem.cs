using Avalonia;
using Avalonia.Media;
using Burgbote.Models;
using Burgbote.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Burgbote.ViewModels;

/// <summary>
/// Eine Zeile der Nachrichtenliste: Kopfdaten einer Nachricht im Posteingang eines Kontos,
/// dazu ihre Stellung in einer Unterhaltung.
/// </summary>
public partial class EmailListItem : ObservableObject
{
    public Account Account { get; init; } = new();
    /// <summary>IMAP-UID oder POP3-Kennung der Nachricht auf dem Server.</summary>
    public string Uid { get; init; } = "";
    public string From { get; init; } = "";
    public string Subject { get; init; } = "";
    public DateTimeOffset Date { get; init; }
    public string? MessageId { get; init; }
    /// <summary>References und In-Reply-To: die Nachrichten, auf die diese antwortet.</summary>
    public List<string> References { get; init; } = [];
    public bool HasAttachments { get; init; }
    public MsgFlags Flags { get; set; }

    /// <summary>Die Kontobezeichnung, wenn mehr als ein Konto eingerichtet ist.</summary>
    public string FolderLabel { get; set; } = "";
    public bool HasFolderLabel => FolderLabel.Length > 0;

    public string DisplayFrom => From.Length > 0 ? From : "(unbekannter Absender)";
    public string DisplaySubject => Subject.Length > 0 ? Subject : "(kein Betreff)";
    public string DateDisplay => Date == DateTimeOffset.MinValue ? ""
        : Date.LocalDateTime.Date == DateTime.Today ? Date.LocalDateTime.ToString("HH:mm")
        : Date.LocalDateTime.ToString("dd.MM.yyyy HH:mm");

    public bool IsUnread
    {
        get => !Flags.HasFlag(MsgFlags.Seen);
        set
        {
            if (value == IsUnread) return;
            Flags = value ? Flags & ~MsgFlags.Seen : Flags | MsgFlags.Seen;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Bold));
            OnPropertyChanged(nameof(FromWeight));
        }
    }

    public bool Bold => IsUnread;
    public FontWeight FromWeight => IsUnread ? FontWeight.Bold : FontWeight.Normal;
    public bool IsFlagged => Flags.HasFlag(MsgFlags.Flagged);

    /// <summary>Die übrigen Nachrichten der Unterhaltung, wenn diese Zeile ihr Kopf ist.</summary>
    public List<EmailListItem> ThreadChildren { get; set; } = [];
    public bool IsThreadHead => ThreadChildren.Count > 0;
    public string ThreadCountText => (ThreadChildren.Count + 1).ToString();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ThreadArrow))]
    private bool _isExpanded;

    public string ThreadArrow => IsExpanded ? "▾" : "▸";

    /// <summary>Eingerückt, wenn die Zeile unter dem Kopf ihrer Unterhaltung steht.</summary>
    public Thickness ChildIndent { get; set; }
}
