/*
 * Turns a message body into plain text. It prefers the sender's text part, falls back to
 * converting the HTML part, and returns "" when both are blank. The conversion walks MimeKit's
 * HtmlTokenizer once, keeping text nodes and turning the listed block tags into line breaks. Two
 * generated regexes then tidy the result.
 */
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Text;

namespace Burgbote.Services;

/// <summary>
/// Textfassung einer Nachricht.
/// </summary>
public static partial class HtmlText
{
    /// <summary>
    /// Die Textfassung der Nachricht; fehlt sie, wird das HTML in Text umgewandelt.
    /// </summary>
    public static string GetBody(MimeMessage message) =>
        !string.IsNullOrWhiteSpace(message.TextBody)
            ? message.TextBody.Trim()
            : string.IsNullOrWhiteSpace(message.HtmlBody)
                ? ""
                : ToPlain(message.HtmlBody);

    private static readonly HashSet<string> BlockTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "br", "p", "div", "tr", "li", "table", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "hr"
    };

    private static readonly HashSet<string> SkipTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "head", "title"
    };

    /// <summary>
    /// HTML wird mit einem HtmlTokenizer gelesen. Nur Textknoten außerhalb von
    /// script/style/head/title landen im Ergebnis; genannte Blockelemente werden zu Zeilenumbrüchen.
    /// </summary>
    public static string ToPlain(string html)
    {
        var sb = new StringBuilder();
        // Nesting depth inside skipped elements; text is kept only while this is 0.
        var skip = 0;
        var tok = new HtmlTokenizer(new StringReader(html));
        while (tok.ReadNextToken(out var t))
        {
            switch (t.Kind)
            {
                case HtmlTokenKind.Data:
                    if (skip == 0)
                        sb.Append(Whitespace().Replace(((HtmlDataToken)t).Data, " "));
                    break;
                // Block start and end tags both add a break. For example, <p>a</p><p>b</p> builds
                // "\na\n\nb\n", which the cleanup below turns into "a\n\nb".
                case HtmlTokenKind.Tag:
                    var tag = (HtmlTagToken)t;
                    if (SkipTags.Contains(tag.Name))
                    {
                        // Math.Max stops a stray end tag from driving the depth below 0; a
                        // self-closing skip tag leaves the depth unchanged.
                        if (tag.IsEndTag) skip = Math.Max(0, skip - 1);
                        else if (!tag.IsEmptyElement) skip++;
                    }
                    else if (BlockTags.Contains(tag.Name))
                        sb.Append('\n');
                    break;
            }
        }
        var lines = sb.ToString().Split('\n').Select(l => l.Trim());
        var joined = string.Join("\n", lines);
        // After each line is trimmed, three or more newlines shrink to one blank line, and leading
        // and trailing breaks are removed.
        return MultiBlank().Replace(joined, "\n\n").Trim();
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex MultiBlank();
}
