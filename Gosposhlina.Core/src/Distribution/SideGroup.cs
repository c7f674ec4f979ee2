namespace Gosposhlina.Core.Distribution;

/// <summary>
/// Participants on one side of the case.
/// </summary>
public sealed class SideGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public SideType SideType { get; set; }
}
