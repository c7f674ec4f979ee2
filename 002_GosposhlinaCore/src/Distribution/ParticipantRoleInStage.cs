namespace Gosposhlina.Core.Distribution;

/// <summary>
/// Links a participant to a side group within a stage.
/// </summary>
public sealed class ParticipantRoleInStage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ParticipantId { get; set; }
    public Guid? SideGroupId { get; set; }
}
