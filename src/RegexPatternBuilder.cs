using System.Runtime.Serialization.Formatters;
using System.Text.RegularExpressions;
using FENLAVIA.DAD.DTObjects;

// ReSharper disable once CheckNamespace

internal static class RegexPatternBuilder
{
    // like
    internal static string WildcardToRegex(string wildcard)
        => "^" + Regex.Escape(wildcard).Replace(@"\*", ".*").Replace(@"\?", @".") + "$";
}
