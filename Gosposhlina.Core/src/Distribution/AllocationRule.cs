namespace Gosposhlina.Core.Distribution;

/// <summary>
/// How one expense is allocated: the rule, who is creditor, who are debtors and how they split it.
/// </summary>
public sealed class AllocationRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ExpenseId { get; set; }
    public AllocationRuleType RuleType { get; set; }
    public CreditorSelectionMode CreditorSelectionMode { get; set; }
    public DebtorSelectionMode DebtorSelectionMode { get; set; }
    public List<Guid> SelectedCreditorIds { get; set; } = [];
    public List<Guid> SelectedDebtorIds { get; set; } = [];
    public Guid? SelectedSideGroupId { get; set; }
    public MultiDebtorDistributionMode MultiDebtorDistributionMode { get; set; }
    public List<AllocationShare> ManualShares { get; set; } = [];
    public string? ManualFormula { get; set; }
    public string? Notes { get; set; }
}
