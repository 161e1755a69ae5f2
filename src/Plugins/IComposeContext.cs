using Avalonia.Controls;
using MimeKit;

namespace Burgbote.Plugins;

/// <summary>Was ein Plugin im Schreibfenster lesen und ändern darf.</summary>
public interface IComposeContext
{
    string To { get; set; }
    string Subject { get; set; }
    string GetBodyHtml();
    void SetBodyHtml(string html);
    /// <summary>Die Nachricht, auf die geantwortet oder die weitergeleitet wird.</summary>
    MimeMessage? ReplyTo { get; }
    Window Window { get; }
}
