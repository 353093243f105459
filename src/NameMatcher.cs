using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static System.StringComparer;

namespace Wispbone;

/// <summary>
/// Matches a comma-separated list of configured names against IDs, ignoring case.
///
/// A variant group's family is its ID with the trailing number (and any separator before it) taken
/// off: Soft_tissue, Soft_tissue2 and Soft_tissue3 are one thing. An entry without a number matches
/// every variant: Crypt covers Crypt2, Crypt3 and Crypt4.
///
/// A configured name can also contain * as a wildcard, matched against the whole ID: Dverger* is
/// every ID that starts with Dverger.
/// </summary>
internal sealed class NameMatcher
{
    public readonly List<Entry> Entries;

    /// <summary>
    /// Blank entries from doubled, leading or trailing commas are dropped, so an empty list holds
    /// no entries and matches nothing.
    /// </summary>
    public NameMatcher(string list) =>
        Entries = list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => new Entry(s)).ToList();

    public bool IsMatch(string id) => IsMatch(id, Family(id));

    public bool IsMatch(string id, string family)
    {
        foreach (var entry in Entries)
        {
            if (entry.IsMatch(id, family)) return true;
        }

        return false;
    }

    public static string Family(string id)
    {
        var end = id.Length;

        while (end > 0 && char.IsDigit(id[end - 1])) end--;

        // No trailing digits: the ID is its own family. Soft_tissue3 loses the 3 and becomes
        // Soft_tissue, and Crypt_2 loses _2 and becomes Crypt.
        if (end == id.Length) return id;

        // A separator before the number goes too
        while (end > 0 && (id[end - 1] == '_' || id[end - 1] == '-')) end--;

        // All digits: a family should never be empty
        return end == 0 ? id : id.Substring(0, end);
    }

    /// <summary>
    /// One entry of the set: a literal name (or family), or a pattern if it contains *.
    /// </summary>
    internal sealed class Entry
    {
        public readonly string Text;
        private readonly Regex? _wildcard;

        public Entry(string text)
        {
            Text = text;
            // Regex.Escape turns each * into \*, so the replace widens only the configured stars
            // to .* and every other character stays literal. The anchors make the pattern cover
            // the whole ID.
            if (text.Contains("*"))
                _wildcard = new Regex("^" + Regex.Escape(text).Replace("\\*", ".*") + "$",
                    RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True for entries made only of stars, such as * or **.
        /// </summary>
        public bool MatchesEverything => Text.Trim('*').Length == 0;

        public bool IsMatch(string id, string family)
        {
            // A literal entry matches the exact ID or the ID's family. Crypt matches Crypt3
            // through its family, but Crypt2 matches only Crypt2.
            if (_wildcard == null) return string.Equals(Text, id, StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(Text, family, StringComparison.OrdinalIgnoreCase);

            // A wildcard is tested against the full ID only, never the family.
            return _wildcard.IsMatch(id);
        }
    }

    /// <summary>
    /// The IDs grouped by family, e.g.: "Crypt (Crypt2, Crypt3, Crypt4), StartTemple".
    /// </summary>
    public static string DescribeFamilies(IEnumerable<string> ids) =>
        string.Join(", ",
            ids.Distinct(OrdinalIgnoreCase)
                .GroupBy(Family, OrdinalIgnoreCase)
                .OrderBy(g => g.Key, OrdinalIgnoreCase)
                .Select(g =>
                {
                    var members = g.OrderBy(s => s, OrdinalIgnoreCase).ToList();
                    // A family whose only member has the family's own name is shown bare. Any
                    // other family is shown with its members, as Crypt (Crypt2, Crypt3).
                    return members.Count == 1 && members[0].Equals(g.Key, StringComparison.OrdinalIgnoreCase)
                        ? members[0]
                        : $"{g.Key} ({string.Join(", ", members)})";
                })
                .ToArray());
}
