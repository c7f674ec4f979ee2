namespace Gosposhlina.Core.Distribution;

/// <summary>
/// A court case with everything the distribution of costs is worked out from.
/// </summary>
public sealed class DistributionCase
{
    /// <summary>
    /// Schema version of a case object; a new case starts at 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public Guid Id { get; set; } = Guid.NewGuid();
    public string CaseNumber { get; set; } = "";
    public CourtSystem CourtSystem { get; set; }
    public string CourtName { get; set; } = "";
    public string CaseCategory { get; set; } = "";
    public string Notes { get; set; } = "";
    public List<Participant> Participants { get; set; } = [];
    public List<SideGroup> SideGroups { get; set; } = [];
    public List<ProceedingStage> Stages { get; set; } = [];
    /// <summary>
    /// This list links participants, stages and side groups by their Ids, so every referenced
    /// object must be in the matching list of the same case.
    /// </summary>
    public List<ParticipantRoleInStage> ParticipantRoles { get; set; } = [];
    public List<Claim> Claims { get; set; } = [];
    public List<ClaimPriceChange> ClaimPriceChanges { get; set; } = [];
    public List<Expense> Expenses { get; set; } = [];
    public List<StateDutyExpense> StateDutyExpenses { get; set; } = [];
    public List<StateDutyAdjustment> StateDutyAdjustments { get; set; } = [];
    public List<AllocationRule> AllocationRules { get; set; } = [];
    public List<AllocationResult> ManualResults { get; set; } = [];
    /// <summary>
    /// Both stamps read the local clock with its offset, one after the other, so on a new case
    /// UpdatedAt can be a moment later than CreatedAt.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
}
