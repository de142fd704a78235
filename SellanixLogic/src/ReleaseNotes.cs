using System.Net;
using System.Text.RegularExpressions;

namespace Sellanix.Logic;

/// <summary>The "What's New" panel: the changes in a release's own words, shortened to the first few changes and
/// without the formatting those words were written in.</summary>
public static class ReleaseNotes
{
    /// <summary>A line, bullet or not, that opens with its name in bold.</summary>
    private static readonly Regex BoldItem = new(@"^\s*(?:[-*+]\s+)?\*\*(?<t>.+?)\*\*\s*(?<r>.*)$",
        RegexOptions.Compiled);

    /// <summary>Any bullet line.</summary>
    private static readonly Regex Bullet = new(@"^\s*[-*+]\s+(?<b>.+)$", RegexOptions.Compiled);

    /// <summary>The first few changes, each with what follows its name. Lines opening in bold lead; when there are
    /// fewer of them than asked for, the bullets are used instead, if the notes have any.</summary>
    public static IReadOnlyList<NewInItem> NewIn(string? notes, int count = 3)
    {
        if (string.IsNullOrWhiteSpace(notes)) {
            return Array.Empty<NewInItem>();
        }
        string[] lines = notes.Replace("\r", "").Split('\n');
        var summary = new List<NewInItem>();
        var named = new List<NewInItem>();
        foreach (string raw in lines) {
            // Headings and quoted lines are skipped so neither is taken for a change.
            if (raw.TrimStart().StartsWith('#') || raw.TrimStart().StartsWith('>')) {
                continue;
            }
            Match bold = BoldItem.Match(raw);
            // A bold bullet also matches Bullet below, so one line can feed both lists.
            if (bold.Success && summary.Count < count) {
                summary.Add(new NewInItem(Title(bold.Groups["t"].Value), Plain(bold.Groups["r"].Value)));
            }
            Match item = Bullet.Match(raw);
            if (item.Success && named.Count < count) {
                string text = item.Groups["b"].Value;
                Match boldFirst = BoldItem.Match(text);
                named.Add(boldFirst.Success
                    ? new NewInItem(Title(boldFirst.Groups["t"].Value), Plain(boldFirst.Groups["r"].Value))
                    : new NewInItem(Plain(text), ""));
            }
        }
        // Bold lines win only when there are enough of them; e.g. two bold lines with count 3 fall
        // back to the bullets if any exist.
        if (summary.Count >= count) {
            return summary;
        }
        // With no bullets the shorter bold list is still returned, possibly empty.
        return named.Count > 0 ? named : (IReadOnlyList<NewInItem>)summary;
    }

    /// <summary>
    /// Trailing ".", ":" and spaces are trimmed, so "**Faster saves:**" gives "Faster saves".
    /// </summary>
    private static string Title(string t) => Plain(t).TrimEnd('.', ':', ' ');

    /// <summary>Relative links lose the address they are relative to out here, so only the words they point at are kept.
    /// NonBacktracking so text built from an untrusted write-up cannot make this take forever.</summary>
    public static string Plain(string s)
    {
        // Link text stays and the target goes, e.g. "[docs](x/y)" becomes "docs".
        s = Regex.Replace(s, @"\[([^\]]*)\]\([^)]*\)", "$1", RegexOptions.NonBacktracking);
        s = s.Replace("**", "").Replace("__", "").Replace("`", "");
        s = WebUtility.HtmlDecode(s);
        // Runs of whitespace collapse to one space, since line breaks inside a change mean nothing
        // in the panel.
        return Regex.Replace(s, @"\s+", " ").Trim();
    }
}
