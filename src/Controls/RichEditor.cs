using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using MimeKit.Text;

namespace Burgbote.Controls;

/// <summary>Auszeichnungen, die der Editor kennt; jede ist ein eigenes Bit.</summary>
[Flags]
public enum TextFormat { None = 0, Bold = 1, Italic = 2, Underline = 4 }

/// <summary>
/// Der Text der Nachricht auf dem Texteditor von AvaloniaEdit: Fließtext mit Zeilenumbruch,
/// fett, kursiv und unterstrichen. Die Auszeichnungen liegen als Abschnitte neben dem Text
/// und wandern bei Änderungen mit; <see cref="GetHtml"/> und <see cref="SetHtml"/> übersetzen
/// von und nach HTML.
/// </summary>
public class RichEditor : UserControl
{
    private sealed class FormatSegment : TextSegment
    {
        public TextFormat Format { get; init; }
    }

    private readonly TextEditor _editor = new()
    {
        WordWrap = true,
        FontFamily = FontFamily.Default,
        FontSize = 14,
        Padding = new Avalonia.Thickness(8),
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
    };
    private readonly TextBlock _placeholder = new()
    {
        Margin = new Avalonia.Thickness(12, 8),
        IsHitTestVisible = false,
        VerticalAlignment = VerticalAlignment.Top
    };
    private readonly TextSegmentCollection<FormatSegment> _formats;
    private readonly TextSegmentCollection<TextSegment> _signature;

    public RichEditor()
    {
        Focusable = true;
        _formats = new TextSegmentCollection<FormatSegment>(_editor.Document);
        _signature = new TextSegmentCollection<TextSegment>(_editor.Document);
        _editor.TextArea.TextView.LineTransformers.Add(new Colorizer(this));
        _editor.Document.TextChanged += (_, _) =>
        {
            UpdatePlaceholder();
            DocumentChanged?.Invoke(this, EventArgs.Empty);
        };
        Placeholder = "Text der Nachricht";
        Content = new Grid { Children = { _editor, _placeholder } };
    }

    /// <summary>Bei jeder Änderung von Text oder Auszeichnung.</summary>
    public event EventHandler? DocumentChanged;

    /// <summary>Hinweis im leeren Editor; null zeigt keinen.</summary>
    public string? Placeholder
    {
        get => _placeholder.Text;
        set { _placeholder.Text = value; UpdatePlaceholder(); }
    }

    private void UpdatePlaceholder() =>
        _placeholder.IsVisible = Placeholder != null && _editor.Document.TextLength == 0;

    protected override void OnGotFocus(GotFocusEventArgs e)
    {
        base.OnGotFocus(e);
        if (e.Source == this) _editor.TextArea.Focus();
    }

    public void MoveCaretToStart()
    {
        _editor.CaretOffset = 0;
        _editor.ScrollToHome();
    }

    /// <summary>Ersetzt den Text samt Auszeichnungen.</summary>
    public void SetHtml(string html)
    {
        var (text, formats) = Parse(html);
        _signature.Clear();
        _formats.Clear();
        _editor.Document.Text = text;
        AddFormats(0, formats);
    }

    /// <summary>Der Text als HTML: Auszeichnungen als b, i und u, Zeilenumbrüche als br.</summary>
    public string GetHtml()
    {
        var text = _editor.Document.Text;
        var formats = FormatsOf(0, text.Length);
        var sb = new StringBuilder();
        var open = TextFormat.None;
        for (var i = 0; i < text.Length; i++)
        {
            if (formats[i] != open)
            {
                Tags(sb, open, close: true);
                open = formats[i];
                Tags(sb, open, close: false);
            }
            sb.Append(text[i] switch
            {
                '\n' => "<br>",
                '\r' => "",
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                var c => c.ToString()
            });
        }
        Tags(sb, open, close: true);
        return sb.ToString();
    }

    /// <summary>Ersetzt die zuvor eingefügte Signatur oder hängt sie ans Ende an.</summary>
    public void ReplaceSignature(string html)
    {
        var (text, formats) = Parse(html);
        if (text.Length == 0 && _signature.FirstSegment == null) return;
        var doc = _editor.Document;
        int start;
        if (_signature.FirstSegment is { } old)
        {
            start = old.StartOffset;
            ClearFormats(start, old.Length);
            doc.Replace(start, old.Length, text);
        }
        else
        {
            var gap = doc.TextLength == 0 ? "\n\n" : "\n\n\n";
            doc.Insert(doc.TextLength, gap);
            start = doc.TextLength;
            doc.Insert(start, text);
        }
        _signature.Clear();
        _signature.Add(new TextSegment { StartOffset = start, Length = text.Length });
        AddFormats(start, formats);
        _editor.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// Schaltet die Auszeichnung der Auswahl um: ist sie schon überall gesetzt, wird sie
    /// entfernt, sonst gesetzt.
    /// </summary>
    public void ToggleFormat(TextFormat format)
    {
        int start = _editor.SelectionStart, length = _editor.SelectionLength;
        if (length == 0) return;
        var current = FormatsOf(start, length);
        var set = current.Any(f => !f.HasFlag(format));
        for (var i = 0; i < length; i++)
            current[i] = set ? current[i] | format : current[i] & ~format;
        ClearFormats(start, length);
        AddFormats(start, current);
        _editor.TextArea.TextView.Redraw();
        DocumentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Entfernt die Auszeichnungen im Bereich; Teile außerhalb bleiben als eigene Abschnitte stehen.</summary>
    private void ClearFormats(int start, int length)
    {
        foreach (var seg in _formats.FindOverlappingSegments(start, length).ToList())
        {
            _formats.Remove(seg);
            if (seg.StartOffset < start)
                _formats.Add(new FormatSegment { StartOffset = seg.StartOffset, Length = start - seg.StartOffset, Format = seg.Format });
            if (seg.EndOffset > start + length)
                _formats.Add(new FormatSegment { StartOffset = start + length, Length = seg.EndOffset - start - length, Format = seg.Format });
        }
    }

    private TextFormat[] FormatsOf(int start, int length)
    {
        var result = new TextFormat[length];
        foreach (var seg in _formats.FindOverlappingSegments(start, length))
            for (var i = Math.Max(seg.StartOffset, start); i < Math.Min(seg.EndOffset, start + length); i++)
                result[i - start] |= seg.Format;
        return result;
    }

    /// <summary>Legt für jede Auszeichnung ihre zusammenhängenden Abschnitte ab <paramref name="offset"/> an.</summary>
    private void AddFormats(int offset, IReadOnlyList<TextFormat> formats)
    {
        foreach (var flag in new[] { TextFormat.Bold, TextFormat.Italic, TextFormat.Underline })
            for (var i = 0; i < formats.Count; i++)
            {
                if (!formats[i].HasFlag(flag)) continue;
                var end = i;
                while (end < formats.Count && formats[end].HasFlag(flag)) end++;
                _formats.Add(new FormatSegment { StartOffset = offset + i, Length = end - i, Format = flag });
                i = end;
            }
    }

    private static void Tags(StringBuilder sb, TextFormat format, bool close)
    {
        var tags = new[] { (TextFormat.Bold, "b"), (TextFormat.Italic, "i"), (TextFormat.Underline, "u") }
            .Where(t => format.HasFlag(t.Item1)).Select(t => t.Item2);
        foreach (var tag in close ? tags.Reverse() : tags)
            sb.Append(close ? $"</{tag}>" : $"<{tag}>");
    }

    /// <summary>HTML als Text mit einer Auszeichnung je Zeichen.</summary>
    private static (string Text, List<TextFormat> Formats) Parse(string html)
    {
        var sb = new StringBuilder();
        var formats = new List<TextFormat>();
        int bold = 0, italic = 0, underline = 0, skip = 0;
        void Append(string s)
        {
            var f = (bold > 0 ? TextFormat.Bold : 0) | (italic > 0 ? TextFormat.Italic : 0) | (underline > 0 ? TextFormat.Underline : 0);
            sb.Append(s);
            formats.AddRange(Enumerable.Repeat(f, s.Length));
        }
        var tok = new HtmlTokenizer(new StringReader(html));
        while (tok.ReadNextToken(out var t))
        {
            if (t is HtmlDataToken data && skip == 0)
            {
                var s = Regex.Replace(data.Data, @"\s+", " ");
                // Leerraum am Zeilenanfang zählt nicht.
                if (sb.Length == 0 || sb[^1] == '\n') s = s.TrimStart();
                Append(s);
            }
            else if (t is HtmlTagToken tag)
            {
                var delta = tag.IsEmptyElement ? 0 : tag.IsEndTag ? -1 : 1;
                switch (tag.Name.ToLowerInvariant())
                {
                    case "b" or "strong": bold = Math.Max(0, bold + delta); break;
                    case "i" or "em": italic = Math.Max(0, italic + delta); break;
                    case "u": underline = Math.Max(0, underline + delta); break;
                    case "script" or "style" or "head" or "title": skip = Math.Max(0, skip + delta); break;
                    case "br": Append("\n"); break;
                    case "p" or "div" or "li" or "tr" or "blockquote" or "h1" or "h2" or "h3":
                        if (sb.Length > 0 && sb[^1] != '\n') Append("\n");
                        break;
                }
            }
        }
        return (sb.ToString(), formats);
    }

    /// <summary>Zeichnet die Auszeichnungen der sichtbaren Zeilen.</summary>
    private sealed class Colorizer(RichEditor owner) : DocumentColorizingTransformer
    {
        protected override void ColorizeLine(DocumentLine line)
        {
            foreach (var seg in owner._formats.FindOverlappingSegments(line.Offset, line.Length))
            {
                int start = Math.Max(seg.StartOffset, line.Offset), end = Math.Min(seg.EndOffset, line.EndOffset);
                if (end <= start) continue;
                ChangeLinePart(start, end, element =>
                {
                    var tf = element.TextRunProperties.Typeface;
                    if (seg.Format == TextFormat.Bold)
                        element.TextRunProperties.SetTypeface(new Typeface(tf.FontFamily, tf.Style, FontWeight.Bold));
                    else if (seg.Format == TextFormat.Italic)
                        element.TextRunProperties.SetTypeface(new Typeface(tf.FontFamily, FontStyle.Italic, tf.Weight));
                    else
                        element.TextRunProperties.SetTextDecorations(TextDecorations.Underline);
                });
            }
        }
    }
}
