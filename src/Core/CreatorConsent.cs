/*
 * Converts between a set of nonzero structure creator IDs and its semicolon-separated text.
 * TryParse accepts every string Format writes. Both methods enforce the same 32-entry cap, and
 * Format sorts, so equal sets always produce the same string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BaseProtection.Core
{
    /// <summary>
    /// Consent list of structure creator IDs.
    ///
    /// The wire format is creator IDs rendered by
    /// <see cref="long.ToString(IFormatProvider)"/> with the
    /// <see cref="CultureInfo.InvariantCulture"/> and separated by semicolons.
    /// Zero and duplicate IDs are invalid.
    /// </summary>
    public static class CreatorConsent
    {
        public const int MaxCreators = 32;
        /// <summary>
        /// 21 characters per entry covers the longest long value, long.MinValue at 20 characters,
        /// plus one separator.
        /// </summary>
        private const int MaxEncodedLength = MaxCreators * 21;

        public static bool TryParse(string encoded, out HashSet<long> creators)
        {
            creators = new HashSet<long>();
            // Null or empty text means no creators and is valid.
            if (string.IsNullOrEmpty(encoded)) return true;
            if (encoded.Length > MaxEncodedLength) return false;

            var values = encoded.Split(';');
            if (values.Length > MaxCreators) return false;
            foreach (var value in values)
            {
                long creator;
                // Only a leading sign is allowed, so spaces and empty segments such as a trailing
                // ';' fail. On failure, creators still holds the entries read so far.
                if (!long.TryParse(value, NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out creator) ||
                    creator == 0 || !creators.Add(creator))
                    return false;
            }
            return true;
        }

        public static string Format(IEnumerable<long> creators)
        {
            var sorted = new SortedSet<long>();
            foreach (var creator in creators)
            {
                // The check throws on the 33rd distinct ID.
                if (creator == 0 || !sorted.Add(creator) || sorted.Count > MaxCreators)
                    throw new ArgumentException("Invalid or duplicate structure creator.", nameof(creators));
            }
            return string.Join(";", sorted.Select(value => value.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
