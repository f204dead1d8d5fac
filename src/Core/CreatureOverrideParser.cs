/*
 * Reads per-prefab Allow/Block overrides from free text into a dictionary where true means
 * blocked, alongside human-readable warnings. Entries may be separated by semicolons, line breaks
 * or any mix of the two.
 */
using System;
using System.Collections.Generic;

namespace BaseProtection.Core
{
    public sealed class CreatureOverrideParseResult
    {
        /// <summary>
        /// Keys use ordinal comparison, so prefab names are case-sensitive, while the words Allow
        /// and Block are matched ignoring case.
        /// </summary>
        public Dictionary<string, bool> Blocked { get; } =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        public List<string> Warnings { get; } = new List<string>();
    }

    // Malformed entries become warnings instead of rejecting the input wholesale.
    public static class CreatureOverrideParser
    {
        public static CreatureOverrideParseResult Parse(string raw)
        {
            var result = new CreatureOverrideParseResult();
            if (string.IsNullOrWhiteSpace(raw)) return result;
            // Splitting on CR and LF separately handles both CRLF and LF line endings, and empty
            // pieces are dropped.
            foreach (var item in raw.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = item.Trim();
                if (entry.Length == 0) continue;
                int i = entry.IndexOf('=');
                // Requires exactly one '=' that is neither the first nor the last character, so
                // 'Boar=' and 'a=b=c' both become warnings.
                if (i <= 0 || i == entry.Length - 1 || entry.IndexOf('=', i + 1) >= 0)
                    result.Warnings.Add("'" + entry + "' must be prefab=Allow or prefab=Block.");
                else
                {
                    string prefab = entry.Substring(0, i).Trim();
                    string value = entry.Substring(i + 1).Trim();
                    if (prefab.Length == 0 ||
                        (!value.Equals("Allow", StringComparison.OrdinalIgnoreCase) &&
                         !value.Equals("Block", StringComparison.OrdinalIgnoreCase)))
                        result.Warnings.Add("'" + entry + "' must be prefab=Allow or prefab=Block.");
                    else
                    {
                        // A repeat warns and then overwrites, e.g. 'Boar=Block;Boar=allow' leaves
                        // Boar unblocked with one warning.
                        if (result.Blocked.ContainsKey(prefab))
                            result.Warnings.Add("'" + prefab + "' appears more than once; the last value wins.");
                        result.Blocked[prefab] = value.Equals(
                            "Block",
                            StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            return result;
        }
    }
}
