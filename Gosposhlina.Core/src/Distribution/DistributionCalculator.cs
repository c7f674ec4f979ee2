/*
 * Divides a court case's legal costs between its participants and checks the case for errors that
 * would make that division unusable. Calculate first rejects any case with an invalid number. It
 * then lets PrepareCase build a working copy with claim price changes applied, appeal copies
 * folded back onto first-instance claims, and higher-stage effects applied. For each expense it
 * resolves a rule, the creditors, the debtors and an amount, and splits that amount to the cent.
 * State duty adjustments and manual results are appended, and opposite debts between the same two
 * participants are offset into single rows. Validate runs the same rule, creditor and debtor
 * resolution on the case as given and compares the produced rows with each expense's distributable
 * amount.
 */
namespace Gosposhlina.Core.Distribution;

/// <summary>
/// Свободный расчётный слой распределения.
/// </summary>
public static class DistributionCalculator
{
    /// <summary>
    /// Применяет к требованиям изменения цены иска и результаты
    /// вышестоящих стадий. Метод возвращает копию дела, поэтому удобно проверить,
    /// как меняется картина после апелляции или кассации.
    /// </summary>
    public static DistributionCase PrepareCase(DistributionCase distributionCase)
    {
        // The copy holds new stage and claim objects, so the status, amount and effect changes
        // below never reach the caller's case. Expenses, rules and every other list are the
        // caller's own objects and are only read here.
        DistributionCase prepared = CloneCase(distributionCase);
        // Price changes are applied to every claim, appeal copies included, before copies are
        // matched to their sources, so both sides of a match already carry their latest price.
        for (int claimIndex = 0; claimIndex < prepared.Claims.Count; claimIndex++)
        {
            Guid claimId = prepared.Claims[claimIndex].Id;
            // LastOrDefault makes the last change in list order win and ignores earlier ones for
            // the same claim, so the list has to be kept in the order the changes happened.
            ClaimPriceChange? latestChange = prepared.ClaimPriceChanges.LastOrDefault(c => c.ClaimId == claimId);
            if (latestChange != null)
            {
                // A NewAmount of zero keeps the claimed amount, while the satisfied amount is
                // always overwritten. Example: a claim of 100000 with a change of NewAmount 0 and
                // AmountSatisfied 30000 ends as claimed 100000, satisfied 30000.
                if (latestChange.NewAmount > 0d)
                    prepared.Claims[claimIndex].AmountClaimed = latestChange.NewAmount;
                prepared.Claims[claimIndex].AmountSatisfied = latestChange.AmountSatisfied;
            }
        }

        // Copies are only collected here and removed after the loop, so lookups in later
        // iterations still see the full claim list.
        HashSet<Guid> mirrorIdsToRemove = [];
        // The first FirstInstance stage in list order is the only source stage. Without one the id
        // is null, no claim's stage matches it, and every copy is dropped without moving its
        // result.
        Guid? firstInstanceId = prepared.Stages.FirstOrDefault(s => s.StageType == StageType.FirstInstance)?.Id;
        for (int index = 0; index < prepared.Stages.Count; index++)
        {
            ProceedingStage stage = prepared.Stages[index];
            // Copies are original-type claims stored on the upper stage itself. A parented
            // Terminated or LeftWithoutConsideration stage with no copies passes the check below
            // with an empty list, so it simply keeps its effect.
            List<Claim> mirrors = prepared.Claims.Where(c => c.StageId == stage.Id && c.ClaimType == ClaimType.OriginalClaim).ToList();
            // Only stages that have an explicit parent and that terminated the case, left it
            // without consideration or carry copies of the original claims go through the copy
            // replacement. All other stages keep their effect for ApplyStageEffects.
            if (!stage.ParentStageId.HasValue || stage.EffectOnPreviousResult is
                    not (EffectOnPreviousResult.Terminated or EffectOnPreviousResult.LeftWithoutConsideration)
                && mirrors.Count == 0)
                continue;

            // Жалоба также может создать видимое требование-копию первой инстанции.
            // Его нужно заменить исходным требованием, чтобы жалобное требование и
            // копия не менялись статус два раза по разным правилам.
            bool resultMoved = false;
            foreach (Claim mirror in mirrors)
            {
                mirrorIdsToRemove.Add(mirror.Id);
                // The source claim is matched by claimant and subject text at the first instance.
                // If no source is found, the copy is still removed and the stage keeps its effect.
                int sourceIndex = prepared.Claims.FindIndex(c =>
                    c.StageId == firstInstanceId && c.ClaimType == ClaimType.OriginalClaim
                    && c.ClaimantParticipantId == mirror.ClaimantParticipantId && c.Subject == mirror.Subject);
                // FindIndex takes the first match. When two first-instance claims share claimant
                // and subject text, only the first one receives the copy's result; the subject is
                // compared with ordinal, case-sensitive string equality.
                if (sourceIndex >= 0)
                {
                    // One moved copy is enough to set the whole stage to NoChange below, even if
                    // other copies on the same stage found no source.
                    resultMoved = true;
                    // The copy's status, all five amounts and its success settings replace the
                    // source's, so the copy's claimed amount wins over the source's own latest
                    // price.
                    Claim source = prepared.Claims[sourceIndex];
                    source.ResultStatus = mirror.ResultStatus;
                    source.AmountClaimed = mirror.AmountClaimed;
                    source.AmountSatisfied = mirror.AmountSatisfied;
                    source.AmountRejected = mirror.AmountRejected;
                    source.AmountTerminated = mirror.AmountTerminated;
                    source.AmountLeftWithoutConsideration = mirror.AmountLeftWithoutConsideration;
                    source.SuccessCalculationMode = mirror.SuccessCalculationMode;
                    source.ManualSuccessPercent = mirror.ManualSuccessPercent;
                }
            }

            // Результат копий уже перенесён на исходные требования, поэтому стадия
            // больше не меняет достигнутый результат. Без перенесённой копии (например,
            // прекращение производства) стадия сохраняет своё действие.
            if (resultMoved)
                stage.EffectOnPreviousResult = EffectOnPreviousResult.NoChange;
        }
        // Copies leave the prepared case before stage effects run and before RelatedClaims is
        // consulted, so an expense whose RelatedClaimId names a copy finds no claim during
        // Calculate.
        if (mirrorIdsToRemove.Count > 0)
            prepared.Claims.RemoveAll(c => mirrorIdsToRemove.Contains(c.Id));

        // Stage effects run last so that stages just set to NoChange are skipped and do not change
        // the claims that received a copy's result a second time.
        return ApplyStageEffects(prepared);
    }

    /// <summary>
    /// Строит распределение расходов по подготовленному делу. Если в деле есть
    /// некорректные числовые значения, возвращает пустой список.
    /// </summary>
    public static List<AllocationResult> Calculate(DistributionCase distributionCase)
    {
        // A single invalid number anywhere yields an empty list rather than partial rows.
        // NumericIssues is lazy, so Any stops at the first problem; Validate reports the details.
        if (NumericIssues(distributionCase).Any())
            return new();
        // Everything below reads the prepared copy, so claim statuses already include price
        // changes and higher-stage effects.
        DistributionCase preparedCase = PrepareCase(distributionCase);
        List<AllocationResult> results = new();
        foreach (Expense expense in preparedCase.Expenses)
        {
            // The duty block is matched by ExpenseId and only the first match is used, here and in
            // ShouldPayToBudget.
            StateDutyExpense? duty = preparedCase.StateDutyExpenses.FirstOrDefault(d => d.ExpenseId == expense.Id);
            // An expense with nothing to distribute is skipped, except state duty whose block has
            // a positive budget recovery amount; that amount is used further down. With no block
            // the lifted comparison is false.
            if (expense.DistributableAmount <= 0 && !(expense.ExpenseType == ExpenseType.StateDuty
                    && duty?.BudgetRecoveryAmount > 0))
                continue;
            // Any default rule that Rule builds is used for this expense only and is not added to
            // the case.
            AllocationRule rule = Rule(expense, preparedCase);
            // For exempt or privileged duty without a recovery amount, exactly one of the first
            // two checks holds. If all related claims were rejected, nothing is owed. Otherwise
            // the court's amount has to come from a manual budget row, which Validate demands.
            // LeaveOnIncurredBy never produces rows.
            if (RequiresExplicitBudgetDuty(expense, preparedCase) || ExemptDutyWithoutRecovery(expense, preparedCase)
                || rule.RuleType == AllocationRuleType.LeaveOnIncurredBy)
                continue;
            List<Guid> creditors = Creditors(expense, rule, preparedCase);
            List<Guid> debtors = Debtors(expense, rule, preparedCase);
            // AmountToAllocate already scales the expense by claim success, so this can be smaller
            // than DistributableAmount or zero.
            double amount = AmountToAllocate(expense, rule, preparedCase);
            if (expense.ExpenseType == ExpenseType.StateDuty && ShouldPayToBudget(expense, rule, preparedCase))
            {
                // Privileged debtors, and ids that match no participant, owe no budget duty.
                // Example: debtors A (privileged) and B, a computed amount of 3000 and a recovery
                // amount of 1200 leave B alone owing 1200.
                debtors = debtors.Where(id => preparedCase.Participants.Any(p => p.Id == id && !p.HasStateDutyPrivilege)).ToList();
                // The recovery amount from the duty block replaces the computed amount outright,
                // even when the rule produced zero.
                if (duty?.BudgetRecoveryAmount > 0)
                    amount = duty.BudgetRecoveryAmount;
            }
            // With no amount or no remaining debtors the expense produces no rows; Validate's
            // creditor and debtor warnings point at these cases.
            if (amount <= 0 || debtors.Count == 0)
                continue;
            if (ShouldPayToBudget(expense, rule, preparedCase))
            {
                // Budget rows have no creditor, so the whole amount is split only once among the
                // debtors.
                results.AddRange(BuildResults(amount, expense, rule, debtors, null, true, preparedCase));
                continue;
            }
            // The amount is first split equally between creditors in whole cents, then each
            // creditor's share is split among all debtors. Example: 100.01 for two creditors gives
            // 50.01 to the first and 50.00 to the second. With no creditors the loop is empty and
            // nothing is recovered.
            double[] creditorShares = MoneyShares(amount, Enumerable.Repeat(1d, creditors.Count).ToArray());
            for (int i = 0; i < creditors.Count; i++)
                results.AddRange(BuildResults(creditorShares[i], expense, rule, debtors, creditors[i], false, preparedCase));
        }

        // Adjustment rows are marked ManualOverride, so Netted keeps them unchanged instead of
        // offsetting them.
        results.AddRange(StateDutyAdjustmentResults(preparedCase));
        // Manual results also pass through Netted. Rows marked ManualOverride or ToBudget are kept
        // as they are, and other non-solidary ones are offset together with the computed rows.
        results.AddRange(preparedCase.ManualResults);
        return Netted(results);
    }

    /// <summary>
    /// Проверяет структуру дела и найденные расчётом строки. Ошибки показывают,
    /// что расчёт использовать нельзя: нет обязательных связей или есть некорректные
    /// числовые значения. Предупреждения требуют проверки, но не блокируют расчёт.
    /// </summary>
    public static List<ValidationIssue> Validate(DistributionCase distributionCase, IReadOnlyList<AllocationResult> results)
    {
        // Numeric problems come first and are all errors. The checks below run on the case as
        // given, not on a prepared copy.
        List<ValidationIssue> issues = NumericIssues(distributionCase).ToList();
        // Missing participants or stages are errors, missing claims are a warning, and missing
        // expenses are only information, since such a case just has nothing to divide.
        if (distributionCase.Participants.Count == 0)
            issues.Add(Issue(ValidationSeverity.Error, ValidationEntityType.Case, null,
                "Не добавлены участники дела.", "Добавьте хотя бы истца и ответчика."));
        if (distributionCase.Stages.Count == 0)
            issues.Add(Issue(ValidationSeverity.Error, ValidationEntityType.Stage, null,
                "Не добавлены процессуальные стадии.", "Создайте стадию первой инстанции или иную нужную стадию."));
        if (distributionCase.Claims.Count == 0)
            issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.Claim, null,
                "Не добавлены требования.", "Добавьте первоначальный иск, встречный иск или заявление."));
        if (distributionCase.Expenses.Count == 0)
            issues.Add(Issue(ValidationSeverity.Info, ValidationEntityType.Expense, null,
                "Расходы пока не добавлены.", "Добавьте госпошлину, расходы на представителя, экспертизу или иной судебный расход."));

        foreach (Claim claim in distributionCase.Claims)
        {
            // A claim without a claimant adds nobody to the claimant lists used to pick debtors
            // and success shares.
            if (!claim.ClaimantParticipantId.HasValue)
                issues.Add(Issue(ValidationSeverity.Error, ValidationEntityType.Claim, claim.Id,
                    "У требования не указан заявитель.", "Выберите участника, который заявил требование."));
            if (claim.RespondentParticipantIds.Count == 0)
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.Claim, claim.Id,
                    "У требования не указаны ответчики.", "Выберите участников, к которым предъявлено требование."));
            // With no claimed amount, SuccessPercent cannot form the amount ratio for this claim
            // and uses ManualSuccessPercent instead.
            if (claim.IsMonetary && claim.ResultStatus == ClaimResultStatus.SatisfiedPartially
                    && claim.SuccessCalculationMode == SuccessCalculationMode.ByAmount
                    && claim.AmountClaimed <= 0)
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.Claim, claim.Id,
                    "Частичное удовлетворение указано без суммы заявленных требований.",
                    "Заполните заявленную и удовлетворённую суммы либо выберите ручной процент успеха."));
            // Unless the mode is Manual, SuccessPercent counts a partially satisfied non-monetary
            // claim as full success (1).
            if (!claim.IsMonetary && claim.ResultStatus == ClaimResultStatus.SatisfiedPartially
                    && claim.SuccessCalculationMode == SuccessCalculationMode.ByAmount)
                issues.Add(Issue(ValidationSeverity.Info, ValidationEntityType.Claim, claim.Id,
                    "Частично удовлетворено неимущественное требование.",
                    "Для неимущественных требований пропорция по сумме не применяется автоматически; при необходимости задайте ручной процент."));
        }

        foreach (Expense expense in distributionCase.Expenses)
        {
            if (!expense.StageId.HasValue)
                issues.Add(Issue(ValidationSeverity.Error, ValidationEntityType.Expense, expense.Id,
                    "Расход не связан со стадией.", "Укажите процессуальную стадию расхода."));
            // An expense paid to the court may leave the party empty; ShouldPayToBudget then sends
            // it to the budget.
            if (!expense.IncurredByParticipantId.HasValue && expense.PaymentRecipientType != PaymentRecipientType.Court)
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.Expense, expense.Id,
                    "Не указана сторона дела для расхода (поле «За чей счёт по делу»).",
                    "Выберите участника дела, к которому относится расход, либо отметьте бюджетный расход."));
            // This is the same exception as in Calculate: zero-amount state duty is accepted when
            // its block carries a positive budget recovery amount.
            if (expense.DistributableAmount <= 0
                && (expense.ExpenseType != ExpenseType.StateDuty
                    || !distributionCase.StateDutyExpenses.Any(d => d.ExpenseId == expense.Id && d.BudgetRecoveryAmount > 0)))
                issues.Add(Issue(ValidationSeverity.Error, ValidationEntityType.Expense, expense.Id,
                    "У расхода нет суммы к распределению.", "Заполните сумму к распределению, принятую судом, подтверждённую или оплаченную сумму."));
            // A zero confirmed or accepted amount counts as not filled in, so each comparison runs
            // only when its limit is positive.
            if (expense.AmountConfirmed > 0 && expense.AmountToDistribute > expense.AmountConfirmed)
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.Expense, expense.Id,
                    "Сумма к распределению больше подтверждённой суммы.", "Проверьте документы и сумму, признанную судом."));
            if (expense.AmountAcceptedByCourt > 0 && expense.AmountToDistribute > expense.AmountAcceptedByCourt)
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.Expense, expense.Id,
                    "Сумма к распределению больше суммы, признанной судом.", "Распределяйте сумму, которую суд признал разумной."));
            // Only rules whose ExpenseId points at this expense count here. An expense linked only
            // through AllocationRuleId still gets the warning, and Rule supplies a default when
            // neither link exists.
            if (distributionCase.AllocationRules.All(r => r.ExpenseId != expense.Id))
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.AllocationRule, expense.Id,
                    "Для расхода не указано правило распределения.", "Будет применено правило по умолчанию; лучше выбрать правило явно."));

            // Rules, creditors and debtors are resolved against unprepared claims, so statuses
            // here do not yet include price changes or stage effects.
            AllocationRule rule = Rule(expense, distributionCase);
            if (expense.DistributableAmount > 0 && Creditors(expense, rule, distributionCase).Count == 0
                && !ShouldPayToBudget(expense, rule, distributionCase))
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.AllocationRule, expense.Id,
                    "По расходу не определяется получатель взыскания.", "Укажите, кто оплатил/понёс расход, либо выберите получателя в правиле."));
            // A LeaveOnIncurredBy rule keeps the cost where it fell and needs no debtor.
            if (expense.DistributableAmount > 0 && Debtors(expense, rule, distributionCase).Count == 0
                && rule.RuleType != AllocationRuleType.LeaveOnIncurredBy)
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.AllocationRule, expense.Id,
                    "По расходу не определяется должник.", "Проверьте требование, ответчиков или выберите должников вручную в правиле."));
            // Фактический плательщик может отличаться от стороны дела; предупреждение
            // выводится, если получателем в правиле выбран фактический плательщик.
            if (expense.PaidByParticipantId is Guid paidBy && expense.IncurredByParticipantId is Guid incurredBy
                    && paidBy != incurredBy && rule.CreditorSelectionMode == CreditorSelectionMode.ActualPayer)
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.AllocationRule, expense.Id,
                    "Фактический плательщик не совпадает со стороной дела, а получатель в правиле — фактический плательщик.",
                    "Обычно возмещение взыскивается в пользу стороны дела (поле «За чей счёт по делу»). Если так и нужно — переключите получателя в правиле на «Понёсший расход»."));
        }

        foreach (Expense expense in distributionCase.Expenses.Where(e => e.ExpenseType == ExpenseType.StateDuty))
        {
            // Calculate skips such duty altogether, so only a positive ToBudget manual result for
            // the same expense satisfies this check.
            if (RequiresExplicitBudgetDuty(expense, distributionCase)
                && !distributionCase.ManualResults.Any(r => r.ExpenseId == expense.Id && r.ToBudget && r.Amount > 0))
                issues.Add(Issue(ValidationSeverity.Error, ValidationEntityType.StateDuty, expense.Id,
                    "Для истца с льготой сумма госпошлины к взысканию в бюджет требует отдельного определения.",
                    "Укажите установленную судом сумму взыскания в бюджет. Пошлину с полной цены иска нельзя автоматически распределять как оплаченную."));
            StateDutyExpense? duty = distributionCase.StateDutyExpenses.FirstOrDefault(d => d.ExpenseId == expense.Id);
            if (duty is null)
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.StateDuty, expense.Id,
                    "Для госпошлины не заполнен отдельный блок.", "Добавьте параметры госпошлины: расчёт, оплату, зачёт, возврат или льготу."));
            // Exempt or privileged duty is expected to show up as a budget row, computed or
            // manual, in the supplied results.
            if (expense.PaymentStatus == PaymentStatus.Exempted || duty?.DutyPrivilegeApplied == true)
            {
                if (!results.Any(r => r.ExpenseId == expense.Id && r.ToBudget))
                    issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.StateDuty, expense.Id,
                        "Есть льгота по госпошлине, но нет взыскания в бюджет.", "Проверьте правило распределения и бюджетного получателя."));
            }
        }

        foreach (StateDutyAdjustment adjustment in distributionCase.StateDutyAdjustments)
        {
            // StateDutyAdjustmentResults also drops adjustments without a positive amount.
            if (adjustment.Amount <= 0)
                issues.Add(Issue(ValidationSeverity.Error, ValidationEntityType.StateDuty, adjustment.Id,
                    "Операция по госпошлине указана без суммы.", "Заполните сумму возврата, зачёта или довзыскания."));
            if (adjustment.AdjustmentType is AdjustmentType.Refund or AdjustmentType.PartialRefund)
            {
                // Without a recipient, StateDutyAdjustmentResults produces no row for the refund.
                if (!adjustment.ToParticipantId.HasValue)
                    issues.Add(Issue(ValidationSeverity.Error, ValidationEntityType.StateDuty, adjustment.Id,
                        "Возврат госпошлины указан без получателя.", "Выберите участника, которому возвращается сумма."));
            }
            if (adjustment.AdjustmentType is AdjustmentType.AdditionalRecovery or AdjustmentType.BudgetRecovery)
            {
                // Likewise, a recovery without a debtor produces no row.
                if (!adjustment.FromParticipantId.HasValue)
                    issues.Add(Issue(ValidationSeverity.Error, ValidationEntityType.StateDuty, adjustment.Id,
                        "Довзыскание госпошлины указано без должника.", "Выберите участника, с которого взыскивается сумма."));
            }
            // An offset without a participant also produces no row, yet this is only a warning.
            if (adjustment.AdjustmentType == AdjustmentType.Offset && !adjustment.ToParticipantId.HasValue)
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.StateDuty, adjustment.Id,
                    "Зачёт госпошлины указан без участника.", "Выберите участника, которому засчитывается ранее уплаченная госпошлина."));
        }

        foreach (ProceedingStage stage in distributionCase.Stages.Where(s => s.EffectOnPreviousResult != EffectOnPreviousResult.NoChange))
        {
            // The range test relies on the declaration order of StageType from Appeal to
            // Supervision. AffectedStageIds attaches such a stage to the first first-instance
            // stage, so the warning is raised when there are none or several.
            if (!stage.ParentStageId.HasValue
                && stage.StageType is >= StageType.Appeal and <= StageType.Supervision)
            {
                // Автосвязь работает только в простом деле с одной стадией первой
                // инстанции. В делах с несколькими исками ошибочная привязка опаснее,
                // поэтому выводится предупреждение.
                if (distributionCase.Stages.Count(s => s.StageType == StageType.FirstInstance) != 1)
                    issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.Stage, stage.Id,
                        "Вышестоящая стадия влияет на предыдущий акт, но связанная стадия не указана.",
                        "Укажите родительскую стадию, чтобы расчёт понял, какие требования пересчитать."));
            }
        }

        foreach (AllocationRule rule in distributionCase.AllocationRules)
        {
            // An empty manual debtor list makes Debtors return nothing, so the expense produces no
            // rows.
            if (rule.DebtorSelectionMode == DebtorSelectionMode.SelectedParticipants && rule.SelectedDebtorIds.Count == 0)
                issues.Add(Issue(ValidationSeverity.Error, ValidationEntityType.AllocationRule, rule.Id,
                    "В правиле выбран ручной список должников, но список пуст.", "Добавьте должников или измените способ выбора."));
            // An empty creditor list gives no creditor, so the expense produces no rows unless it
            // goes to the budget.
            if (rule.CreditorSelectionMode == CreditorSelectionMode.SelectedParticipant && rule.SelectedCreditorIds.Count == 0)
                issues.Add(Issue(ValidationSeverity.Error, ValidationEntityType.AllocationRule, rule.Id,
                    "В правиле выбран ручной получатель, но он не указан.", "Добавьте получателя или измените способ выбора."));
            // Rule notes are also copied into each row that BuildResults creates.
            if (rule.RuleType == AllocationRuleType.Manual && string.IsNullOrWhiteSpace(rule.Notes))
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.AllocationRule, rule.Id,
                    "Указан ручной расчёт без комментария.", "Добавьте пояснение, почему применяется ручной режим."));
        }

        // Рассчитанные строки нужно сравнить с суммой, которая реально
        // распределялась. Это выявляет случаи, когда дробная округлённая сумма расхода
        // или ошибочная доля вручную превышают сумму, указанную судом.
        Dictionary<Guid, double> distributed = results
            .Where(r => !r.ManualOverride && r.ExpenseId is Guid)
            .GroupBy(r => r.ExpenseId!.Value)
            .Select(g =>
            {
                // Rows without an expense id and ManualOverride rows, such as adjustments, are
                // left out. Netted rows that combine several expenses carry a null expense id and
                // are left out too.
                List<AllocationResult> debtRows = g.ToList();
                double directTotal = debtRows.Where(r => !r.IsSolidary).Sum(r => r.Amount);
                // Each solidary row carries the full amount for its debtor, so only the largest is
                // counted, and only once. Example: solidary rows of 1000 for A and B plus a direct
                // row of 200 total 1200.
                double solidaryMaximum = debtRows.Where(r => r.IsSolidary)
                    .Select(r => r.Amount).DefaultIfEmpty(0).Max();
                return new
                {
                    ExpenseId = g.Key,
                    Total = directTotal + solidaryMaximum
                };
            }).ToDictionary(x => x.ExpenseId, x => x.Total);
        foreach (Expense expense in distributionCase.Expenses.Where(e => e.DistributableAmount > 0))
        {
            // The 0.01 tolerance absorbs cent rounding. Expenses with no rows in the results are
            // not checked here.
            if (distributed.TryGetValue(expense.Id, out double total) && total - expense.DistributableAmount > 0.01)
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.AllocationResult, expense.Id,
                    "Итоговые взыскания больше распределяемого расхода.", "Проверьте солидарность, ручные доли и правило распределения."));
        }
        if (distributionCase.Expenses.Count > 0)
        {
            // This catches the case where every expense was skipped, for example for lack of
            // debtors, amount or creditors.
            if (distributionCase.Expenses.Any(e => e.DistributableAmount > 0) && results.Count == 0)
                issues.Add(Issue(ValidationSeverity.Warning, ValidationEntityType.AllocationResult, null,
                    "Расходы введены, но итоговая матрица пуста.", "Откройте вкладку «Правила» и проверьте должников, получателей и связь расхода с требованием."));
        }
        return issues;
    }

    /// <summary>
    /// Возвращает долю успеха по требованию. Для монетарного требования учитывается
    /// отношение удовлетворённой суммы к заявленной. Для неимущественных требований
    /// используется ручной или бинарный факт.
    /// </summary>
    public static double SuccessPercent(Claim claim) => claim.ResultStatus switch
    {
        ClaimResultStatus.SatisfiedFully or ClaimResultStatus.RespondentAccepted => 1d,
        ClaimResultStatus.Rejected or ClaimResultStatus.Terminated or ClaimResultStatus.LeftWithoutConsideration
            or ClaimResultStatus.Returned or ClaimResultStatus.ClaimantRefused or ClaimResultStatus.Cancelled => 0d,
        ClaimResultStatus.SettlementApproved => claim.IsMonetary && claim.AmountClaimed > 0 && claim.AmountSatisfied > 0
            ? Clamp(claim.AmountSatisfied / claim.AmountClaimed)
            : 0.5d, // Мировое соглашение без сумм считается половинным успехом.
        _ => !claim.IsMonetary && claim.ResultStatus is ClaimResultStatus.SatisfiedPartially or ClaimResultStatus.ChangedByAppeal
            ? claim.SuccessCalculationMode == SuccessCalculationMode.Manual
                ? Clamp(claim.ManualSuccessPercent / 100d)
                : 1d
            : claim.SuccessCalculationMode == SuccessCalculationMode.ByAmount && claim.AmountClaimed > 0
                ? Clamp(claim.AmountSatisfied / claim.AmountClaimed)
                : Clamp(claim.ManualSuccessPercent / 100d)
    };

    /// <summary>
    /// Applies each stage's effect to the claims of the stage it affects. Complaint claims keep
    /// their own status, and stages that PrepareCase set to NoChange are skipped.
    /// </summary>
    private static DistributionCase ApplyStageEffects(DistributionCase distributionCase)
    {
        // This changes the already-cloned claims in place. No second copy is made.
        // Stages are applied in list order, so when two stages point at the same parent, the later
        // one decides the claim status.
        foreach (ProceedingStage stage in distributionCase.Stages.Where(s => s.EffectOnPreviousResult != EffectOnPreviousResult.NoChange))
        {
            HashSet<Guid> affectedStageIds = AffectedStageIds(stage, distributionCase);
            // Stages without a parent that are not upper stages, and upper stages in a case
            // without a first instance, affect nothing.
            if (affectedStageIds.Count == 0)
                continue;

            for (int index = 0; index < distributionCase.Claims.Count; index++)
            {
                Claim claim = distributionCase.Claims[index];
                if (!affectedStageIds.Contains(claim.StageId) || IsComplaint(claim.ClaimType))
                    continue;
                ApplyStageEffect(stage, claim);
            }
        }
        return distributionCase;
    }

    /// <summary>
    /// An explicit parent always wins, whatever its type, and only claims stored on that one stage
    /// change, not claims on stages further down.
    /// </summary>
    private static HashSet<Guid> AffectedStageIds(ProceedingStage stage, DistributionCase distributionCase)
    {
        if (stage.ParentStageId.HasValue)
            return [stage.ParentStageId.Value];

        // Вышестоящая стадия без явной связи относится к первой инстанции дела.
        if (stage.StageType is >= StageType.Appeal and <= StageType.Supervision)
        {
            // As in PrepareCase, the first FirstInstance stage in list order is used.
            Guid? firstInstanceId = distributionCase.Stages.FirstOrDefault(s => s.StageType == StageType.FirstInstance)?.Id;
            if (firstInstanceId.HasValue)
                return [firstInstanceId.Value];
        }

        return [];
    }

    /// <summary>
    /// Turns a stage's effect into a claim status and satisfied amount; for Changed or
    /// CancelledWithNewDecision, the stage's Result decides. A Result value not listed below leaves
    /// the claim untouched.
    /// </summary>
    private static void ApplyStageEffect(ProceedingStage stage, Claim claim)
    {
        switch (stage.EffectOnPreviousResult)
        {
            case EffectOnPreviousResult.NoChange:
                return;
            // The claimed amount is kept; the status alone makes SuccessPercent return 0.
            case EffectOnPreviousResult.Terminated:
                claim.ResultStatus = ClaimResultStatus.Terminated;
                claim.AmountSatisfied = 0d;
                return;
            case EffectOnPreviousResult.LeftWithoutConsideration:
                claim.ResultStatus = ClaimResultStatus.LeftWithoutConsideration;
                claim.AmountSatisfied = 0d;
                return;
            case EffectOnPreviousResult.CancelledAndRemanded:
                // До нового рассмотрения по делу не создаётся завершённый результат
                // по исковому требованию.
                claim.ResultStatus = ClaimResultStatus.Cancelled;
                claim.AmountSatisfied = 0d;
                return;
            case EffectOnPreviousResult.Changed:
            case EffectOnPreviousResult.CancelledWithNewDecision:
            {
                switch (stage.Result)
                {
                    // With no claimed amount only the status changes, and SuccessPercent already
                    // counts that status as 1.
                    case StageResult.Satisfied:
                        claim.ResultStatus = ClaimResultStatus.SatisfiedFully;
                        if (claim.AmountClaimed > 0)
                            claim.AmountSatisfied = claim.AmountClaimed;
                        break;
                    case StageResult.PartiallySatisfied:
                    case StageResult.Changed:
                        claim.ResultStatus = ClaimResultStatus.ChangedByAppeal;
                        // A satisfied amount is derived only when none is set. Example: claimed
                        // 200000, satisfied 0 and a manual percent of 40 give 80000, so
                        // SuccessPercent then yields 0.4.
                        if (claim.AmountClaimed > 0 && claim.AmountSatisfied <= 0 && claim.ManualSuccessPercent > 0)
                            claim.AmountSatisfied = claim.AmountClaimed * Clamp(claim.ManualSuccessPercent / 100d);
                        break;
                    case StageResult.Rejected:
                    case StageResult.Cancelled:
                        claim.ResultStatus = ClaimResultStatus.Rejected;
                        claim.AmountSatisfied = 0d;
                        break;
                    case StageResult.Terminated:
                        claim.ResultStatus = ClaimResultStatus.Terminated;
                        claim.AmountSatisfied = 0d;
                        break;
                    case StageResult.LeftWithoutConsideration:
                        claim.ResultStatus = ClaimResultStatus.LeftWithoutConsideration;
                        claim.AmountSatisfied = 0d;
                        break;
                    // Settlement keeps the amounts, so SuccessPercent uses their ratio when both
                    // are positive and 0.5 otherwise.
                    case StageResult.SettlementApproved:
                        claim.ResultStatus = ClaimResultStatus.SettlementApproved;
                        break;
                    // These results mark the claim as changed but keep its amounts and manual
                    // percent, which then decide its success share.
                    case StageResult.Pending:
                    case StageResult.CancelledAndRemanded:
                    case StageResult.Other:
                        claim.ResultStatus = ClaimResultStatus.ChangedByAppeal;
                        break;
                }
                return;
            }
        }
    }

    /// <summary>
    /// Takes the rule linked by AllocationRuleId, then the first rule whose ExpenseId matches.
    /// Failing both, it builds a budget rule for exempt or budget-payable expenses, or else a rule
    /// that only sets the creditor to the incurring party. A link to a missing rule falls through
    /// to the next step.
    /// </summary>
    private static AllocationRule Rule(Expense expense, DistributionCase distributionCase)
    {
        if (expense.AllocationRuleId is Guid ruleId && distributionCase.AllocationRules.FirstOrDefault(r => r.Id == ruleId) is { } linked)
            return linked;
        if (distributionCase.AllocationRules.FirstOrDefault(r => r.ExpenseId == expense.Id) is { } attached)
            return attached;
        if (expense.PaymentStatus is PaymentStatus.Exempted or PaymentStatus.PayableToBudget)
            return new AllocationRule { ExpenseId = expense.Id, RuleType = AllocationRuleType.ToBudget, CreditorSelectionMode = CreditorSelectionMode.Budget };
        return new AllocationRule { ExpenseId = expense.Id, CreditorSelectionMode = CreditorSelectionMode.IncurredBy };
    }

    private static double AmountToAllocate(Expense expense, AllocationRule rule, DistributionCase distributionCase)
    {
        double amount = expense.DistributableAmount;
        List<Claim> claims = RelatedClaims(expense, distributionCase);
        // With no related claims, success counts as 1.
        double success = SuccessPercent(claims) ?? 1d;
        if (expense.ExpenseType != ExpenseType.StateDuty && claims.Count > 0)
        {
            // Non-duty expenses whose related claims all ended in settlement get nothing under
            // automatic rules; state duty is not covered by this check.
            if (claims.All(c => c.ResultStatus == ClaimResultStatus.SettlementApproved) && IsAutomaticRule(rule.RuleType))
                return 0d;
        }
        // FinalCaseResult and both proportional rules give the incurring party's share through
        // FinalCaseResultShare. Example: 50000 spent by a respondent with success 0.3 gives 35000.
        // ProportionalToRejectedClaims ignores who incurred the cost; LeaveOnIncurredBy and
        // BySettlement give 0; any other rule type keeps the full amount.
        return rule.RuleType switch
        {
            AllocationRuleType.FinalCaseResult => amount * FinalCaseResultShare(expense, claims),
            AllocationRuleType.ProportionalToSatisfiedClaims or AllocationRuleType.ProportionalToRecoveryAgainstEachDefendant =>
                amount * FinalCaseResultShare(expense, claims),
            AllocationRuleType.ProportionalToRejectedClaims => amount * (1 - success),
            AllocationRuleType.LeaveOnIncurredBy or AllocationRuleType.BySettlement => 0d,
            _ => amount
        };
    }

    /// <summary>
    /// Used only by the settlement check, so rule types not listed here keep their full amount
    /// after a settlement.
    /// </summary>
    private static bool IsAutomaticRule(AllocationRuleType ruleType) => ruleType is
        AllocationRuleType.FinalCaseResult or AllocationRuleType.ProportionalToSatisfiedClaims
        or AllocationRuleType.ProportionalToRecoveryAgainstEachDefendant or AllocationRuleType.ProportionalToRejectedClaims
        or AllocationRuleType.LeaveOnIncurredBy;

    /// <summary>
    /// Turns each positive state duty adjustment into a ManualOverride row, which Netted keeps
    /// apart from offsetting.
    /// </summary>
    private static List<AllocationResult> StateDutyAdjustmentResults(DistributionCase distributionCase)
    {
        List<AllocationResult> results = new();
        foreach (StateDutyAdjustment adjustment in distributionCase.StateDutyAdjustments)
        {
            if (adjustment.Amount <= 0)
                continue;
            StateDutyExpense? duty = null;
            // The expense is found through the adjustment's duty block. A missing or broken link
            // leaves ExpenseId, StageId and RelatedClaimId null on the row.
            if (adjustment.RelatedStateDutyExpenseId is Guid dutyId)
                duty = distributionCase.StateDutyExpenses.FirstOrDefault(d => d.Id == dutyId);
            // Операция связывается с расходом через запись о госпошлине:
            // собственного RelatedClaimId у операции нет.
            Expense? relatedExpense = null;
            if (duty is not null)
                relatedExpense = distributionCase.Expenses.FirstOrDefault(e => e.Id == duty.ExpenseId);
            string basis = DistributionDisplayNames.AdjustmentType(adjustment.AdjustmentType);
            // Refunds, overpayments and the offset-like types become rows paid to a participant
            // with no debtor; recoveries become rows from a participant to the budget. Each when
            // clause covers every type in its arm, so a missing participant id gives null and no
            // row, just as an unlisted type does.
            AllocationResult? result = adjustment.AdjustmentType switch
            {
                AdjustmentType.Refund or AdjustmentType.PartialRefund or AdjustmentType.Overpayment when adjustment.ToParticipantId is Guid refundTo =>
                    new AllocationResult
                    {
                        ExpenseId = relatedExpense?.Id,
                        FromParticipantId = null,
                        ToParticipantId = refundTo,
                        ToBudget = false,
                        BudgetRecipientId = adjustment.BudgetRecipientId,
                        Amount = adjustment.Amount,
                        AllocationBasis = basis,
                        StageId = relatedExpense?.StageId,
                        RelatedClaimId = relatedExpense?.RelatedClaimId,
                        Formula = TrimmedNonEmpty(adjustment.Basis) ?? "Операция по госпошлине: " + basis,
                        ManualOverride = true,
                        Notes = adjustment.Notes
                    },
                AdjustmentType.AdditionalRecovery or AdjustmentType.Underpayment or AdjustmentType.BudgetRecovery when adjustment.FromParticipantId is Guid recoveryFrom =>
                    new AllocationResult
                    {
                        ExpenseId = relatedExpense?.Id,
                        FromParticipantId = recoveryFrom,
                        ToParticipantId = null,
                        ToBudget = true,
                        BudgetRecipientId = adjustment.BudgetRecipientId,
                        Amount = adjustment.Amount,
                        AllocationBasis = basis,
                        StageId = relatedExpense?.StageId,
                        RelatedClaimId = relatedExpense?.RelatedClaimId,
                        Formula = TrimmedNonEmpty(adjustment.Basis) ?? "Операция по госпошлине: " + basis,
                        ManualOverride = true,
                        Notes = adjustment.Notes
                    },
                AdjustmentType.Offset or AdjustmentType.ReducedByCourt or AdjustmentType.Exempted or AdjustmentType.Deferred or AdjustmentType.Installment
                    when adjustment.ToParticipantId is Guid participant =>
                    new AllocationResult
                    {
                        ExpenseId = relatedExpense?.Id,
                        FromParticipantId = null,
                        ToParticipantId = participant,
                        ToBudget = false,
                        BudgetRecipientId = adjustment.BudgetRecipientId,
                        Amount = adjustment.Amount,
                        AllocationBasis = basis,
                        StageId = relatedExpense?.StageId,
                        RelatedClaimId = relatedExpense?.RelatedClaimId,
                        Formula = TrimmedNonEmpty(adjustment.Basis) ?? "Учтено при расчёте госпошлины",
                        ManualOverride = true,
                        Notes = adjustment.Notes
                    },
                _ => null
            };
            if (result != null)
                results.Add(result);
        }
        return results;
    }

    /// <summary>
    /// ActualPayer falls back to the incurring party, and IncurredBy falls back to the payer.
    /// Selected and manual modes return a copy of the rule's list, and any other mode, or no party
    /// set, gives no creditor.
    /// </summary>
    private static List<Guid> Creditors(Expense expense, AllocationRule rule, DistributionCase distributionCase) => rule.CreditorSelectionMode switch
    {
        CreditorSelectionMode.ActualPayer when (expense.PaidByParticipantId ?? expense.IncurredByParticipantId) is Guid a => [a],
        CreditorSelectionMode.IncurredBy when (expense.IncurredByParticipantId ?? expense.PaidByParticipantId) is Guid b => [b],
        CreditorSelectionMode.SelectedParticipant or CreditorSelectionMode.Manual => rule.SelectedCreditorIds.ToList(),
        _ => []
    };

    /// <summary>
    /// SelectedSideGroup returns each participant that holds a role in the group, once.
    /// ComplaintApplicant uses the claimant of the claim named by RelatedClaimId, not the claim
    /// scope. Other modes fall through to OppositeParticipants.
    /// </summary>
    private static List<Guid> Debtors(Expense expense, AllocationRule rule, DistributionCase distributionCase) => rule.DebtorSelectionMode switch
    {
        DebtorSelectionMode.SelectedParticipants or DebtorSelectionMode.Manual => rule.SelectedDebtorIds.ToList(),
        DebtorSelectionMode.SelectedSideGroup when rule.SelectedSideGroupId is Guid groupId =>
            Unique(distributionCase.ParticipantRoles.Where(r => r.SideGroupId == groupId).Select(r => r.ParticipantId)),
        DebtorSelectionMode.SelectedSideGroup => [],
        DebtorSelectionMode.ComplaintApplicant when RelatedClaim(expense, distributionCase)?.ClaimantParticipantId is Guid complainant => [complainant],
        DebtorSelectionMode.ComplaintApplicant => [],
        _ => OppositeParticipants(expense, rule, distributionCase)
    };

    /// <summary>
    /// Chooses who pays, based on the party that incurred the cost and how well the related claims
    /// succeeded.
    /// </summary>
    private static List<Guid> OppositeParticipants(Expense expense, AllocationRule rule, DistributionCase distributionCase)
    {
        List<Claim> claims = RelatedClaims(expense, distributionCase);
        // With no related claims, every participant except the incurring party owes. If no
        // incurring party is set, every participant owes.
        if (claims.Count == 0)
            return distributionCase.Participants.Select(p => p.Id).Where(id => id != expense.IncurredByParticipantId).ToList();
        double success = SuccessPercent(claims) ?? 1d;
        Guid? incurredBy = expense.IncurredByParticipantId;
        List<Guid> claimants = Unique(claims.Where(c => c.ClaimantParticipantId.HasValue).Select(c => c.ClaimantParticipantId!.Value));
        List<Guid> respondents = Unique(claims.SelectMany(c => c.RespondentParticipantIds));

        // A claimant's cost is owed by the respondents once there is any success, and a
        // respondent's cost by the claimants unless success is full. An incurring party that is
        // neither falls through.
        if (rule.RuleType == AllocationRuleType.FinalCaseResult)
        {
            if (incurredBy is Guid incurred)
            {
                if (claimants.Contains(incurred)) return success > 0 ? respondents : new List<Guid>();
                if (respondents.Contains(incurred)) return success < 1 ? claimants : new List<Guid>();
            }
        }
        // Under this rule only a respondent's cost is recovered, and it is recovered from the
        // claimants.
        if (rule.RuleType == AllocationRuleType.ProportionalToRejectedClaims)
        {
            if (incurredBy is Guid incurred && respondents.Contains(incurred)) return claimants;
            return new List<Guid>();
        }

        if (incurredBy is Guid incurredId)
        {
            if (claimants.Contains(incurredId)) return success > 0 ? respondents : new List<Guid>();
            if (respondents.Contains(incurredId)) return success < 1 ? claimants : new List<Guid>();
        }
        // ToComplaintApplicant gets here only when the incurring party is neither claimant nor
        // respondent, and then the claimants pay.
        if (rule.RuleType == AllocationRuleType.ToComplaintApplicant) return claimants;
        // As a last resort the majority decides: success of 0.5 or more makes the respondents pay,
        // below that the claimants pay. Example: success 0.5 picks the respondents.
        return success >= 0.5 ? respondents : claimants;
    }

    /// <summary>
    /// Each debtor's row is rounded to cents away from zero. Budget rows name the first participant
    /// marked IsBudgetRecipient, and the formula shows the amount before it was split.
    /// </summary>
    private static List<AllocationResult> BuildResults(double amount, Expense expense, AllocationRule rule, List<Guid> debtorIds, Guid? creditorId, bool toBudget, DistributionCase distributionCase) =>
        Distribute(amount, debtorIds, rule, distributionCase.Participants).Select(allocation => new AllocationResult
        {
            ExpenseId = expense.Id,
            FromParticipantId = allocation.DebtorId,
            ToParticipantId = toBudget ? null : creditorId,
            ToBudget = toBudget,
            BudgetRecipientId = toBudget ? distributionCase.Participants.FirstOrDefault(p => p.IsBudgetRecipient)?.Id : null,
            Amount = Math.Round(allocation.Amount, 2, MidpointRounding.AwayFromZero),
            AllocationBasis = DistributionDisplayNames.ExpenseType(expense.ExpenseType),
            StageId = expense.StageId,
            RelatedClaimId = expense.RelatedClaimId,
            IsSolidary = rule.RuleType == AllocationRuleType.Solidary || rule.MultiDebtorDistributionMode == MultiDebtorDistributionMode.Solidary,
            Formula = Formula(amount, rule, expense),
            Notes = rule.Notes
        }).ToList();

    private static List<(Guid DebtorId, double Amount)> Distribute(double amount, List<Guid> debtorIds, AllocationRule rule, List<Participant> participants)
    {
        // Duplicates are removed first so that no debtor is charged twice.
        List<Guid> ids = Unique(debtorIds);
        if (ids.Count == 0) return new();
        // Solidary debtors each owe the whole amount; Validate counts it only once.
        if (rule.RuleType == AllocationRuleType.Solidary || rule.MultiDebtorDistributionMode == MultiDebtorDistributionMode.Solidary)
            return ids.Select(id => (id, amount)).ToList();
        if (rule.RuleType == AllocationRuleType.Manual || rule.MultiDebtorDistributionMode == MultiDebtorDistributionMode.Manual)
        {
            // Only shares of listed debtors are used, and debtors without a share get nothing.
            // Shares are not scaled to the amount, so they may add up to more or less. With no
            // matching share, the ownership, contractual or equal split below applies.
            List<AllocationShare> manualShares = rule.ManualShares.Where(s => ids.Contains(s.ParticipantId)).ToList();
            if (manualShares.Count > 0)
                return manualShares.Select(share =>
                {
                    // A fixed amount beats the percent. Example: 10000 with a share of 25 percent
                    // and no fixed amount gives 2500.
                    double shareAmount = share.FixedAmount > 0 ? share.FixedAmount : amount * Clamp(share.Percent / 100d);
                    return (share.ParticipantId, Math.Round(shareAmount, 2, MidpointRounding.AwayFromZero));
                }).ToList();
        }
        if (rule.RuleType == AllocationRuleType.ProportionalToOwnershipShares || rule.MultiDebtorDistributionMode == MultiDebtorDistributionMode.ByOwnershipShare)
            return WeightedDistribution(amount, ids, participants, p => p.OwnershipShare);
        if (rule.MultiDebtorDistributionMode == MultiDebtorDistributionMode.ByContractualShare)
            return WeightedDistribution(amount, ids, participants, p => p.ContractualShare);
        // This is an equal split in cents; leftover cents go to the first debtors in list order.
        double[] shares = MoneyShares(amount, Enumerable.Repeat(1d, ids.Count).ToArray());
        return ids.Select((id, i) => (id, shares[i])).ToList();
    }

    /// <summary>
    /// Missing participants and negative weights count as zero; if every weight is zero,
    /// MoneyShares splits equally.
    /// </summary>
    private static List<(Guid DebtorId, double Amount)> WeightedDistribution(double amount, List<Guid> debtorIds, List<Participant> participants, Func<Participant, double> weight)
    {
        List<(Guid DebtorId, double Weight)> weighted = debtorIds.Select(id =>
        {
            Participant? participant = participants.FirstOrDefault(p => p.Id == id);
            double value = participant == null ? 0 : weight(participant);
            return (id, Math.Max(value, 0d));
        }).ToList();
        double[] shares = MoneyShares(amount, weighted.Select(w => w.Weight).ToArray());
        return weighted.Select((w, i) => (w.DebtorId, shares[i])).ToList();
    }

    /// <summary>
    /// Splits an amount into whole cents in proportion to weights by the largest remainder method,
    /// so the shares always add up to the amount rounded to cents.
    /// </summary>
    private static double[] MoneyShares(double amount, double[] weights)
    {
        if (weights.Length == 0)
            return [];
        double largest = weights.Max();
        // Weights are divided by the largest before conversion, which keeps them between 0 and 1;
        // when all weights are zero, each becomes one.
        decimal[] normalizedWeights = weights
            .Select(w => largest > 0 ? (decimal)(w / largest) : decimal.One)
            .ToArray();
        decimal totalWeight = normalizedWeights.Sum();
        // NumericIssues caps amounts at 1e26, so the cent count stays at or below 1e28, inside the
        // decimal range.
        decimal cents = decimal.Round((decimal)amount * 100M, 0, MidpointRounding.AwayFromZero);
        decimal[] exact = normalizedWeights.Select(w => cents * w / totalWeight).ToArray();
        decimal[] whole = exact.Select(Math.Truncate).ToArray();
        // Truncation loses less than one cent per share, so the remainder is always smaller than
        // the number of weights.
        int remainder = (int)(cents - whole.Sum());
        // Leftover cents go to the largest fractional parts, and OrderByDescending is stable, so
        // ties go to lower indices. Example: 100.00 over three equal weights gives 33.34, 33.33
        // and 33.33.
        foreach (int index in Enumerable.Range(0, weights.Length)
                     .OrderByDescending(i => exact[i] - whole[i])
                     .Take(remainder))
            whole[index] += 1;
        return whole.Select(c => (double)(c / 100M)).ToArray();
    }

    /// <summary>
    /// True for exempt or privileged duty without a budget recovery amount, unless all related
    /// claims were rejected. Together with ExemptDutyWithoutRecovery it covers every such duty.
    /// </summary>
    private static bool RequiresExplicitBudgetDuty(Expense expense, DistributionCase c) =>
        expense.ExpenseType == ExpenseType.StateDuty
        && (expense.PaymentStatus == PaymentStatus.Exempted || c.StateDutyExpenses.Any(d => d.ExpenseId == expense.Id && d.DutyPrivilegeApplied))
        && !ExemptDutyWithoutRecovery(expense, c)
        && !c.StateDutyExpenses.Any(d => d.ExpenseId == expense.Id && d.BudgetRecoveryAmount > 0);

    private static bool ExemptDutyWithoutRecovery(Expense expense, DistributionCase c)
    {
        if (expense.ExpenseType != ExpenseType.StateDuty
            || (expense.PaymentStatus != PaymentStatus.Exempted
                && !c.StateDutyExpenses.Any(d => d.ExpenseId == expense.Id && d.DutyPrivilegeApplied))
            || c.StateDutyExpenses.Any(d => d.ExpenseId == expense.Id && d.BudgetRecoveryAmount > 0))
            return false;
        List<Claim> claims = RelatedClaims(expense, c);
        // At least one related claim is needed; with none, the duty falls under
        // RequiresExplicitBudgetDuty instead.
        return claims is { Count: > 0 } && claims.All(claim => claim.ResultStatus == ClaimResultStatus.Rejected);
    }

    /// <summary>
    /// Yields errors lazily for amounts that are not finite, are negative or exceed 1e26, for
    /// participant shares, for manual success percents outside 0 to 100, and for manual shares.
    /// Price changes are reported under the Claim entity type with their own id.
    /// </summary>
    private static IEnumerable<ValidationIssue> NumericIssues(DistributionCase c)
    {
        IEnumerable<(Guid Id, ValidationEntityType Type, double[] Values)> rows = c.Claims
            .Select(x => (x.Id, ValidationEntityType.Claim, new[] { x.AmountClaimed, x.AmountSatisfied, x.AmountRejected, x.AmountTerminated, x.AmountLeftWithoutConsideration }))
            .Concat(c.Expenses.Select(x => (x.Id, ValidationEntityType.Expense, new[] { x.AmountClaimed, x.AmountPaid, x.AmountConfirmed, x.AmountAcceptedByCourt, x.AmountToDistribute })))
            .Concat(c.ClaimPriceChanges.Select(x => (x.Id, ValidationEntityType.Claim, new[] { x.PreviousAmount, x.NewAmount, x.AmountSatisfied })))
            .Concat(c.StateDutyAdjustments.Select(x => (x.Id, ValidationEntityType.StateDuty, new[] { x.Amount })))
            .Concat(c.StateDutyExpenses.Select(x => (x.Id, ValidationEntityType.StateDuty, new[] { x.CalculatedAmount, x.ActuallyPaidAmount, x.CreditedAmount, x.RefundedAmount, x.AdditionalPaymentAmount, x.RemainingAmount, x.BudgetRecoveryAmount })))
            .Concat(c.ManualResults.Select(x => (x.Id, ValidationEntityType.AllocationResult, new[] { x.Amount })));
        foreach (var issue in rows.Where(g => g.Values.Any(a => !double.IsFinite(a) || a < 0 || a > 1e26)))
            yield return Issue(ValidationSeverity.Error, issue.Type, issue.Id,
                "Сумма должна быть конечной, неотрицательной и допустимой для денежного расчёта.",
                "Исправьте суммы перед распределением.");

        foreach (Participant participant in c.Participants.Where(p => !double.IsFinite(p.OwnershipShare)
                     || !double.IsFinite(p.ContractualShare) || p.OwnershipShare < 0 || p.ContractualShare < 0))
            yield return Issue(ValidationSeverity.Error, ValidationEntityType.Participant, participant.Id,
                "Доли участника должны быть конечными неотрицательными числами.",
                "Исправьте доли.");

        foreach (Claim claim in c.Claims.Where(x => !double.IsFinite(x.ManualSuccessPercent) || x.ManualSuccessPercent is < 0 or > 100))
            yield return Issue(ValidationSeverity.Error, ValidationEntityType.Claim, claim.Id,
                "Процент успеха должен быть от 0 до 100.", "Исправьте процент.");
        foreach (AllocationRule rule in c.AllocationRules.Where(r => r.ManualShares.Any(s =>
                     !double.IsFinite(s.Percent) || s.Percent is < 0 or > 100
                     || !double.IsFinite(s.FixedAmount) || s.FixedAmount < 0 || s.FixedAmount > 1e26)))
            yield return Issue(ValidationSeverity.Error, ValidationEntityType.AllocationRule, rule.Id,
                "Ручные доли содержат недопустимые суммы или проценты.", "Исправьте доли перед распределением.");
    }

    /// <summary>
    /// Budget routing is checked in this order: the rule, the payment status, privileged or
    /// recovered duty, and finally a court-paid expense with no party.
    /// </summary>
    private static bool ShouldPayToBudget(Expense expense, AllocationRule rule, DistributionCase distributionCase)
    {
        if (rule.CreditorSelectionMode == CreditorSelectionMode.Budget || rule.RuleType == AllocationRuleType.ToBudget)
            return true;
        if (expense.PaymentStatus == PaymentStatus.PayableToBudget)
            return true;
        if (expense.ExpenseType == ExpenseType.StateDuty)
        {
            StateDutyExpense? duty = distributionCase.StateDutyExpenses.FirstOrDefault(d => d.ExpenseId == expense.Id);
            if (expense.PaymentStatus == PaymentStatus.Exempted || duty?.DutyPrivilegeApplied == true || (duty?.BudgetRecoveryAmount ?? 0) > 0)
                return true;
        }
        return !expense.IncurredByParticipantId.HasValue && expense.PaymentRecipientType == PaymentRecipientType.Court;
    }

    /// <summary>
    /// Returns null when no id is set or no claim in the given case has it.
    /// </summary>
    private static Claim? RelatedClaim(Expense expense, DistributionCase distributionCase) =>
        expense.RelatedClaimId is Guid claimId ? distributionCase.Claims.FirstOrDefault(c => c.Id == claimId) : null;

    /// <summary>
    /// For the all-first-instance scope, returns every original claim on the first FirstInstance
    /// stage, and falls back to the single related claim when the case has no such stage.
    /// </summary>
    private static List<Claim> RelatedClaims(Expense expense, DistributionCase distributionCase)
    {
        if (expense.ClaimScope == ClaimScope.AllFirstInstanceOriginalClaims)
        {
            Guid? firstStageId = distributionCase.Stages.FirstOrDefault(s => s.StageType == StageType.FirstInstance)?.Id;
            if (!firstStageId.HasValue)
            {
                Claim? source = RelatedClaim(expense, distributionCase);
                return source is null ? [] : [source];
            }
            return distributionCase.Claims.Where(c => c.StageId == firstStageId && c.ClaimType == ClaimType.OriginalClaim).ToList();
        }

        Claim? claim = RelatedClaim(expense, distributionCase);
        return claim is null ? [] : [claim];
    }

    /// <summary>
    /// Null for no claims. When all claims are monetary and the total claimed is positive, each
    /// claim's success is weighted by its claimed amount; otherwise a plain mean is used. Example:
    /// 100000 at success 1 and 300000 at 0.2 give 0.4, while unweighted successes of 1 and 0 give
    /// 0.5.
    /// </summary>
    private static double? SuccessPercent(IReadOnlyList<Claim> claims)
    {
        if (claims.Count == 0)
            return null;
        var monetary = claims.Where(c => c.IsMonetary).ToList();
        if (monetary.Count == claims.Count)
        {
            double totalClaimed = monetary.Sum(c => c.AmountClaimed);
            if (totalClaimed > 0)
                return Clamp(monetary.Sum(c => SuccessPercent(c) * c.AmountClaimed) / totalClaimed);
        }
        return Clamp(claims.Sum(SuccessPercent) / claims.Count);
    }

    /// <summary>
    /// Returns the incurring party's share of the expense: success for a claimant, one minus
    /// success for a respondent, and success for anyone else. No claims gives 1, and a party on
    /// both sides counts as a claimant.
    /// </summary>
    private static double FinalCaseResultShare(Expense expense, IReadOnlyList<Claim> claims)
    {
        if (SuccessPercent(claims) is not double success) return 1d;
        Guid? incurredBy = expense.IncurredByParticipantId;
        List<Guid> claimants = Unique(claims.Where(c => c.ClaimantParticipantId.HasValue).Select(c => c.ClaimantParticipantId!.Value));
        List<Guid> respondents = Unique(claims.SelectMany(c => c.RespondentParticipantIds));
        if (incurredBy.HasValue && claimants.Contains(incurredBy.Value)) return success;
        if (incurredBy.HasValue && respondents.Contains(incurredBy.Value)) return 1d - success;
        return success;
    }

    /// <summary>
    /// A manual formula replaces the generated text. The amount is interpolated with the current
    /// culture's default number format.
    /// </summary>
    private static string Formula(double amount, AllocationRule rule, Expense expense) => string.IsNullOrEmpty(rule.ManualFormula)
        ? $"{DistributionDisplayNames.ExpenseType(expense.ExpenseType)}: {amount} руб.; правило: {DistributionDisplayNames.RuleType(rule.RuleType)}"
        : rule.ManualFormula;

    /// <summary>
    /// Offsets opposite direct debts between the same two participants. Example: direct rows of A
    /// owing B 30000 and B owing A 10000 become one row of A owing B 20000, with the mutual offset
    /// formula.
    /// </summary>
    private static List<AllocationResult> Netted(IReadOnlyList<AllocationResult> results)
    {
        List<AllocationResult> solidary = results.Where(r => r.IsSolidary).ToList();
        List<AllocationResult> direct = results.Where(r => !r.IsSolidary && !r.ToBudget && !r.ManualOverride).ToList();
        // Solidary rows, budget rows and manual rows bypass offsetting; only the direct list is
        // summed per ordered pair.
        List<AllocationResult> keep = results.Where(r => !r.IsSolidary && (r.ToBudget || r.ManualOverride)).ToList();
        // Для каждой пары сохраняются основания, расходы, стадии и требования,
        // чтобы итоговая нетто-строка их не потеряла.
        Dictionary<ParticipantPair, double> totals = new();
        Dictionary<ParticipantPair, int> rowCounts = new();
        Dictionary<ParticipantPair, AllocationResult> firstRows = new();
        Dictionary<ParticipantPair, List<string>> bases = new();
        Dictionary<ParticipantPair, HashSet<Guid?>> expenseIds = new();
        Dictionary<ParticipantPair, HashSet<Guid?>> stageIds = new();
        Dictionary<ParticipantPair, HashSet<Guid?>> claimIds = new();
        foreach (AllocationResult result in direct)
        {
            ParticipantPair key = new(result.FromParticipantId, result.ToParticipantId);
            totals[key] = totals.GetValueOrDefault(key) + result.Amount;
            rowCounts[key] = rowCounts.GetValueOrDefault(key) + 1;
            // The first row in each direction supplies the template fields for that direction's
            // net row.
            firstRows.TryAdd(key, result);
            if (!bases.TryGetValue(key, out List<string>? keyBases)) bases[key] = keyBases = new();
            // Bases may repeat here; duplicates are removed only when the net row is built.
            keyBases.Add(result.AllocationBasis);
            if (!expenseIds.TryGetValue(key, out HashSet<Guid?>? keyExpenseIds)) expenseIds[key] = keyExpenseIds = new();
            keyExpenseIds.Add(result.ExpenseId);
            if (!stageIds.TryGetValue(key, out HashSet<Guid?>? keyStageIds)) stageIds[key] = keyStageIds = new();
            keyStageIds.Add(result.StageId);
            if (!claimIds.TryGetValue(key, out HashSet<Guid?>? keyClaimIds)) claimIds[key] = keyClaimIds = new();
            keyClaimIds.Add(result.RelatedClaimId);
        }
        List<AllocationResult> netted = new();
        HashSet<ParticipantPair> seen = new();
        // Each pair is handled once, because seen also records its opposite. A participant owing
        // itself has a pair that is its own opposite, so it nets to zero and disappears.
        foreach ((ParticipantPair key, double total) in totals)
        {
            ParticipantPair opposite = new(key.To, key.From);
            if (seen.Contains(key)) continue;
            double oppositeTotal = totals.GetValueOrDefault(opposite);
            double net = Math.Round(total - oppositeTotal, 2, MidpointRounding.AwayFromZero);
            if (net != 0)
            {
                // A negative net means the opposite direction is larger; its first row exists
                // because its total is positive.
                ParticipantPair direction = net > 0 ? key : opposite;
                if (firstRows.TryGetValue(direction, out AllocationResult? first))
                {
                    // The formula says offset when both directions had amounts, and summary when
                    // the winning direction had several rows.
                    bool wasNetted = Math.Min(total, oppositeTotal) > 0;
                    AllocationResult row = new()
                    {
                        Id = Guid.NewGuid(),
                        ExpenseId = first.ExpenseId,
                        FromParticipantId = first.FromParticipantId,
                        ToParticipantId = first.ToParticipantId,
                        ToBudget = first.ToBudget,
                        BudgetRecipientId = first.BudgetRecipientId,
                        Amount = Math.Abs(net),
                        AllocationBasis = string.Join(", ", Unique(bases.GetValueOrDefault(direction) ?? [first.AllocationBasis])),
                        StageId = first.StageId,
                        RelatedClaimId = first.RelatedClaimId,
                        IsSolidary = first.IsSolidary,
                        DebtorGroupId = first.DebtorGroupId,
                        CreditorGroupId = first.CreditorGroupId,
                        Formula = wasNetted
                            ? "Взаимозачёт встречных взысканий"
                            : rowCounts.GetValueOrDefault(direction) > 1 ? "Сумма по нескольким расходам" : first.Formula,
                        Notes = first.Notes,
                        ManualOverride = false
                    };
                    // Ids are kept only when every row of the winning direction shares the same
                    // value; mixed values give null.
                    row.ExpenseId = SingleValue(expenseIds.GetValueOrDefault(direction));
                    row.StageId = SingleValue(stageIds.GetValueOrDefault(direction));
                    row.RelatedClaimId = SingleValue(claimIds.GetValueOrDefault(direction));
                    netted.Add(row);
                }
            }
            seen.Add(key);
            seen.Add(opposite);
        }
        // Every row is cloned before rounding, so caller objects such as manual results are not
        // changed. Zero rows are dropped and the rest are sorted by basis with ordinal comparison;
        // net rows get a new Id and the others keep theirs.
        return solidary.Concat(keep).Concat(netted)
            .Select(r => { AllocationResult row = CloneAllocationResult(r); row.Amount = (double)decimal.Round((decimal)r.Amount, 2, MidpointRounding.AwayFromZero); return row; })
            .Where(r => r.Amount > 0).OrderBy(r => r.AllocationBasis, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A set with exactly one value returns that value, even if it is null; an empty, missing or
    /// larger set gives null.
    /// </summary>
    private static Guid? SingleValue(HashSet<Guid?>? values) => values is { Count: 1 } ? values.First() : null;

    private static ValidationIssue Issue(ValidationSeverity severity, ValidationEntityType entityType, Guid? entityId, string message, string recommendedAction) => new()
    {
        Severity = severity,
        EntityType = entityType,
        EntityId = entityId,
        Message = message,
        RecommendedAction = recommendedAction
    };

    /// <summary>
    /// Keeps success shares and percents within 0 to 1.
    /// </summary>
    private static double Clamp(double value) => Math.Min(Math.Max(value, 0d), 1d);
    private static bool IsComplaint(ClaimType claimType) => claimType is ClaimType.AppealComplaint or
        ClaimType.CassationComplaint or ClaimType.PrivateComplaint or ClaimType.SupervisionComplaint;

    private static string? TrimmedNonEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Removes duplicates while keeping the first occurrence and the original order.
    /// </summary>
    private static List<T> Unique<T>(IEnumerable<T> source)
    {
        HashSet<T> unique = [];
        List<T> result = [];
        foreach (T item in source)
            if (unique.Add(item))
                result.Add(item);
        return result;
    }

    /// <summary>
    /// Only stages and claims are copied; every other collection is the same list instance as in
    /// the source.
    /// </summary>
    private static DistributionCase CloneCase(DistributionCase source) => new()
    {
        SchemaVersion = source.SchemaVersion,
        Id = source.Id,
        CaseNumber = source.CaseNumber,
        CourtSystem = source.CourtSystem,
        CourtName = source.CourtName,
        CaseCategory = source.CaseCategory,
        Notes = source.Notes,
        Participants = source.Participants,
        SideGroups = source.SideGroups,
        Stages = source.Stages.Select(CloneStage).ToList(),
        ParticipantRoles = source.ParticipantRoles,
        Claims = source.Claims.Select(CloneClaim).ToList(),
        ClaimPriceChanges = source.ClaimPriceChanges,
        Expenses = source.Expenses,
        StateDutyExpenses = source.StateDutyExpenses,
        StateDutyAdjustments = source.StateDutyAdjustments,
        AllocationRules = source.AllocationRules,
        ManualResults = source.ManualResults,
        CreatedAt = source.CreatedAt,
        UpdatedAt = source.UpdatedAt
    };

    /// <summary>
    /// The respondent list is copied into a new list, so changes to the clone do not reach the
    /// source claim.
    /// </summary>
    private static Claim CloneClaim(Claim source) => new()
    {
        Id = source.Id,
        StageId = source.StageId,
        ClaimType = source.ClaimType,
        ClaimantParticipantId = source.ClaimantParticipantId,
        RespondentParticipantIds = source.RespondentParticipantIds.ToList(),
        Subject = source.Subject,
        IsMonetary = source.IsMonetary,
        AmountClaimed = source.AmountClaimed,
        AmountSatisfied = source.AmountSatisfied,
        AmountRejected = source.AmountRejected,
        AmountTerminated = source.AmountTerminated,
        AmountLeftWithoutConsideration = source.AmountLeftWithoutConsideration,
        ResultStatus = source.ResultStatus,
        SuccessCalculationMode = source.SuccessCalculationMode,
        ManualSuccessPercent = source.ManualSuccessPercent,
        Notes = source.Notes
    };

    private static ProceedingStage CloneStage(ProceedingStage source) => new()
    {
        Id = source.Id,
        StageType = source.StageType,
        CourtName = source.CourtName,
        StartDate = source.StartDate,
        EndDate = source.EndDate,
        Result = source.Result,
        EffectOnPreviousResult = source.EffectOnPreviousResult,
        ParentStageId = source.ParentStageId,
        Notes = source.Notes
    };

    private static AllocationResult CloneAllocationResult(AllocationResult source) => new()
    {
        Id = source.Id,
        ExpenseId = source.ExpenseId,
        FromParticipantId = source.FromParticipantId,
        ToParticipantId = source.ToParticipantId,
        ToBudget = source.ToBudget,
        BudgetRecipientId = source.BudgetRecipientId,
        Amount = source.Amount,
        AllocationBasis = source.AllocationBasis,
        StageId = source.StageId,
        RelatedClaimId = source.RelatedClaimId,
        IsSolidary = source.IsSolidary,
        DebtorGroupId = source.DebtorGroupId,
        CreditorGroupId = source.CreditorGroupId,
        Formula = source.Formula,
        ManualOverride = source.ManualOverride,
        Notes = source.Notes
    };

    /// <summary>
    /// Value equality makes this a dictionary key per ordered pair, so (A, B) and (B, A) are
    /// different keys.
    /// </summary>
    private readonly record struct ParticipantPair(Guid? From, Guid? To);
}
