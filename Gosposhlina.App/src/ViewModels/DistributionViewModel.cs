/*
 * Keeps one court case model in step with a form for dividing court costs, then recomputes and
 * saves the result after each edit. The constructor loads the stored case and copies it into the
 * bindable properties. After that, every property change handler goes through Touch into
 * Recalculate. Recalculate first writes all form values back into the case model through
 * SyncToCase and its helpers, which create, update or delete participants, claims, stages,
 * expenses, duty metadata and allocation rules. It then runs DistributionCalculator, rebuilds the
 * result rows, summary and validation text, and saves the case. The _loading flag stops these
 * writes while LoadFromCase fills the properties in bulk.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gosposhlina.App.Helpers;
using Gosposhlina.App.Services;
using Gosposhlina.Core.Distribution;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;
using System.Collections.ObjectModel;

namespace Gosposhlina.App.ViewModels;

public sealed partial class DistributionViewModel : ObservableObject
{
    /// <summary>
    /// Reads and writes the case; Recalculate saves through it after every recalculation and
    /// ResetCase clears it.
    /// </summary>
    private readonly DistributionStorage _storage = new();
    /// <summary>
    /// The one mutable case model. The Sync methods edit it in place, and it is replaced only by
    /// EnsureMinimalStructure and ResetCase.
    /// </summary>
    private DistributionCase _case;
    /// <summary>
    /// True only while LoadFromCase runs. It makes Touch and the guarded change handlers skip their
    /// work, so copying the model into the properties does not write half-loaded values back.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private int _courtSystemIndex;

    /// <summary>
    /// The order must match the index mappings in LoadFromCase and SyncToCase: 0 Apk, 1 Gpk, 2
    /// Other, 3 Kas.
    /// </summary>
    public string[] CourtSystems { get; } = new[]
    {
        DistributionDisplayNames.CourtSystem(CourtSystem.Apk),
        DistributionDisplayNames.CourtSystem(CourtSystem.Gpk),
        DistributionDisplayNames.CourtSystem(CourtSystem.Other),
        DistributionDisplayNames.CourtSystem(CourtSystem.Kas)
    };

    /// <summary>
    /// The order must match StatusToIndex and IndexToStatus. Index 4 (Pending) also catches any
    /// unmapped status.
    /// </summary>
    public string[] ResultStatuses { get; } = new[]
    {
        DistributionDisplayNames.ClaimResult(ClaimResultStatus.SatisfiedFully),
        DistributionDisplayNames.ClaimResult(ClaimResultStatus.SatisfiedPartially),
        DistributionDisplayNames.ClaimResult(ClaimResultStatus.Rejected),
        DistributionDisplayNames.ClaimResult(ClaimResultStatus.LeftWithoutConsideration),
        DistributionDisplayNames.ClaimResult(ClaimResultStatus.Pending)
    };

    /// <summary>
    /// The order must match the switch in AddExtraExpense, where index 4 and anything higher become
    /// ExpenseType.Other.
    /// </summary>
    public string[] ExpenseKinds { get; } = new[]
    {
        "Представитель",
        "Экспертиза",
        "Почтовые расходы",
        "Нотариальные расходы",
        "Иное"
    };

    /// <summary>
    /// Rebuilt from scratch on each Recalculate and also used as the source for CopyResults.
    /// </summary>
    public ObservableCollection<ResultRow> Results { get; } = new();
    /// <summary>
    /// One display line per non-duty expense in the case, refilled by RefreshExtraExpenseList.
    /// </summary>
    public ObservableCollection<string> ExtraExpenses { get; } = new();

    [ObservableProperty] private string _claimantName = "Истец";

    [ObservableProperty] private string _defendantName = "Ответчик";
    [ObservableProperty] private bool _hasSecondDefendant;
    [ObservableProperty] private string _defendant2Name = "Ответчик 2";
    [ObservableProperty] private int _multiDebtorModeIndex;
    /// <summary>
    /// Ownership shares are written to the defendants only as entered. Nothing here checks that the
    /// two shares add up to 100.
    /// </summary>
    [ObservableProperty] private double _defendant1Share = 50;
    [ObservableProperty] private double _defendant2Share = 50;

    /// <summary>
    /// The order must match CurrentMultiMode and the mode switch in LoadFromCase: 0 Equal, 1
    /// ByOwnershipShare, 2 Solidary.
    /// </summary>
    public string[] MultiDebtorModes { get; } = new[] { "Поровну", "По долям собственности", "Солидарно" };

    [ObservableProperty] private string _claimSubject = "Первоначальный иск";
    [ObservableProperty] private double _claimAmount = 100000;
    [ObservableProperty] private bool _isMonetary = true;
    [ObservableProperty] private double _satisfiedAmount;
    [ObservableProperty] private int _resultStatusIndex;

    /// <summary>
    /// The first-instance state duty. SyncDutyFromCalculator fills it from the fee calculator, and
    /// the user can overwrite it.
    /// </summary>
    [ObservableProperty] private double _stateDutyAmount;
    /// <summary>
    /// Sent to the model as BudgetRecoveryAmount only while IsDutyPrivilege is set; otherwise 0 is
    /// written.
    /// </summary>
    [ObservableProperty] private double _budgetDutyAmount;
    [ObservableProperty] private bool _isDutyPrivilege;

    [ObservableProperty] private bool _hasCounterclaim;
    [ObservableProperty] private string _counterclaimSubject = "Встречный иск";
    [ObservableProperty] private double _counterclaimAmount = 100000;
    [ObservableProperty] private double _counterclaimSatisfied;
    [ObservableProperty] private int _counterclaimResultIndex;

    // Апелляционная жалоба
    [ObservableProperty] private bool _hasAppeal;
    [ObservableProperty] private int _appealFilerIndex;           // 0 — ответчик, 1 — истец
    public string[] FilerOptions { get; } = new[] { "Ответчик", "Истец" };
    [ObservableProperty] private int _appealEffectIndex;          // 0 — без изменения, 1 — изменено, 2 — отменено с новым решением
    public string[] AppealEffects { get; } = new[]
    {
        "Без изменения (жалоба отклонена)", "Изменено решение", "Отменено с новым решением"
    };
    /// <summary>
    /// A value of 0 or less makes EnsureComplaintDuty fall back to the computed complaint fee.
    /// </summary>
    [ObservableProperty] private double _appealDutyAmount;
    /// <summary>
    /// The satisfied amount for the copy of the original claim at the appeal stage. It is used only
    /// when the appeal effect is Changed or CancelledWithNewDecision.
    /// </summary>
    [ObservableProperty] private double _appealMirrorSatisfied;
    [ObservableProperty] private int _appealMirrorResultIndex;

    // Кассационная жалоба
    [ObservableProperty] private bool _hasCassation;
    /// <summary>
    /// Same meaning as AppealFilerIndex: 1 picks the claimant and any other value picks the first
    /// defendant.
    /// </summary>
    [ObservableProperty] private int _cassationFilerIndex;
    [ObservableProperty] private int _cassationEffectIndex;
    [ObservableProperty] private double _cassationDutyAmount;
    [ObservableProperty] private double _cassationMirrorSatisfied;
    [ObservableProperty] private int _cassationMirrorResultIndex;

    // Изменение цены иска
    [ObservableProperty] private bool _hasPriceChange;
    /// <summary>
    /// Amounts of 0 or less are filled from the current claim when HasPriceChange is switched on.
    /// </summary>
    [ObservableProperty] private double _priceChangePrevious;
    [ObservableProperty] private double _priceChangeNew;
    [ObservableProperty] private double _priceChangeSatisfied;
    [ObservableProperty] private string _priceChangeReason = "Уточнение исковых требований";

    /// <summary>
    /// The amount for the next added expense. Both add commands ignore values of 0 or less and
    /// reset it to 0 afterwards.
    /// </summary>
    [ObservableProperty] private double _extraExpenseAmount;
    [ObservableProperty] private int _extraExpenseKindIndex;
    /// <summary>
    /// Makes AddExtraExpense create an expense owed to the budget, with no paying participant and a
    /// judicial-discretion rule.
    /// </summary>
    [ObservableProperty] private bool _extraFromBudget;

    [ObservableProperty] private string _summary = "";
    /// <summary>
    /// Shows validation errors and save failures, one bullet per line. It is empty when there are
    /// none.
    /// </summary>
    [ObservableProperty] private string _validationText = "";

    /// <summary>
    /// The order matters. The case must be loaded and, if needed, replaced by an empty one before
    /// LoadFromCase reads participants and claims by index. Recalculate then writes the model back
    /// and saves it, so constructing the view model already stores the case.
    /// </summary>
    public DistributionViewModel()
    {
        _case = _storage.LoadOrEmpty();
        EnsureMinimalStructure();
        LoadFromCase();
        Recalculate();
    }

    /// <summary>
    /// The shared exit of the change handlers. During LoadFromCase it does nothing, so a bulk load
    /// causes no recalculation per property.
    /// </summary>
    private void Touch()
    {
        if (_loading) return;
        Recalculate();
    }

    /// <summary>
    /// The toolkit calls these handlers only when the new value differs from the old one, so
    /// setting a property to its current value causes no recalculation.
    /// </summary>
    partial void OnCourtSystemIndexChanged(int value) => Touch();
    partial void OnClaimantNameChanged(string value) => Touch();
    partial void OnDefendantNameChanged(string value) => Touch();
    partial void OnHasSecondDefendantChanged(bool value) => Touch();
    partial void OnDefendant2NameChanged(string value) => Touch();
    partial void OnDefendant1ShareChanged(double value) => Touch();
    partial void OnDefendant2ShareChanged(double value) => Touch();
    partial void OnMultiDebtorModeIndexChanged(int value) => Touch();
    partial void OnClaimSubjectChanged(string value) => Touch();

    /// <summary>
    /// Changing the claim amount recomputes the first-instance duty from the calculator before
    /// recalculating. A duty the user typed in by hand is therefore overwritten whenever the claim
    /// amount changes.
    /// </summary>
    partial void OnClaimAmountChanged(double value)
    {
        if (_loading) return;
        SyncDutyFromCalculator();
        Touch();
    }

    partial void OnSatisfiedAmountChanged(double value) => Touch();
    partial void OnResultStatusIndexChanged(int value) => Touch();
    partial void OnStateDutyAmountChanged(double value) => Touch();
    partial void OnBudgetDutyAmountChanged(double value) => Touch();
    partial void OnIsDutyPrivilegeChanged(bool value) => Touch();
    partial void OnIsMonetaryChanged(bool value) => Touch();
    partial void OnHasCounterclaimChanged(bool value) => Touch();
    partial void OnCounterclaimSubjectChanged(string value) => Touch();
    partial void OnCounterclaimAmountChanged(double value) => Touch();
    partial void OnCounterclaimSatisfiedChanged(double value) => Touch();
    partial void OnCounterclaimResultIndexChanged(int value) => Touch();

    /// <summary>
    /// On switching the appeal on, a duty of 0 or less is filled with the calculated appeal fee.
    /// The assignment fires its own handler and recalculates too, so a recalculation may run twice
    /// here.
    /// </summary>
    partial void OnHasAppealChanged(bool value)
    {
        if (!_loading && value && AppealDutyAmount <= 0)
            AppealDutyAmount = ComputeComplaintFee(InstanceType.Appeal);
        Touch();
    }

    partial void OnAppealFilerIndexChanged(int value) => Touch();
    partial void OnAppealEffectIndexChanged(int value) => Touch();
    partial void OnAppealDutyAmountChanged(double value) => Touch();
    partial void OnAppealMirrorSatisfiedChanged(double value) => Touch();
    partial void OnAppealMirrorResultIndexChanged(int value) => Touch();

    /// <summary>
    /// Same as the appeal handler, but for the cassation stage and its fee.
    /// </summary>
    partial void OnHasCassationChanged(bool value)
    {
        if (!_loading && value && CassationDutyAmount <= 0)
            CassationDutyAmount = ComputeComplaintFee(InstanceType.Cassation);
        Touch();
    }

    partial void OnCassationFilerIndexChanged(int value) => Touch();
    partial void OnCassationEffectIndexChanged(int value) => Touch();
    partial void OnCassationDutyAmountChanged(double value) => Touch();
    partial void OnCassationMirrorSatisfiedChanged(double value) => Touch();
    partial void OnCassationMirrorResultIndexChanged(int value) => Touch();

    /// <summary>
    /// On switching the price change on, each empty (0 or less) amount is seeded from the main
    /// claim. For example, with claim 100000 and satisfied 40000, the seeds are previous 100000,
    /// new 100000 and satisfied 40000.
    /// </summary>
    partial void OnHasPriceChangeChanged(bool value)
    {
        if (!_loading && value)
        {
            if (PriceChangePrevious <= 0) PriceChangePrevious = ClaimAmount;
            if (PriceChangeNew <= 0) PriceChangeNew = ClaimAmount;
            if (PriceChangeSatisfied <= 0) PriceChangeSatisfied = SatisfiedAmount;
        }
        Touch();
    }

    partial void OnPriceChangePreviousChanged(double value) => Touch();
    partial void OnPriceChangeNewChanged(double value) => Touch();
    partial void OnPriceChangeSatisfiedChanged(double value) => Touch();
    partial void OnPriceChangeReasonChanged(string value) => Touch();

    /// <summary>
    /// Later code reads Participants, Claims and Stages by index, so a stored case with fewer than
    /// two participants, no claims or no stages is thrown away and replaced by a new empty case.
    /// </summary>
    private void EnsureMinimalStructure()
    {
        if (_case.Participants.Count < 2
            || _case.Claims.Count == 0
            || _case.Stages.Count == 0)
        {
            _case = DistributionCaseFactory.Empty();
        }
    }

    /// <summary>
    /// Copies the model into the bindable properties. Every setter runs under _loading, so no
    /// handler writes back mid-load. The finally block clears the flag even when reading the model
    /// throws.
    /// </summary>
    private void LoadFromCase()
    {
        _loading = true;
        try
        {
            // Unknown or Apk court systems map to index 0.
            CourtSystemIndex = _case.CourtSystem switch
            {
                CourtSystem.Gpk => 1,
                CourtSystem.Other => 2,
                CourtSystem.Kas => 3,
                _ => 0
            };

            // defs[0] is read without a check, so the case must already hold at least one
            // participant with a defendant or respondent role.
            var claimant = GetClaimant();
            var defs = GetDefendants();
            ClaimantName = claimant.Name;
            DefendantName = defs[0].Name;
            HasSecondDefendant = defs.Count > 1;
            if (defs.Count > 1)
            {
                Defendant2Name = defs[1].Name;
                // A stored share of 0 or less is shown as 50.
                Defendant1Share = defs[0].OwnershipShare > 0 ? defs[0].OwnershipShare : 50;
                Defendant2Share = defs[1].OwnershipShare > 0 ? defs[1].OwnershipShare : 50;
            }

            // Prefers the first rule with a mode other than the equal split. It falls back to the
            // first rule's mode, then to the equal split when there are no rules.
            var mode = _case.AllocationRules.FirstOrDefault(r => r.MultiDebtorDistributionMode != MultiDebtorDistributionMode.Equal)
                       ?.MultiDebtorDistributionMode
                       ?? _case.AllocationRules.FirstOrDefault()?.MultiDebtorDistributionMode
                       ?? MultiDebtorDistributionMode.Equal;
            MultiDebtorModeIndex = mode switch
            {
                MultiDebtorDistributionMode.ByOwnershipShare => 1,
                MultiDebtorDistributionMode.Solidary => 2,
                _ => 0
            };

            // A stored amount of 0 or less is shown as 100000. Because _loading is set,
            // OnClaimAmountChanged does not recompute the duty at this point.
            var claim = OriginalClaim();
            ClaimSubject = claim.Subject;
            ClaimAmount = claim.AmountClaimed > 0 ? claim.AmountClaimed : 100000;
            SatisfiedAmount = claim.AmountSatisfied;
            IsMonetary = claim.IsMonetary;
            ResultStatusIndex = StatusToIndex(claim.ResultStatus);

            // Only the first counterclaim is shown. SyncCounterclaim later edits that same first
            // one.
            var counter = _case.Claims.FirstOrDefault(c => c.ClaimType == ClaimType.Counterclaim);
            HasCounterclaim = counter != null;
            if (counter != null)
            {
                CounterclaimSubject = counter.Subject;
                CounterclaimAmount = counter.AmountClaimed;
                CounterclaimSatisfied = counter.AmountSatisfied;
                CounterclaimResultIndex = StatusToIndex(counter.ResultStatus);
            }

            // The first-instance duty is found by type and stage alone. The privilege flag is set
            // when the expense is Exempted or when its metadata records a privilege.
            var firstStageId = FirstInstanceStageId();
            var duty = _case.Expenses.FirstOrDefault(e => e.ExpenseType == ExpenseType.StateDuty && e.StageId == firstStageId);
            if (duty != null)
            {
                StateDutyAmount = duty.DistributableAmount;
                IsDutyPrivilege = duty.PaymentStatus == PaymentStatus.Exempted
                    || (_case.StateDutyExpenses.FirstOrDefault(d => d.ExpenseId == duty.Id)?.DutyPrivilegeApplied ?? false);
                BudgetDutyAmount = _case.StateDutyExpenses.FirstOrDefault(d => d.ExpenseId == duty.Id)?.BudgetRecoveryAmount ?? 0;
            }
            else
            {
                // With no stored first-instance duty, the amount is taken from the fee calculator
                // for the loaded claim amount.
                SyncDutyFromCalculator();
            }

            // Runs after the first-instance fields are set, because the higher-instance mirrors
            // fall back to SatisfiedAmount and ResultStatusIndex.
            LoadHigherInstancesFromCase();
            RefreshExtraExpenseList();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// The inverse of IndexToStatus for the five listed statuses. Any other status is shown as
    /// index 4 and becomes Pending when written back.
    /// </summary>
    private static int StatusToIndex(ClaimResultStatus status) => status switch
    {
        ClaimResultStatus.SatisfiedFully => 0,
        ClaimResultStatus.SatisfiedPartially => 1,
        ClaimResultStatus.Rejected => 2,
        ClaimResultStatus.LeftWithoutConsideration => 3,
        _ => 4
    };

    private static ClaimResultStatus IndexToStatus(int index) => index switch
    {
        0 => ClaimResultStatus.SatisfiedFully,
        1 => ClaimResultStatus.SatisfiedPartially,
        2 => ClaimResultStatus.Rejected,
        3 => ClaimResultStatus.LeftWithoutConsideration,
        _ => ClaimResultStatus.Pending
    };

    /// <summary>
    /// Index 1 is by ownership share, 2 is solidary, and anything else is the equal split.
    /// </summary>
    private MultiDebtorDistributionMode CurrentMultiMode() => MultiDebtorModeIndex switch
    {
        1 => MultiDebtorDistributionMode.ByOwnershipShare,
        2 => MultiDebtorDistributionMode.Solidary,
        _ => MultiDebtorDistributionMode.Equal
    };

    /// <summary>
    /// The first claimant or applicant. If there is none, it falls back to the first participant of
    /// any role.
    /// </summary>
    private Participant GetClaimant()
        => _case.Participants.FirstOrDefault(p => p.Role is ParticipantRole.Claimant or ParticipantRole.Applicant)
           ?? _case.Participants[0];

    /// <summary>
    /// Participants with a defendant or complaint-respondent role, in list order. Index 0 is
    /// treated as the main defendant everywhere in this class.
    /// </summary>
    private List<Participant> GetDefendants()
        => _case.Participants.Where(p => p.Role is ParticipantRole.Defendant or ParticipantRole.RespondentToComplaint).ToList();

    /// <summary>
    /// Prefers the original claim on the first-instance stage. Next it takes any original claim,
    /// and finally the first claim of any type, which requires Claims to be non-empty.
    /// </summary>
    private Claim OriginalClaim()
    {
        var firstStageId = FirstInstanceStageId();
        return _case.Claims.FirstOrDefault(c => c.ClaimType == ClaimType.OriginalClaim && c.StageId == firstStageId)
               ?? _case.Claims.FirstOrDefault(c => c.ClaimType == ClaimType.OriginalClaim)
               ?? _case.Claims[0];
    }

    /// <summary>
    /// Any court index other than 1 (Gpk) is priced as an arbitrazh court. The request always uses
    /// the first instance and an individual law type, with the current ClaimAmount as the claim
    /// price.
    /// </summary>
    private void SyncDutyFromCalculator()
    {
        var courtType = CourtSystemIndex == 1 ? CourtType.CommonJurisdiction : CourtType.Arbitrazh;
        var result = AppServices.Calculator.Calculate(new FeeRequest(
            AppServices.Settings.FeeMode, courtType, InstanceType.First, false, false,
            LawType.Individual, ClaimAmount, false));
        StateDutyAmount = result.Amount;
    }

    /// <summary>
    /// Writes every form property back into _case. The steps run in a fixed order: participants
    /// first, because claims, duty and complaints use their ids. Then the original claim,
    /// counterclaim, duty and price change, then appeal before cassation, because the cassation
    /// stage takes the appeal as its parent. The multi-debtor mode is applied last, so it also
    /// reaches rules created in this pass.
    /// </summary>
    private void SyncToCase()
    {
        _case.CourtSystem = CourtSystemIndex switch
        {
            1 => CourtSystem.Gpk,
            2 => CourtSystem.Other,
            3 => CourtSystem.Kas,
            _ => CourtSystem.Apk
        };

        // Here the first stage is taken by position, while the helpers look up the FirstInstance
        // stage by type.
        var firstStageId = _case.Stages[0].Id;
        // New defendant roles go into the defendant side group, or into the last side group when
        // none is marked as the defendant side.
        var sideGroupId = _case.SideGroups.FirstOrDefault(g => g.SideType == SideType.DefendantSide)?.Id ?? _case.SideGroups.Last().Id;

        var claimantParty = GetClaimant();
        claimantParty.Name = string.IsNullOrWhiteSpace(ClaimantName) ? "Истец" : ClaimantName.Trim();
        claimantParty.Role = ParticipantRole.Claimant;

        var defs = GetDefendants();
        // Adds a main defendant when the case has none, so defs[0] below is always valid.
        if (defs.Count == 0)
        {
            var d = new Participant { Name = "Ответчик", Role = ParticipantRole.Defendant };
            _case.Participants.Add(d);
            defs.Add(d);
        }
        defs[0].Name = string.IsNullOrWhiteSpace(DefendantName) ? "Ответчик" : DefendantName.Trim();
        defs[0].Role = ParticipantRole.Defendant;
        defs[0].OwnershipShare = Defendant1Share;

        // Adds a second defendant with a role entry on the first stage, or updates the existing
        // one. When the option is off, every defendant after the first is removed together with
        // all of its stage roles.
        if (HasSecondDefendant)
        {
            if (defs.Count < 2)
            {
                var d2 = new Participant
                {
                    Name = string.IsNullOrWhiteSpace(Defendant2Name) ? "Ответчик 2" : Defendant2Name.Trim(),
                    Role = ParticipantRole.Defendant,
                    OwnershipShare = Defendant2Share
                };
                _case.Participants.Add(d2);
                _case.ParticipantRoles.Add(new ParticipantRoleInStage
                {
                    ParticipantId = d2.Id,
                    StageId = firstStageId,
                    Role = ParticipantRole.Defendant,
                    SideGroupId = sideGroupId
                });
                defs.Add(d2);
            }
            else
            {
                defs[1].Name = string.IsNullOrWhiteSpace(Defendant2Name) ? "Ответчик 2" : Defendant2Name.Trim();
                defs[1].OwnershipShare = Defendant2Share;
            }
        }
        else if (defs.Count > 1)
        {
            var extraIds = defs.Skip(1).Select(d => d.Id).ToHashSet();
            _case.Participants.RemoveAll(p => extraIds.Contains(p.Id));
            _case.ParticipantRoles.RemoveAll(r => extraIds.Contains(r.ParticipantId));
            defs = new List<Participant> { defs[0] };
        }

        // The respondents of the original claim are rebuilt from the defendants that remain after
        // the changes above.
        var defendantIds = defs.Select(d => d.Id).ToList();
        var claim = OriginalClaim();
        claim.Subject = string.IsNullOrWhiteSpace(ClaimSubject) ? "Первоначальный иск" : ClaimSubject.Trim();
        claim.IsMonetary = IsMonetary;
        claim.AmountClaimed = ClaimAmount;
        claim.AmountSatisfied = SatisfiedAmount;
        claim.ClaimantParticipantId = claimantParty.Id;
        claim.RespondentParticipantIds = defendantIds;
        claim.StageId = firstStageId;
        claim.ResultStatus = IndexToStatus(ResultStatusIndex);
        // Full satisfaction with no satisfied amount takes the whole claim. For example, status 0,
        // claim 100000 and satisfied 0 give AmountSatisfied 100000 in the model, while the
        // SatisfiedAmount property stays 0. Rejected always forces 0.
        if (claim.ResultStatus == ClaimResultStatus.SatisfiedFully && SatisfiedAmount <= 0 && ClaimAmount > 0)
            claim.AmountSatisfied = ClaimAmount;
        if (claim.ResultStatus == ClaimResultStatus.Rejected)
            claim.AmountSatisfied = 0;

        // The counterclaim runs between the main defendant as claimant and the main claimant as
        // respondent.
        SyncCounterclaim(claimantParty.Id, defs[0].Id, firstStageId);
        SyncStateDuty(claimantParty, claim);

        SyncPriceChange(claim);

        // Each complaint stage is passed its own set of properties, so appeal and cassation share
        // one create, update or delete routine.
        SyncComplaintStage(
            HasAppeal,
            StageType.Appeal,
            ClaimType.AppealComplaint,
            DutyBasis.Appeal,
            AppealFilerIndex,
            AppealEffectIndex,
            AppealDutyAmount,
            AppealMirrorSatisfied,
            AppealMirrorResultIndex,
            InstanceType.Appeal,
            "Апелляционная жалоба");

        SyncComplaintStage(
            HasCassation,
            StageType.Cassation,
            ClaimType.CassationComplaint,
            DutyBasis.Cassation,
            CassationFilerIndex,
            CassationEffectIndex,
            CassationDutyAmount,
            CassationMirrorSatisfied,
            CassationMirrorResultIndex,
            InstanceType.Cassation,
            "Кассационная жалоба");

        // Overwrites the mode on every allocation rule in the case, duty rules included, with the
        // single mode chosen in the form.
        ApplyMultiDebtorModeToRules();
    }

    /// <summary>
    /// When the counterclaim is off, it deletes every counterclaim, its linked expenses and their
    /// rules. When it is on, it creates or updates only the first counterclaim.
    /// </summary>
    private void SyncCounterclaim(Guid claimantId, Guid firstDefendantId, Guid stageId)
    {
        var counters = _case.Claims.Where(c => c.ClaimType == ClaimType.Counterclaim).ToList();
        if (!HasCounterclaim)
        {
            foreach (var c in counters)
            {
                var relatedExpenseIds = _case.Expenses.Where(e => e.RelatedClaimId == c.Id).Select(e => e.Id).ToHashSet();
                _case.Expenses.RemoveAll(e => relatedExpenseIds.Contains(e.Id));
                _case.AllocationRules.RemoveAll(r => r.ExpenseId is { } id && relatedExpenseIds.Contains(id));
            }
            _case.Claims.RemoveAll(c => c.ClaimType == ClaimType.Counterclaim);
            return;
        }

        var counterModel = counters.FirstOrDefault() ?? new Claim { ClaimType = ClaimType.Counterclaim, StageId = stageId };
        if (counters.Count == 0) _case.Claims.Add(counterModel);

        counterModel.StageId = stageId;
        counterModel.ClaimantParticipantId = firstDefendantId;
        counterModel.RespondentParticipantIds = new List<Guid> { claimantId };
        counterModel.Subject = string.IsNullOrWhiteSpace(CounterclaimSubject) ? "Встречный иск" : CounterclaimSubject.Trim();
        // A counterclaim is always stored as monetary. Its status rules mirror the original claim:
        // fully satisfied with 0 satisfied takes the claimed amount, and rejected sets 0.
        counterModel.IsMonetary = true;
        counterModel.AmountClaimed = CounterclaimAmount;
        counterModel.AmountSatisfied = CounterclaimSatisfied;
        counterModel.ResultStatus = IndexToStatus(CounterclaimResultIndex);
        if (counterModel.ResultStatus == ClaimResultStatus.SatisfiedFully && CounterclaimSatisfied <= 0 && CounterclaimAmount > 0)
            counterModel.AmountSatisfied = CounterclaimAmount;
        if (counterModel.ResultStatus == ClaimResultStatus.Rejected)
            counterModel.AmountSatisfied = 0;
    }

    /// <summary>
    /// Finds or creates the first-instance duty expense for the given claim, together with its duty
    /// metadata and allocation rule, and fills all three from the duty fields.
    /// </summary>
    private void SyncStateDuty(Participant claimant, Claim claim)
    {
        var firstStageId = FirstInstanceStageId();
        // A duty with no linked claim also matches. It is then taken over for this claim by
        // setting RelatedClaimId below.
        var duty = _case.Expenses.FirstOrDefault(e => e.ExpenseType == ExpenseType.StateDuty
            && e.StageId == firstStageId
            && (e.RelatedClaimId == claim.Id || e.RelatedClaimId == null));

        if (duty == null)
        {
            duty = new Expense
            {
                StageId = firstStageId,
                RelatedClaimId = claim.Id,
                ExpenseType = ExpenseType.StateDuty,
                IncurredByParticipantId = claimant.Id,
                PaidByParticipantId = claimant.Id,
                PaymentRecipientType = PaymentRecipientType.Budget
            };
            // A new duty goes at the head of the expense list, and its metadata and rule are
            // created with it.
            _case.Expenses.Insert(0, duty);
            _case.StateDutyExpenses.Add(new StateDutyExpense { ExpenseId = duty.Id });
            _case.AllocationRules.Add(new AllocationRule
            {
                ExpenseId = duty.Id,
                RuleType = AllocationRuleType.FinalCaseResult,
                CreditorSelectionMode = CreditorSelectionMode.IncurredBy
            });
        }

        duty.StageId = firstStageId;
        duty.RelatedClaimId = claim.Id;
        duty.IncurredByParticipantId = claimant.Id;
        duty.PaidByParticipantId = claimant.Id;
        // Under a privilege nothing was paid (AmountPaid 0, status Exempted), but the full amount
        // is still distributed. For example, a duty of 3000 with the privilege on gives paid 0, to
        // distribute 3000 and confirmed 3000.
        duty.AmountPaid = IsDutyPrivilege ? 0 : StateDutyAmount;
        duty.AmountToDistribute = StateDutyAmount;
        duty.AmountConfirmed = StateDutyAmount;
        duty.PaymentStatus = IsDutyPrivilege ? PaymentStatus.Exempted : PaymentStatus.Paid;
        duty.PaymentRecipientType = PaymentRecipientType.Budget;

        // Finds or creates the metadata and rule separately from the expense, so a stored duty
        // that lacks either gets one added here.
        var meta = _case.StateDutyExpenses.FirstOrDefault(d => d.ExpenseId == duty.Id);
        if (meta == null)
        {
            meta = new StateDutyExpense { ExpenseId = duty.Id };
        }
        if (!_case.StateDutyExpenses.Contains(meta)) _case.StateDutyExpenses.Add(meta);

        meta.CalculatedAmount = StateDutyAmount;
        meta.ActuallyPaidAmount = IsDutyPrivilege ? 0 : StateDutyAmount;
        meta.DutyPrivilegeApplied = IsDutyPrivilege;
        // The budget recovery amount and the privilege holder are set only under a privilege.
        // Otherwise they are cleared to 0 and null.
        meta.BudgetRecoveryAmount = IsDutyPrivilege ? BudgetDutyAmount : 0;
        meta.PrivilegeHolderParticipantId = IsDutyPrivilege ? claimant.Id : null;

        var rule = _case.AllocationRules.FirstOrDefault(r => r.ExpenseId == duty.Id);
        if (rule == null)
        {
            rule = new AllocationRule { ExpenseId = duty.Id };
        }
        if (!_case.AllocationRules.Contains(rule)) _case.AllocationRules.Add(rule);

        // A privileged duty is recovered into the budget at the court's discretion. A paid duty
        // goes back to the claimant according to the final case result.
        if (IsDutyPrivilege)
        {
            rule.RuleType = AllocationRuleType.JudicialDiscretion;
            rule.CreditorSelectionMode = CreditorSelectionMode.Budget;
        }
        else
        {
            rule.RuleType = AllocationRuleType.FinalCaseResult;
            rule.CreditorSelectionMode = CreditorSelectionMode.IncurredBy;
        }
    }

    private void ApplyMultiDebtorModeToRules()
    {
        var mode = CurrentMultiMode();
        foreach (var rule in _case.AllocationRules)
        {
            rule.MultiDebtorDistributionMode = mode;
        }
    }

    /// <summary>
    /// Lists all expenses other than state duties. Entries linked to a counterclaim get a
    /// counterclaim marker, and the amount shown is the expense's distributable amount.
    /// </summary>
    private void RefreshExtraExpenseList()
    {
        ExtraExpenses.Clear();
        foreach (var e in _case.Expenses.Where(e => e.ExpenseType != ExpenseType.StateDuty))
        {
            var onCounter = e.RelatedClaimId is { } cid && _case.Claims.FirstOrDefault(c => c.Id == cid)?.ClaimType == ClaimType.Counterclaim;
            ExtraExpenses.Add($"{DistributionDisplayNames.ExpenseType(e.ExpenseType)}{(onCounter ? " (встречный)" : "")}: {MoneyFormatter.FormatRub(e.DistributableAmount)}");
        }
    }

    /// <summary>
    /// The full cycle: write the form into the model, compute the payments, validate, rebuild the
    /// rows and summary, refresh the expense list, and save. Every edit goes through here, so the
    /// saved case always matches what was last computed.
    /// </summary>
    private void Recalculate()
    {
        SyncToCase();
        var results = DistributionCalculator.Calculate(_case);
        var issues = DistributionCalculator.Validate(_case, results);

        Results.Clear();
        // Rows are grouped by allocation basis, with the largest amount first within each basis.
        foreach (var r in results.OrderBy(x => x.AllocationBasis).ThenByDescending(x => x.Amount))
        {
            var fromName = NameOf(r.FromParticipantId) ?? "—";
            var toName = r.ToBudget ? "бюджет" : (NameOf(r.ToParticipantId) ?? "—");
            Results.Add(new ResultRow(
                fromName,
                toName,
                MoneyFormatter.FormatRub(r.Amount),
                r.AllocationBasis,
                r.IsSolidary ? "солидарно" : "",
                r.Formula));
        }

        // Solidary rows for the same expense describe one debt owed jointly, so each expense
        // counts once at its largest row. For example, non-solidary rows of 1000 plus two solidary
        // rows of 3000 on one expense give a total of 4000.
        var total = results.Where(r => !r.IsSolidary).Sum(r => r.Amount)
                    + results.Where(r => r.IsSolidary).GroupBy(r => r.ExpenseId).Sum(g => g.Max(x => x.Amount));
        Summary = Results.Count == 0
            ? "Нет сумм к распределению — проверьте результат иска и расходы."
            : $"Строк: {Results.Count}, к взысканию: {MoneyFormatter.FormatRub(total)}";

        // Errors are always listed. Warnings are listed unless their message contains one of the
        // two excluded phrases. Other severities are hidden.
        var errors = issues.Where(i => i.Severity == ValidationSeverity.Error
            || (i.Severity == ValidationSeverity.Warning
                && !i.Message.Contains("матрица пуста", StringComparison.OrdinalIgnoreCase)
                && !i.Message.Contains("не определяется", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        ValidationText = errors.Count == 0 ? "" : string.Join(Environment.NewLine, errors.Select(i => "• " + i.Message));
        RefreshExtraExpenseList();

        // A failed save does not undo the calculation. The message is added to any validation text
        // already present.
        try
        {
            _storage.Save(_case);
        }
        catch (Exception ex)
        {
            ValidationText = string.IsNullOrEmpty(ValidationText)
                ? "• Не удалось сохранить дело: " + ex.Message
                : ValidationText + Environment.NewLine + "• Не удалось сохранить дело: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns null for a null id or an unknown participant, and callers then show a dash.
    /// </summary>
    private string? NameOf(Guid? id)
    {
        if (id == null) return null;
        return _case.Participants.FirstOrDefault(p => p.Id == id)?.Name;
    }

    /// <summary>
    /// Sets the status to fully satisfied and the satisfied amount to the full claim. Each setter
    /// recalculates on its own when its value changes.
    /// </summary>
    [RelayCommand]
    private void SatisfyAll()
    {
        ResultStatusIndex = 0;
        SatisfiedAmount = ClaimAmount;
    }

    [RelayCommand]
    private void RejectAll()
    {
        ResultStatusIndex = 2;
        SatisfiedAmount = 0;
    }

    /// <summary>
    /// Adds a cost of the chosen kind to the original claim. SyncToCase runs first, so the claim
    /// and claimant reflect the current form. A budget cost has no paying participant, is payable
    /// to the budget and uses a judicial-discretion rule. Any other cost is paid by the claimant
    /// and split in proportion to the satisfied claims.
    /// </summary>
    [RelayCommand]
    private void AddExtraExpense()
    {
        if (ExtraExpenseAmount <= 0) return;
        SyncToCase();
        var claimant = GetClaimant();
        var claim = OriginalClaim();
        var type = ExtraExpenseKindIndex switch
        {
            0 => ExpenseType.Representative,
            1 => ExpenseType.Expert,
            2 => ExpenseType.Postal,
            3 => ExpenseType.Notary,
            _ => ExpenseType.Other
        };

        var expense = new Expense
        {
            StageId = _case.Stages[0].Id,
            RelatedClaimId = claim.Id,
            ExpenseType = type,
            ExpenseSubtype = DistributionDisplayNames.ExpenseType(type),
            IncurredByParticipantId = ExtraFromBudget ? null : claimant.Id,
            PaidByParticipantId = ExtraFromBudget ? null : claimant.Id,
            PaymentRecipientType = ExtraFromBudget ? PaymentRecipientType.Budget : PaymentRecipientType.Other,
            PaymentStatus = ExtraFromBudget ? PaymentStatus.PayableToBudget : PaymentStatus.Paid,
            AmountPaid = ExtraExpenseAmount,
            AmountConfirmed = ExtraExpenseAmount,
            AmountAcceptedByCourt = ExtraExpenseAmount,
            AmountToDistribute = ExtraExpenseAmount
        };
        _case.Expenses.Add(expense);
        _case.AllocationRules.Add(new AllocationRule
        {
            ExpenseId = expense.Id,
            RuleType = ExtraFromBudget ? AllocationRuleType.JudicialDiscretion : AllocationRuleType.ProportionalToSatisfiedClaims,
            CreditorSelectionMode = ExtraFromBudget ? CreditorSelectionMode.Budget : CreditorSelectionMode.IncurredBy,
            MultiDebtorDistributionMode = CurrentMultiMode()
        });

        // ExtraExpenseAmount has no change handler, so resetting it does not recalculate. The
        // explicit Recalculate below does that.
        ExtraExpenseAmount = 0;
        Recalculate();
    }

    /// <summary>
    /// Adds a representative cost paid by the main defendant to the first counterclaim, split in
    /// proportion to the satisfied claims. It does nothing when there is no counterclaim or the
    /// amount is 0 or less.
    /// </summary>
    [RelayCommand]
    private void AddCounterclaimExpense()
    {
        if (!HasCounterclaim || ExtraExpenseAmount <= 0) return;
        SyncToCase();
        var counter = _case.Claims.FirstOrDefault(c => c.ClaimType == ClaimType.Counterclaim);
        if (counter == null) return;

        var defendants = GetDefendants();
        var payer = defendants[0];
        var expense = new Expense
        {
            StageId = _case.Stages[0].Id,
            RelatedClaimId = counter.Id,
            ExpenseType = ExpenseType.Representative,
            ExpenseSubtype = "Издержки по встречному иску",
            IncurredByParticipantId = payer.Id,
            PaidByParticipantId = payer.Id,
            PaymentStatus = PaymentStatus.Paid,
            AmountPaid = ExtraExpenseAmount,
            AmountConfirmed = ExtraExpenseAmount,
            AmountAcceptedByCourt = ExtraExpenseAmount,
            AmountToDistribute = ExtraExpenseAmount
        };
        _case.Expenses.Add(expense);
        _case.AllocationRules.Add(new AllocationRule
        {
            ExpenseId = expense.Id,
            RuleType = AllocationRuleType.ProportionalToSatisfiedClaims,
            CreditorSelectionMode = CreditorSelectionMode.IncurredBy,
            MultiDebtorDistributionMode = CurrentMultiMode()
        });

        ExtraExpenseAmount = 0;
        Recalculate();
    }

    /// <summary>
    /// Deletes every expense except state duties, counterclaim costs included. Rules with no
    /// expense id are kept.
    /// </summary>
    [RelayCommand]
    private void ClearExtraExpenses()
    {
        _case.Expenses.RemoveAll(e => e.ExpenseType != ExpenseType.StateDuty);

        // удаляем правила, указывающие на удалённые расходы
        var remainingIds = _case.Expenses.Select(e => e.Id).ToHashSet();
        _case.AllocationRules.RemoveAll(r => r.ExpenseId is { } id && !remainingIds.Contains(id));

        ExtraExpenses.Clear();
        Recalculate();
    }

    /// <summary>
    /// Clears storage and starts from an empty case. The duty is then recomputed outside _loading.
    /// Its handler recalculates only if the value changes, so the final Recalculate makes sure the
    /// case is written and saved either way.
    /// </summary>
    [RelayCommand]
    private void ResetCase()
    {
        _storage.Reset();
        _case = DistributionCaseFactory.Empty();
        LoadFromCase();
        SyncDutyFromCalculator();
        Recalculate();
    }

    /// <summary>
    /// Copies each result row as one line: payer → recipient, then amount and basis, separated by
    /// tabs.
    /// </summary>
    [RelayCommand]
    private void CopyResults()
    {
        var text = string.Join(Environment.NewLine, Results.Select(r => $"{r.From} → {r.To}\t{r.Amount}\t{r.Basis}"));
        ClipboardHelper.CopyText(text);
    }

    /// <summary>
    /// Uses the first FirstInstance stage, or the first stage of any type when there is none. It
    /// requires Stages to be non-empty.
    /// </summary>
    private Guid FirstInstanceStageId()
        => _case.Stages.FirstOrDefault(s => s.StageType == StageType.FirstInstance)?.Id ?? _case.Stages[0].Id;

    /// <summary>
    /// Asks the fee calculator for the complaint fee at the given instance, with a claim price of
    /// 0. The court type follows the same rule as SyncDutyFromCalculator.
    /// </summary>
    private double ComputeComplaintFee(InstanceType instance)
    {
        var courtType = CourtSystemIndex == 1 ? CourtType.CommonJurisdiction : CourtType.Arbitrazh;
        var result = AppServices.Calculator.Calculate(new FeeRequest(
            AppServices.Settings.FeeMode, courtType, instance, false, false,
            LawType.Individual, 0, false));
        return result.Amount;
    }

    /// <summary>
    /// Loads the appeal, the cassation and the last price change from the model. It runs inside
    /// LoadFromCase, so its setters do not recalculate. Appeal is read before cassation because the
    /// cassation fallbacks use HasAppeal and the appeal mirror values.
    /// </summary>
    private void LoadHigherInstancesFromCase()
    {
        var appeal = _case.Stages.FirstOrDefault(s => s.StageType == StageType.Appeal);
        HasAppeal = appeal != null;
        if (appeal != null)
        {
            AppealEffectIndex = EffectToIndex(appeal.EffectOnPreviousResult);
            var appellate = _case.Claims.FirstOrDefault(c => c.StageId == appeal.Id && c.ClaimType == ClaimType.AppealComplaint);
            // The filer index is 1 only when the complaint was filed by the claimant. Any other
            // filer is shown as the defendant (0), and without a complaint the current index stays
            // as it is.
            if (appellate?.ClaimantParticipantId is { } filerId)
            {
                var claimant = GetClaimant();
                AppealFilerIndex = filerId == claimant.Id ? 1 : 0;
            }
            var appealDuty = _case.Expenses.FirstOrDefault(e => e.ExpenseType == ExpenseType.StateDuty && e.StageId == appeal.Id);
            // With no duty expense on the stage, the calculated fee is shown instead.
            AppealDutyAmount = appealDuty?.DistributableAmount ?? ComputeComplaintFee(InstanceType.Appeal);

            // With no mirrored original claim on the stage, the first-instance result is shown as
            // the starting value.
            var mirror = _case.Claims.FirstOrDefault(c => c.StageId == appeal.Id && c.ClaimType == ClaimType.OriginalClaim);
            if (mirror != null)
            {
                AppealMirrorSatisfied = mirror.AmountSatisfied;
                AppealMirrorResultIndex = StatusToIndex(mirror.ResultStatus);
            }
            else
            {
                AppealMirrorSatisfied = SatisfiedAmount;
                AppealMirrorResultIndex = ResultStatusIndex;
            }
        }

        var cassation = _case.Stages.FirstOrDefault(s => s.StageType == StageType.Cassation);
        HasCassation = cassation != null;
        if (cassation != null)
        {
            CassationEffectIndex = EffectToIndex(cassation.EffectOnPreviousResult);
            var cassational = _case.Claims.FirstOrDefault(c => c.StageId == cassation.Id && c.ClaimType == ClaimType.CassationComplaint);
            if (cassational?.ClaimantParticipantId is { } filerId)
            {
                var claimant = GetClaimant();
                CassationFilerIndex = filerId == claimant.Id ? 1 : 0;
            }
            var cassationDuty = _case.Expenses.FirstOrDefault(e => e.ExpenseType == ExpenseType.StateDuty && e.StageId == cassation.Id);
            CassationDutyAmount = cassationDuty?.DistributableAmount ?? ComputeComplaintFee(InstanceType.Cassation);

            var mirror = _case.Claims.FirstOrDefault(c => c.StageId == cassation.Id && c.ClaimType == ClaimType.OriginalClaim);
            if (mirror != null)
            {
                CassationMirrorSatisfied = mirror.AmountSatisfied;
                CassationMirrorResultIndex = StatusToIndex(mirror.ResultStatus);
            }
            else
            {
                // Without its own mirror, the cassation starts from the appeal's result. It uses
                // the appeal satisfied amount when that is positive, and the appeal status
                // whenever an appeal exists.
                CassationMirrorSatisfied = AppealMirrorSatisfied > 0 ? AppealMirrorSatisfied : SatisfiedAmount;
                CassationMirrorResultIndex = HasAppeal ? AppealMirrorResultIndex : ResultStatusIndex;
            }
        }

        // подгружаем изменение цены иска
        var priceChange = _case.ClaimPriceChanges.LastOrDefault();
        // Only the last price change in the model is shown and edited.
        HasPriceChange = priceChange != null;
        if (priceChange != null)
        {
            PriceChangePrevious = priceChange.PreviousAmount;
            PriceChangeNew = priceChange.NewAmount;
            PriceChangeSatisfied = priceChange.AmountSatisfied;
            PriceChangeReason = string.IsNullOrWhiteSpace(priceChange.Reason)
                ? "Уточнение исковых требований"
                : priceChange.Reason;
        }
    }

    /// <summary>
    /// Unknown effects are shown as index 0, no change.
    /// </summary>
    private static int EffectToIndex(EffectOnPreviousResult effect) => effect switch
    {
        EffectOnPreviousResult.Changed => 1,
        EffectOnPreviousResult.CancelledWithNewDecision => 2,
        _ => 0
    };

    private static EffectOnPreviousResult IndexToEffect(int index) => index switch
    {
        1 => EffectOnPreviousResult.Changed,
        2 => EffectOnPreviousResult.CancelledWithNewDecision,
        _ => EffectOnPreviousResult.NoChange
    };

    /// <summary>
    /// A complaint left without change counts as a rejected stage. A changed or cancelled decision
    /// takes its stage result from the new outcome of the claim; for example, Changed with
    /// SatisfiedPartially gives PartiallySatisfied. Statuses with no match give Pending, and any
    /// effect outside the three gives Other.
    /// </summary>
    private static StageResult EffectToStageResult(EffectOnPreviousResult effect, ClaimResultStatus mirrorStatus) => effect switch
    {
        EffectOnPreviousResult.NoChange => StageResult.Rejected,
        EffectOnPreviousResult.Changed => mirrorStatus switch
        {
            ClaimResultStatus.SatisfiedFully => StageResult.Satisfied,
            ClaimResultStatus.SatisfiedPartially => StageResult.PartiallySatisfied,
            ClaimResultStatus.Rejected => StageResult.Rejected,
            _ => StageResult.Pending
        },
        EffectOnPreviousResult.CancelledWithNewDecision => mirrorStatus switch
        {
            ClaimResultStatus.SatisfiedFully => StageResult.Satisfied,
            ClaimResultStatus.SatisfiedPartially => StageResult.PartiallySatisfied,
            ClaimResultStatus.Rejected => StageResult.Rejected,
            _ => StageResult.Pending
        },
        _ => StageResult.Other
    };

    /// <summary>
    /// Синхронизирует в <see cref="_case"/> данные об изменении цены иска (существующий <see cref="ClaimPriceChange"/>).
    /// </summary>
    private void SyncPriceChange(Claim claim)
    {
        // When price change is off, the whole list of price changes is cleared, not only the last
        // entry.
        if (!HasPriceChange)
        {
            _case.ClaimPriceChanges.Clear();
            return;
        }

        // Reuses the last entry, or creates one and adds it when the list is empty. For example,
        // previous 100000, new 150000 and satisfied 90000 are written to that entry, tied to the
        // original claim's id and stage.
        var entry = _case.ClaimPriceChanges.LastOrDefault();
        if (entry == null)
        {
            entry = new ClaimPriceChange { ClaimId = claim.Id, StageId = claim.StageId };
        }

        if (_case.ClaimPriceChanges.Count == 0)
            _case.ClaimPriceChanges.Add(entry);
        else
            entry = _case.ClaimPriceChanges[^1];

        entry.ClaimId = claim.Id;
        entry.StageId = claim.StageId;
        entry.PreviousAmount = PriceChangePrevious;
        entry.NewAmount = PriceChangeNew;
        entry.AmountSatisfied = PriceChangeSatisfied;
        entry.Reason = string.IsNullOrWhiteSpace(PriceChangeReason)
            ? "Уточнение исковых требований"
            : PriceChangeReason.Trim();
    }

    /// <summary>
    /// Creates, updates or deletes one complaint stage of the given type. The stage holds a
    /// complaint claim, a duty with its metadata and rule, and mirrored copies of the original
    /// claim.
    /// </summary>
    private void SyncComplaintStage(
        bool hasStage,
        StageType stageType,
        ClaimType claimType,
        DutyBasis dutyBasis,
        int filerIndex,
        int effectIndex,
        double dutyAmount,
        double mirrorSatisfied,
        int mirrorResultIndex,
        InstanceType instance,
        string subject)
    {
        var stages = _case.Stages.Where(s => s.StageType == stageType).ToList();
        // When the option is off, every stage of this type is removed with all of its claims,
        // expenses and roles.
        if (!hasStage)
        {
            foreach (var s in stages)
            {
                RemoveStageCascade(s.Id);
            }
            return;
        }

        // A cassation is attached to the last appeal stage when one exists, otherwise to the first
        // instance. An appeal is always attached to the first instance.
        var firstStageId = FirstInstanceStageId();
        var parentStageId = stageType == StageType.Cassation
            ? _case.Stages.LastOrDefault(s => s.StageType == StageType.Appeal)?.Id ?? firstStageId
            : firstStageId;

        var stage = stages.FirstOrDefault();
        if (stage == null)
        {
            stage = new ProceedingStage
            {
                StageType = stageType,
                ParentStageId = parentStageId,
                Result = StageResult.Rejected,
                EffectOnPreviousResult = EffectOnPreviousResult.NoChange
            };
            // The Core applies stages in list order, so a new appeal goes before an existing cassation.
            var cassationIndex = _case.Stages.FindIndex(s => s.StageType == StageType.Cassation);
            _case.Stages.Insert(stageType == StageType.Appeal && cassationIndex >= 0 ? cassationIndex : _case.Stages.Count, stage);
            // A new stage gets a copy of each participant's role and side group from its parent
            // stage.
            CopyRolesToStage(stage.Id, parentStageId);
        }
        // The parent is set again on every pass, so a cassation is re-attached when an appeal is
        // added or removed.
        stage.ParentStageId = parentStageId;

        var effect = IndexToEffect(effectIndex);
        var mirrorStatus = IndexToStatus(mirrorResultIndex);
        stage.EffectOnPreviousResult = effect;
        stage.Result = EffectToStageResult(effect, mirrorStatus);

        // The filer is the claimant for index 1 and the main defendant otherwise. The respondent
        // is always the other of those two.
        var claimant = GetClaimant();
        var defendants = GetDefendants();
        var filer = filerIndex == 1 ? claimant.Id : defendants[0].Id;
        var respondent = filer == claimant.Id ? defendants[0].Id : claimant.Id;

        var complaint = _case.Claims.FirstOrDefault(c => c.StageId == stage.Id && c.ClaimType == claimType);
        if (complaint == null)
        {
            complaint = new Claim
            {
                StageId = stage.Id,
                ClaimType = claimType,
                IsMonetary = false,
                Subject = subject
            };
            _case.Claims.Add(complaint);
        }
        complaint.StageId = stage.Id;
        complaint.ClaimantParticipantId = filer;
        complaint.RespondentParticipantIds = new List<Guid> { respondent };
        complaint.Subject = subject;
        complaint.IsMonetary = false;
        // The complaint is Rejected when the decision was left unchanged and SatisfiedFully
        // otherwise. SatisfiedPartially is never set here.
        complaint.ResultStatus = effect == EffectOnPreviousResult.NoChange
            ? ClaimResultStatus.Rejected
            : ClaimResultStatus.SatisfiedFully;

        // The complaint's result is set just above, so the duty rule can depend on whether the
        // complaint succeeded.
        EnsureComplaintDuty(stage.Id, complaint.Id, filer, dutyBasis, dutyAmount, instance, complaint.ResultStatus);
        // Mirrors exist only while the decision is changed or cancelled. They carry the new
        // outcome of the original claim at this stage.
        SyncMirrors(stage, effect, mirrorSatisfied, mirrorStatus);
    }

    /// <summary>
    /// Finds the stage's state duty by type and stage, or creates it. The filer is the one who
    /// incurred and paid it, and it is always marked as paid.
    /// </summary>
    private void EnsureComplaintDuty(Guid stageId, Guid complaintId, Guid filerId, DutyBasis dutyBasis,
        double dutyAmount, InstanceType instance, ClaimResultStatus complaintResult)
    {
        // An amount of 0 or less is replaced by the calculated fee for this instance.
        var amount = dutyAmount > 0 ? dutyAmount : ComputeComplaintFee(instance);

        var duty = _case.Expenses.FirstOrDefault(e => e.ExpenseType == ExpenseType.StateDuty && e.StageId == stageId);
        if (duty == null)
        {
            duty = new Expense
            {
                StageId = stageId,
                RelatedClaimId = complaintId,
                ExpenseType = ExpenseType.StateDuty,
                ExpenseSubtype = dutyBasis == DutyBasis.Cassation ? "Госпошлина за кассационную жалобу" : "Госпошлина за апелляционную жалобу",
                PaymentRecipientType = PaymentRecipientType.Budget
            };
            _case.Expenses.Add(duty);
            _case.StateDutyExpenses.Add(new StateDutyExpense { ExpenseId = duty.Id, DutyBasis = dutyBasis });
            _case.AllocationRules.Add(new AllocationRule
            {
                ExpenseId = duty.Id,
                RuleType = AllocationRuleType.ProportionalToSatisfiedClaims,
                CreditorSelectionMode = CreditorSelectionMode.IncurredBy
            });
        }

        duty.StageId = stageId;
        duty.RelatedClaimId = complaintId;
        duty.IncurredByParticipantId = filerId;
        duty.PaidByParticipantId = filerId;
        duty.AmountPaid = amount;
        duty.AmountToDistribute = amount;
        duty.AmountConfirmed = amount;
        duty.PaymentStatus = PaymentStatus.Paid;
        duty.PaymentRecipientType = PaymentRecipientType.Budget;

        // The metadata and rule are found or created separately, so a duty that lacks either gets
        // one added.
        var meta = _case.StateDutyExpenses.FirstOrDefault(d => d.ExpenseId == duty.Id);
        if (meta == null)
        {
            meta = new StateDutyExpense { ExpenseId = duty.Id };
        }
        if (!_case.StateDutyExpenses.Contains(meta)) _case.StateDutyExpenses.Add(meta);

        meta.DutyBasis = dutyBasis;
        meta.CalculatedAmount = amount;
        meta.ActuallyPaidAmount = amount;

        var rule = _case.AllocationRules.FirstOrDefault(r => r.ExpenseId == duty.Id);
        if (rule == null) rule = new AllocationRule { ExpenseId = duty.Id };
        if (!_case.AllocationRules.Contains(rule)) _case.AllocationRules.Add(rule);

        // A satisfied complaint's duty follows the final case result. A rejected one is split in
        // proportion to the satisfied claims.
        bool complaintSatisfied = complaintResult is ClaimResultStatus.SatisfiedFully or ClaimResultStatus.SatisfiedPartially;
        rule.RuleType = complaintSatisfied
            ? AllocationRuleType.FinalCaseResult
            : AllocationRuleType.ProportionalToSatisfiedClaims;
        rule.CreditorSelectionMode = CreditorSelectionMode.IncurredBy;
    }

    /// <summary>
    /// With no change or cancellation, the mirrors on this stage are deleted. Otherwise they are
    /// created from the first-instance original claims, or the existing ones are updated.
    /// </summary>
    private void SyncMirrors(ProceedingStage stage, EffectOnPreviousResult effect, double mirrorSatisfied, ClaimResultStatus mirrorStatus)
    {
        var mirrors = _case.Claims.Where(c => c.StageId == stage.Id && c.ClaimType == ClaimType.OriginalClaim).ToList();
        bool overturn = effect is EffectOnPreviousResult.Changed or EffectOnPreviousResult.CancelledWithNewDecision;

        if (!overturn)
        {
            var mirrorIds = mirrors.Select(m => m.Id).ToHashSet();
            _case.Claims.RemoveAll(c => mirrorIds.Contains(c.Id));
            return;
        }

        var firstStageId = FirstInstanceStageId();
        var originals = _case.Claims.Where(c => c.StageId == firstStageId && c.ClaimType == ClaimType.OriginalClaim).ToList();

        // New mirrors copy the parties, subject and claimed amount of each first-instance original
        // claim, and take the entered satisfied amount and status as they are. The
        // full-satisfaction and rejection corrections apply when existing mirrors are updated.
        if (mirrors.Count == 0)
        {
            foreach (var orig in originals)
            {
                _case.Claims.Add(new Claim
                {
                    StageId = stage.Id,
                    ClaimType = ClaimType.OriginalClaim,
                    ClaimantParticipantId = orig.ClaimantParticipantId,
                    RespondentParticipantIds = orig.RespondentParticipantIds.ToList(),
                    Subject = orig.Subject,
                    IsMonetary = orig.IsMonetary,
                    AmountClaimed = orig.AmountClaimed,
                    AmountSatisfied = mirrorSatisfied,
                    ResultStatus = mirrorStatus
                });
            }
            return;
        }

        // The corrections match the main claim: fully satisfied with 0 takes the claimed amount,
        // and rejected sets 0.
        foreach (var m in mirrors)
        {
            m.AmountSatisfied = mirrorSatisfied;
            m.ResultStatus = mirrorStatus;
            if (m.ResultStatus == ClaimResultStatus.SatisfiedFully && mirrorSatisfied <= 0 && m.AmountClaimed > 0)
                m.AmountSatisfied = m.AmountClaimed;
            if (m.ResultStatus == ClaimResultStatus.Rejected)
                m.AmountSatisfied = 0;
        }
    }

    /// <summary>
    /// Skips participants that already have a role on the target stage. Without a role on the
    /// source stage, a participant gets its own role and no side group.
    /// </summary>
    private void CopyRolesToStage(Guid stageId, Guid? sourceStageId)
    {
        foreach (var participant in _case.Participants)
        {
            if (_case.ParticipantRoles.Any(r => r.StageId == stageId && r.ParticipantId == participant.Id)) continue;
            var source = _case.ParticipantRoles.FirstOrDefault(r => r.ParticipantId == participant.Id && r.StageId == sourceStageId);
            _case.ParticipantRoles.Add(new ParticipantRoleInStage
            {
                ParticipantId = participant.Id,
                StageId = stageId,
                Role = source?.Role ?? participant.Role,
                SideGroupId = source?.SideGroupId
            });
        }
    }

    /// <summary>
    /// Removes the stage's claims and every expense that is on the stage or linked to one of those
    /// claims, along with their duty metadata and allocation rules. It then removes the stage's
    /// roles and the stage itself.
    /// </summary>
    private void RemoveStageCascade(Guid stageId)
    {
        var claimIds = _case.Claims.Where(c => c.StageId == stageId).Select(c => c.Id).ToHashSet();
        // The expense ids are collected before anything is removed, so the metadata and rule
        // deletions can still find them.
        var expenseIds = _case.Expenses.Where(e => e.StageId == stageId || (e.RelatedClaimId is { } rid && claimIds.Contains(rid))).Select(e => e.Id).ToHashSet();
        _case.Expenses.RemoveAll(e => expenseIds.Contains(e.Id));
        _case.StateDutyExpenses.RemoveAll(d => expenseIds.Contains(d.ExpenseId));
        _case.AllocationRules.RemoveAll(r => r.ExpenseId is { } id && expenseIds.Contains(id));
        _case.Claims.RemoveAll(c => c.StageId == stageId);
        _case.ParticipantRoles.RemoveAll(r => r.StageId == stageId);
        _case.Stages.RemoveAll(s => s.Id == stageId);
    }
}
