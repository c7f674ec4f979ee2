namespace Gosposhlina.Core.Distribution;

/// <summary>
/// A participant's role and side group within one stage.
/// </summary>
public sealed class ParticipantRoleInStage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ParticipantId { get; set; }
    public Guid StageId { get; set; }
    public ParticipantRole Role { get; set; }
    public Guid? SideGroupId { get; set; }
}
