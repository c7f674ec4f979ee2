namespace Gosposhlina.Core.Courts;

/// <summary>
/// One page of a courts search: an optional type code and an optional match on the name.
/// </summary>
public sealed class CourtSearchRequest
{
    public int Limit { get; set; }
    public int Offset { get; set; }
    public string? CourtType { get; set; }
    public CourtStringMatch? Name { get; set; }
}

/// <summary>
/// A text match; Match names the kind, such as "contains".
/// </summary>
public sealed class CourtStringMatch
{
    public string Value { get; set; } = "";
    public string Match { get; set; } = "";
}

/// <summary>
/// The courts of one page, and Total: the number of all matches.
/// </summary>
public sealed class CourtSearchResponse
{
    public List<Court> Items { get; set; } = [];
    public int Total { get; set; }
}
