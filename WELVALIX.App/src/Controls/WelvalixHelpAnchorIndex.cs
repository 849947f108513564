// WELVALIX.App.Controls.WelvalixHelpAnchorIndex — the ONE place that knows which
// `#fragment` anchors a help page exposes.
//
// WHY ONE PLACE: every surface that checks whether an anchor is valid must
// agree on the anchor SET, or a link accepted on one surface would be ruled
// dead on another. The set is derived from a page's own source through this
// shared rule: a heading's `{#id}` pin is the published id, and an unpinned
// heading falls back to a slug of its text.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WELVALIX.App.Controls;

/// <summary>
/// The anchor set a help page defines. Shared by every anchor check so the
/// checks cannot drift apart.
/// </summary>
public static class WelvalixHelpAnchorIndex
{
    /// <summary>
    /// The fallback URL fragment (no leading `#`) for an unpinned heading —
    /// the SLUG of <paramref name="heading"/>.
    /// </summary>
    public static string MakeAnchorId(string heading)
    {
        // Lowercases, drops every character outside a-z, digits, space and hyphen, trims, then
        // turns each remaining space into a hyphen, so "Getting Started: v2!" becomes
        // "getting-started-v2".
        string slug = System.Text.RegularExpressions.Regex.Replace(
            heading.ToLowerInvariant(), @"[^a-z0-9 -]", "")
            .Trim().Replace(' ', '-');
        return slug;
    }

    /// <summary>
    /// Every anchor a page's lines define: each heading's pin, else its
    /// fallback slug.
    /// </summary>
    public static HashSet<string> AnchorsIn(IReadOnlyList<string> lines)
    {
        // Ordinal comparison keeps anchors case-sensitive, and repeated ids collapse into one
        // entry.
        HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
        if (lines is null) return ids;

        int i = 0;
        // SKIP any YAML frontmatter — a page's frontmatter is not content.
        if (i < lines.Count && lines[i].TrimStart().StartsWith("---"))
        {
            // Frontmatter is recognised only when the very first line opens with a fence.
            i++;
            while (i < lines.Count && !lines[i].TrimStart().StartsWith("---")) i++;
            // Steps past the closing fence; if none exists, this leaves i beyond Count and no
            // headings are read.
            i++;
        }

        for (; i < lines.Count; i++)
        {
            string t = lines[i].TrimStart();
            if (!t.StartsWith('#')) continue;
            // Any run of leading '#' counts as a heading marker, even without a following space.
            int hashes = 0;
            while (hashes < t.Length && t[hashes] == '#') hashes++;
            string text = t.Substring(hashes).Trim();
            if (string.IsNullOrEmpty(text)) continue;

            // A pin counts only at the end of the text, and its id is used verbatim, so "Setup
            // {#install}" yields "install".
            Match pin = System.Text.RegularExpressions.Regex.Match(
                text, @"\{#([^}]+)\}\s*$");
            ids.Add(pin.Success ? pin.Groups[1].Value : MakeAnchorId(text));
        }
        return ids;
    }
}
