/*
 * String helpers for parsing configuration lines: one strips a trailing comment, and the other
 * matches a directive prefix regardless of case and returns the trimmed remainder.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace BELDARIX.Generator.Library
{
    internal static partial class StringExtensions
    {
        /// <summary>
        /// A double dash starts a comment only when whitespace precedes it, so 'a--b' stays whole
        /// while 'x -- note' becomes 'x'.
        /// </summary>
        [GeneratedRegex(@"\s--.*$")]
        private static partial Regex TrailingCommentRegex();

        public static string StripTrailingComment(this string value)
        {
            return TrailingCommentRegex().Replace(value, string.Empty).Trim();
        }

        public static bool TryParseTag(this string line, string tag, [NotNullWhen(true)] out string? value)
        {
            if (line.StartsWith(tag, StringComparison.InvariantCultureIgnoreCase))
            {
                value = line[tag.Length..].Trim();
                return true;
            }

            value = null;
            return false;
        }
    }
}
