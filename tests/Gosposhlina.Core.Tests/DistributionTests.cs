/*
 * Builds each test's case from DistributionCaseFactory.Empty, with the original claim satisfied 60
 * 000 in part, adds expenses with AddExpense, and checks the transfer rows from
 * DistributionCalculator.Calculate and the issues from Validate. The cases cover a satisfied
 * share, netting of a counterclaim, appeal and cassation results, the multi-debtor modes, a price
 * change, budget recovery and broken input. xUnit builds a new instance per test, so no state
 * passes between tests.
 */
using Gosposhlina.Core.Distribution;

namespace Gosposhlina.Core.Tests;

/// <summary>
/// Cases filled the way DistributionViewModel fills DistributionCaseFactory.Empty(), then
/// distributed and validated by DistributionCalculator.
/// </summary>
public class DistributionTests
{
    private readonly DistributionCase _case = DistributionCaseFactory.Empty();
    /// <summary>
    /// These rely on the order Empty() creates: claimant and defendant as the first two
    /// participants, the original claim first, and the first-instance stage first.
    /// </summary>
    private Participant Claimant => _case.Participants[0];
    private Participant Defendant => _case.Participants[1];
    private Claim OriginalClaim => _case.Claims[0];
    private Guid FirstStage => _case.Stages[0].Id;

    public DistributionTests()
    {
        // With the factory's claim price, the expected amounts below treat 60 000 satisfied as a
        // 60 % share.
        OriginalClaim.AmountSatisfied = 60_000;
        OriginalClaim.ResultStatus = ClaimResultStatus.SatisfiedPartially;
    }

    /// <summary>
    /// An expense with its rule, as SyncStateDuty, EnsureComplaintDuty and AddExtraExpense add them.
    /// </summary>
    private Expense AddExpense(ExpenseType type, double amount, Participant payer, Claim claim, Guid stageId,
        AllocationRuleType rule = AllocationRuleType.FinalCaseResult, MultiDebtorDistributionMode mode = MultiDebtorDistributionMode.Equal)
    {
        // Paid, confirmed and to-distribute all hold the same amount, so DistributableAmount
        // equals it whichever field the fallback picks.
        var expense = new Expense
        {
            StageId = stageId, RelatedClaimId = claim.Id, ExpenseType = type,
            IncurredByParticipantId = payer.Id, PaidByParticipantId = payer.Id,
            PaymentStatus = PaymentStatus.Paid, AmountPaid = amount, AmountConfirmed = amount, AmountToDistribute = amount
        };
        _case.Expenses.Add(expense);
        // A state duty expense also gets a linked StateDutyExpense row, which the privilege test
        // edits later through _case.StateDutyExpenses[0].
        if (type == ExpenseType.StateDuty)
            _case.StateDutyExpenses.Add(new StateDutyExpense { ExpenseId = expense.Id, CalculatedAmount = amount, ActuallyPaidAmount = amount });
        // Each expense gets its own rule, with the incurring participant as creditor. Tests change
        // a rule later through _case.AllocationRules.
        _case.AllocationRules.Add(new AllocationRule
        {
            ExpenseId = expense.Id, RuleType = rule, CreditorSelectionMode = CreditorSelectionMode.IncurredBy, MultiDebtorDistributionMode = mode
        });
        return expense;
    }

    /// <summary>
    /// Reduces a result to a tuple so a whole row can be compared in one Assert.Equal.
    /// </summary>
    private static (Guid? From, Guid? To, double Amount) Row(AllocationResult r) => (r.FromParticipantId, r.ToParticipantId, r.Amount);

    [Fact]
    public void Defendant_reimburses_the_part_of_the_duty_matching_the_satisfied_share()
    {
        AddExpense(ExpenseType.StateDuty, 4_000, Claimant, OriginalClaim, FirstStage);

        var results = DistributionCalculator.Calculate(_case);

        var row = Assert.Single(results);
        // 4 000 × 60 % = 2 400, paid by the defendant to the claimant.
        Assert.Equal((Defendant.Id, Claimant.Id, 2_400d), Row(row));
        Assert.Equal("Госпошлина", row.AllocationBasis);
        Assert.DoesNotContain(DistributionCalculator.Validate(_case, results), i => i.Severity == ValidationSeverity.Error);
    }

    [Fact]
    public void Counterclaim_costs_are_offset_against_the_original_claims_duty()
    {
        AddExpense(ExpenseType.StateDuty, 4_000, Claimant, OriginalClaim, FirstStage);
        var counterclaim = new Claim
        {
            StageId = FirstStage, ClaimType = ClaimType.Counterclaim, ClaimantParticipantId = Defendant.Id,
            RespondentParticipantIds = [Claimant.Id], AmountClaimed = 50_000, AmountSatisfied = 25_000,
            ResultStatus = ClaimResultStatus.SatisfiedPartially
        };
        _case.Claims.Add(counterclaim);
        // Half the counterclaim was satisfied, so the claimant owes 10 000 × 25 000 / 50 000 = 5
        // 000. The defendant owes 2 400 the other way, and the two net to a single row.
        AddExpense(ExpenseType.Representative, 10_000, Defendant, counterclaim, FirstStage, AllocationRuleType.ProportionalToSatisfiedClaims);

        var row = Assert.Single(DistributionCalculator.Calculate(_case));

        // 5 000 (half of the counterclaim's costs) less 2 400 (60 % of the duty).
        Assert.Equal((Claimant.Id, Defendant.Id, 2_600d), Row(row));
        Assert.Equal("Взаимозачёт встречных взысканий", row.Formula);
    }

    [Fact]
    public void Appeal_that_changes_the_result_gives_the_claimant_the_whole_duty_and_the_appeal_duty()
    {
        AddExpense(ExpenseType.StateDuty, 4_000, Claimant, OriginalClaim, FirstStage);
        var appeal = new ProceedingStage
        {
            StageType = StageType.Appeal, ParentStageId = FirstStage,
            EffectOnPreviousResult = EffectOnPreviousResult.Changed, Result = StageResult.Satisfied
        };
        _case.Stages.Add(appeal);
        var complaint = new Claim
        {
            StageId = appeal.Id, ClaimType = ClaimType.AppealComplaint, ClaimantParticipantId = Claimant.Id,
            RespondentParticipantIds = [Defendant.Id], IsMonetary = false, ResultStatus = ClaimResultStatus.SatisfiedFully
        };
        _case.Claims.Add(complaint);
        AddExpense(ExpenseType.StateDuty, 3_000, Claimant, complaint, appeal.Id);

        // The changed appeal makes the original claim fully satisfied, so the whole 4 000 plus the
        // 3 000 appeal duty are merged into one row of 7 000.
        var row = Assert.Single(DistributionCalculator.Calculate(_case));
        Assert.Equal((Defendant.Id, Claimant.Id, 7_000d), Row(row));
        Assert.Equal("Сумма по нескольким расходам", row.Formula);
        // The case itself keeps the first-instance result; only the prepared copy changes.
        Assert.Equal(ClaimResultStatus.SatisfiedPartially, OriginalClaim.ResultStatus);
        // PrepareCase returns an adjusted copy and leaves the case passed in as it was.
        Assert.Equal(ClaimResultStatus.SatisfiedFully, DistributionCalculator.PrepareCase(_case).Claims[0].ResultStatus);

        appeal.EffectOnPreviousResult = EffectOnPreviousResult.NoChange;
        complaint.ResultStatus = ClaimResultStatus.Rejected;
        _case.AllocationRules[^1].RuleType = AllocationRuleType.ProportionalToSatisfiedClaims;
        // With the appeal changing nothing and the complaint rejected under the proportional rule,
        // the appeal duty yields no row, and only the first-instance 2 400 remains.
        Assert.Equal(2_400, Assert.Single(DistributionCalculator.Calculate(_case)).Amount);

        // An appeal that terminated the case, with no copy of the claim, still ends the claim.
        appeal.EffectOnPreviousResult = EffectOnPreviousResult.Terminated;
        Assert.Equal(ClaimResultStatus.Terminated, DistributionCalculator.PrepareCase(_case).Claims[0].ResultStatus);
    }

    /// <summary>
    /// A higher stage that changed the decision, with its complaint by the defendant and the copy
    /// of the original claim holding the new result, as SyncComplaintStage and SyncMirrors add them.
    /// </summary>
    private ProceedingStage AddChangingStage(StageType type, Guid parentId, ClaimType complaintType, ClaimResultStatus status, double satisfied)
    {
        // The complaint is non-monetary and fully satisfied. The copy of the original claim at the
        // new stage carries the new price result.
        var stage = new ProceedingStage { StageType = type, ParentStageId = parentId, EffectOnPreviousResult = EffectOnPreviousResult.Changed };
        _case.Stages.Add(stage);
        _case.Claims.Add(new Claim
        {
            StageId = stage.Id, ClaimType = complaintType, ClaimantParticipantId = Defendant.Id,
            RespondentParticipantIds = [Claimant.Id], IsMonetary = false, ResultStatus = ClaimResultStatus.SatisfiedFully
        });
        _case.Claims.Add(new Claim
        {
            StageId = stage.Id, ClaimType = ClaimType.OriginalClaim, ClaimantParticipantId = Claimant.Id, RespondentParticipantIds = [Defendant.Id],
            Subject = OriginalClaim.Subject, AmountClaimed = OriginalClaim.AmountClaimed, AmountSatisfied = satisfied, ResultStatus = status
        });
        return stage;
    }

    [Fact]
    public void The_new_result_of_a_changed_appeal_or_cassation_replaces_the_first_instance_result()
    {
        OriginalClaim.AmountClaimed = 200_000;
        OriginalClaim.AmountSatisfied = 100_000;
        AddExpense(ExpenseType.StateDuty, 7_000, Claimant, OriginalClaim, FirstStage);
        var appeal = AddChangingStage(StageType.Appeal, FirstStage, ClaimType.AppealComplaint, ClaimResultStatus.SatisfiedPartially, 50_000);
        // 7 000 × 50 000 / 200 000 = 1 750.
        Assert.Equal((Defendant.Id, Claimant.Id, 1_750d), Row(Assert.Single(DistributionCalculator.Calculate(_case))));

        // The appeal left the decision unchanged, so its copy is gone; the cassation hangs off it.
        appeal.EffectOnPreviousResult = EffectOnPreviousResult.NoChange;
        // The copy is removed as well, matching an appeal that made no change.
        _case.Claims.RemoveAll(c => c.StageId == appeal.Id && c.ClaimType == ClaimType.OriginalClaim);
        AddChangingStage(StageType.Cassation, appeal.Id, ClaimType.CassationComplaint, ClaimResultStatus.Rejected, 0);
        // The cassation's parent is the appeal, not the first stage, and its copy rejects the
        // claim with nothing satisfied, so no row is owed.
        Assert.Empty(DistributionCalculator.Calculate(_case));
    }

    [Fact]
    public void Two_defendants_split_equally_by_ownership_share_or_each_owe_the_whole_solidarily()
    {
        OriginalClaim.ResultStatus = ClaimResultStatus.SatisfiedFully;
        OriginalClaim.AmountSatisfied = 100_000;
        var second = new Participant { Name = "Ответчик 2", Role = ParticipantRole.Defendant, OwnershipShare = 70 };
        Defendant.OwnershipShare = 30;
        _case.Participants.Add(second);
        OriginalClaim.RespondentParticipantIds.Add(second.Id);
        // An odd total shows the splits to one decimal: equal halves of 2 000.5, shares 30/70
        // giving 1 200.3 and 2 800.7, and solidary rows that each carry the whole 4 001.
        AddExpense(ExpenseType.StateDuty, 4_001, Claimant, OriginalClaim, FirstStage);
        var rule = _case.AllocationRules[0];

        Assert.Equal([2_000.5, 2_000.5], DistributionCalculator.Calculate(_case).Select(r => r.Amount));
        rule.MultiDebtorDistributionMode = MultiDebtorDistributionMode.ByOwnershipShare;
        Assert.Equal([(Defendant.Id, Claimant.Id, 1_200.3), (second.Id, Claimant.Id, 2_800.7)],
            DistributionCalculator.Calculate(_case).Select(Row).OrderBy(r => r.Amount));
        rule.MultiDebtorDistributionMode = MultiDebtorDistributionMode.Solidary;
        Assert.All(DistributionCalculator.Calculate(_case), r => Assert.True(r.IsSolidary && r.Amount == 4_001));
    }

    [Fact]
    public void Price_change_and_a_privileged_duty_recovered_to_the_budget()
    {
        var duty = AddExpense(ExpenseType.StateDuty, 4_000, Claimant, OriginalClaim, FirstStage);
        _case.ClaimPriceChanges.Add(new ClaimPriceChange { ClaimId = OriginalClaim.Id, PreviousAmount = 100_000, NewAmount = 80_000, AmountSatisfied = 60_000 });
        // After the price falls to 80 000, the satisfied 60 000 is a 75 % share: 4 000 × 0.75 = 3
        // 000.
        Assert.Equal(3_000, Assert.Single(DistributionCalculator.Calculate(_case)).Amount);

        // A claimant with a privilege paid nothing; the court's sum goes from the defendant to the budget.
        duty.PaymentStatus = PaymentStatus.Exempted;
        _case.StateDutyExpenses[0].DutyPrivilegeApplied = true;
        var unset = DistributionCalculator.Calculate(_case);
        // An exempted, privileged duty with no budget recovery amount gives no row, and validation
        // flags the state duty.
        Assert.Empty(unset);
        Assert.Contains(DistributionCalculator.Validate(_case, unset), i => i.Severity == ValidationSeverity.Error && i.EntityType == ValidationEntityType.StateDuty);

        _case.StateDutyExpenses[0].BudgetRecoveryAmount = 1_500;
        var row = Assert.Single(DistributionCalculator.Calculate(_case));
        // The recovery goes from the defendant with no participant as recipient and is marked
        // ToBudget.
        Assert.Equal((Defendant.Id, (Guid?)null, 1_500d, true), (row.FromParticipantId, row.ToParticipantId, row.Amount, row.ToBudget));
    }

    [Fact]
    public void A_broken_case_is_reported_and_not_distributed()
    {
        // An empty case, with no participants or stages, yields errors at both case and stage
        // level.
        var issues = DistributionCalculator.Validate(new DistributionCase(), []);
        Assert.Contains(issues, i => i.Severity == ValidationSeverity.Error && i.EntityType == ValidationEntityType.Case);
        Assert.Contains(issues, i => i.Severity == ValidationSeverity.Error && i.EntityType == ValidationEntityType.Stage);

        var expense = AddExpense(ExpenseType.StateDuty, 4_000, Claimant, OriginalClaim, FirstStage);
        // Only AmountPaid is negative, and DistributableAmount still resolves to 4 000 through
        // AmountToDistribute. The expense is still left out and reported by its id.
        expense.AmountPaid = -1;
        var results = DistributionCalculator.Calculate(_case);
        Assert.Empty(results);
        Assert.Contains(DistributionCalculator.Validate(_case, results),
            i => i.Severity == ValidationSeverity.Error && i.EntityId == expense.Id && i.Message.StartsWith("Сумма должна быть конечной"));
    }
}
