/*
 * Pulls number-like tokens out of free text and parses a single amount; both paths share
 * Normalize, which strips space, no-break and narrow no-break separators, maps the Unicode minus
 * to '-' and a comma to a decimal point.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Gosposhlina.Core.Formatting;

public static partial class AmountTextParser
{
    /// <summary>
    /// A digit group joins a number only when exactly three digits follow the separator, so "1 234
    /// 567" is one token while "1 2345" yields "1" and "2345".
    /// </summary>
    [GeneratedRegex(@"[+\-−]?(?:[0-9]{1,3}(?:[ \u00A0\u202F][0-9]{3}(?![0-9]))+|[0-9]+)(?:[.,][0-9]+)?(?:[eE][+\-]?[0-9]+)?", RegexOptions.CultureInvariant)]
    private static partial Regex Numbers();

    public static string ExtractLines(string text) =>
        string.Join(Environment.NewLine, Numbers().Matches(text).Select(match => Normalize(match.Value)));

    /// <summary>
    /// NaN, overflow to infinity (such as "1e400") and negatives like "−5" all give false.
    /// </summary>
    public static bool TryParseAmount(string text, out double amount) =>
        double.TryParse(Normalize(text.Trim()), NumberStyles.Float, CultureInfo.InvariantCulture, out amount)
        && double.IsFinite(amount)
        && amount >= 0;

    private static string Normalize(string text) =>
        text.Replace(" ", "")
            .Replace("\u00A0", "")
            .Replace("\u202F", "")
            .Replace('−', '-')
            .Replace(',', '.');
}
