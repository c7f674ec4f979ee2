namespace Gosposhlina.Core.Distribution;

/// <summary>
/// A problem found in a case, with the object it concerns and what to do about it.
/// </summary>
public sealed class ValidationIssue
{
    public ValidationSeverity Severity { get; set; }
    public ValidationEntityType EntityType { get; set; }
    public Guid? EntityId { get; set; }
    public string Message { get; set; } = "";
    public string RecommendedAction { get; set; } = "";
}
