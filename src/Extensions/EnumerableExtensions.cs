/*
 * Formats sequences as bracketed text for logs, adds or removes strings from read-only lists
 * without changing the list passed in, and checks DNS suffixes against one trusted suffix. Every
 * string comparison here ignores case. Null inputs count as empty rather than throwing.
 */
using Shared.Debug;

namespace Shared.Extensions
{
    public static class EnumerableExtensions
    {
        public static string ToArrayString<T>(this IEnumerable<T>? items)
        {
            // Each element is turned into text by string.Join, so a null element shows as nothing,
            // e.g. 1, null, 3 gives "[1, , 3]".
            return items == null ? "[]" : "[" + string.Join(", ", items) + "]";
        }

        public static string ToQuotedArrayString(this IEnumerable<string>? items)
        {
            // Each item is wrapped in double quotes, e.g. a and b give ["a", "b"]; a null list
            // gives "[]".
            return items == null ? "[]" : "[" + string.Join(", ", items.Select(item => $"\"{item}\"")) + "]";
        }

        /// <summary>
        /// A new list with the item added unless it is there already (ignoring case).
        /// </summary>
        public static IReadOnlyList<string> AddIfNotPresent(this IReadOnlyList<string>? items, string item)
        {
            // When the item is already present, the same list instance is returned rather than a
            // copy. Otherwise a new list holds the old items with the item at the end. Example:
            // [Alpha] plus "ALPHA" gives back [Alpha] itself, while null plus "x" gives [x].
            return (items ?? []).Contains(item, StringComparer.OrdinalIgnoreCase) ? items : [..items ?? [], item];
        }

        public static IReadOnlyList<string> RemoveIfPresent(this IReadOnlyList<string>? items, string item)
        {
            // Always builds a new list and drops every case-insensitive match, so duplicates all
            // go at once; a null list gives an empty one.
            return (items ?? []).Where(i => !string.Equals(i, item, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// True when one of the suffixes equals the trusted one, ignoring case and a trailing dot.
        /// </summary>
        public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> suffixes, string? trustedSuffix, bool logWhatYouFind)
        {
            if (string.IsNullOrWhiteSpace(trustedSuffix))
            {
                return false;
            }
            // Trimming and dropping trailing dots on both sides makes "corp.example." match "
            // CORP.example".
            var trusted = trustedSuffix.Trim().TrimEnd('.');
            foreach (var suffix in suffixes ?? Enumerable.Empty<string>())
            {
                // A null suffix stays null and never equals the trusted value, which is not empty
                // at this point.
                var matches = string.Equals(suffix?.Trim().TrimEnd('.'), trusted, StringComparison.OrdinalIgnoreCase);
                if (logWhatYouFind)
                {
                    Log.Debug($"DNS suffix '{suffix}' {(matches ? "matches" : "does not match")} '{trusted}'");
                }
                // Returns at the first match, so suffixes after it are neither checked nor logged.
                if (matches)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
