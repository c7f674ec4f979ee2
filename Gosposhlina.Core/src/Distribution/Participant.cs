namespace Gosposhlina.Core.Distribution;

/// <summary>
/// A person or body taking part in the case. The shares are weights for splitting a cost.
/// </summary>
public sealed class Participant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public ParticipantRole Role { get; set; }
    public double OwnershipShare { get; set; }
    public double ContractualShare { get; set; }
    public bool HasStateDutyPrivilege { get; set; }
    public bool IsBudgetRecipient { get; set; }
}
