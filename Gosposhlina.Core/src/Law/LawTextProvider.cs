/*
 * Loads the law text from the first embedded resource whose name ends in "Law.md" and searches it
 * case-insensitively. FindMatches walks the text with ordinal IndexOf and records each hit's
 * offset, 1-based line number and a trimmed line snippet. Search builds on it with a cap of 500
 * matches and keeps only the first hit on each line.
 */
using System.Reflection;
using System.Text;

namespace Gosposhlina.Core.Law;

/// <summary>Полный текст закона из встроенного ресурса с поиском по номеру, статье и ключевым словам.</summary>
public sealed class LawTextProvider
{
    /// <summary>
    /// Static, so every instance shares one copy, and Lazy's default mode runs LoadEmbedded at most
    /// once even under concurrent first access.
    /// </summary>
    private static readonly Lazy<string> Cached = new(LoadEmbedded);

    public string FullText => Cached.Value;

    public IReadOnlyList<LawTextMatch> FindMatches(string query, int maxResults = 200)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<LawTextMatch>();
        }

        var text = FullText;
        var needle = query.Trim();
        if (needle.Length == 0)
        {
            return Array.Empty<LawTextMatch>();
        }

        var matches = new List<LawTextMatch>();
        var comparison = StringComparison.OrdinalIgnoreCase;
        var index = 0;
        while (index <= text.Length - needle.Length && matches.Count < maxResults)
        {
            var found = text.IndexOf(needle, index, comparison);
            if (found < 0)
            {
                break;
            }

            matches.Add(new LawTextMatch(
                found,
                needle.Length,
                LineNumberAt(text, found),
                MakeSnippet(text, found, needle.Length)));
            // Skipping past the whole needle drops overlapping hits: "aa" in "aaa" is found only
            // at offset 0.
            index = found + Math.Max(1, needle.Length);
        }

        return matches;
    }

    public IReadOnlyList<LawSearchHit> Search(string query, int maxResults = 40)
    {
        // Asks for 500 raw matches so enough distinct lines survive deduplication; matches past
        // those 500 are never seen.
        var matches = FindMatches(query, maxResults: 500);
        if (matches.Count == 0)
        {
            return Array.Empty<LawSearchHit>();
        }

        var hits = new List<LawSearchHit>();
        var seenLines = new HashSet<int>();
        foreach (var match in matches)
        {
            if (!seenLines.Add(match.LineNumber))
            {
                continue;
            }

            hits.Add(new LawSearchHit(match.LineNumber, match.Snippet, match.StartIndex));
            if (hits.Count >= maxResults)
            {
                break;
            }
        }

        return hits;
    }

    /// <summary>
    /// Counts newlines from the start of the text on every call, so the cost grows with the offset
    /// for each hit.
    /// </summary>
    private static int LineNumberAt(string text, int charIndex)
    {
        var line = 1;
        for (var index = 0; index < charIndex && index < text.Length; index++)
        {
            if (text[index] == '\n')
            {
                line++;
            }
        }

        return line;
    }

    private static string MakeSnippet(string text, int start, int length)
    {
        // Searching back from start-1 still finds the previous line's newline when the match
        // begins right after it.
        var lineStart = text.LastIndexOf('\n', Math.Max(0, start - 1));
        lineStart = lineStart < 0 ? 0 : lineStart + 1;
        var lineEnd = text.IndexOf('\n', start + length);
        if (lineEnd < 0)
        {
            lineEnd = text.Length;
        }

        var snippet = text[lineStart..lineEnd].Trim();
        // Long lines keep about 80 chars either side of the match: at line offset 300 with length
        // 5 in a 400-char line, the range is 220..385 with an ellipsis at both ends.
        if (snippet.Length > 220)
        {
            var center = start - lineStart;
            var from = Math.Max(0, center - 80);
            var to = Math.Min(snippet.Length, center + length + 80);
            var prefix = from > 0 ? "…" : "";
            var suffix = to < snippet.Length ? "…" : "";
            snippet = prefix + snippet[from..to] + suffix;
        }

        return snippet;
    }

    private static string LoadEmbedded()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith("Law.md", StringComparison.OrdinalIgnoreCase));
        // Without the resource, this message becomes the text that searches run against.
        if (resourceName is null)
        {
            return "Текст закона не найден в ресурсах приложения.";
        }

        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}

public sealed record LawTextMatch(int StartIndex, int Length, int LineNumber, string Snippet);

public sealed record LawSearchHit(int LineNumber, string Snippet, int StartIndex = 0);
