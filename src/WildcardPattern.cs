/*
 * Turns a glob using * and ? into an anchored regex pattern, with all other characters matched
 * literally.
 */
using System;
using System.Text.RegularExpressions;

internal static class WildcardPattern
{
    internal static string ToRegexPattern(string glob)
    {
        // For example, a*.txt becomes ^a.*\.txt$ because Escape runs before the wildcard
        // replacements.
        return ("^" +
            Regex.Escape(glob)
          .Replace(@"\*", ".*")
          .Replace(@"\?", ".")
      + "$");
    }
}
