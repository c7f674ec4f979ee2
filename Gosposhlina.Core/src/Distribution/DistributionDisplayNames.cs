namespace Gosposhlina.Core.Distribution;

/// <summary>
/// Russian names of the distribution enums, as the results and the screen show them.
/// </summary>
public static class DistributionDisplayNames
{
    /// <summary>
    /// The method shares its name with the enum type, so the arms name members through the
    /// namespace. Any value not listed, including one added later, shows as "Иное" rather than
    /// throwing.
    /// </summary>
    public static string CourtSystem(CourtSystem system) => system switch
    {
        Distribution.CourtSystem.Gpk => "ГПК РФ (суд общей юрисдикции)",
        Distribution.CourtSystem.Apk => "АПК РФ (арбитражный суд)",
        Distribution.CourtSystem.Kas => "КАС РФ (административное судопроизводство)",
        Distribution.CourtSystem.Koap => "КоАП РФ",
        _ => "Иное"
    };

    /// <summary>
    /// Any status not listed gives "Результат не определён" instead of throwing, so the screen
    /// always gets some text.
    /// </summary>
    public static string ClaimResult(ClaimResultStatus status) => status switch
    {
        ClaimResultStatus.SatisfiedFully => "Удовлетворено полностью",
        ClaimResultStatus.SatisfiedPartially => "Удовлетворено частично",
        ClaimResultStatus.Rejected => "Отказано",
        ClaimResultStatus.Terminated => "Производство прекращено",
        ClaimResultStatus.LeftWithoutConsideration => "Оставлено без рассмотрения",
        ClaimResultStatus.Returned => "Возвращено",
        ClaimResultStatus.SettlementApproved => "Утверждено мировое соглашение",
        ClaimResultStatus.ClaimantRefused => "Отказ истца от иска",
        ClaimResultStatus.RespondentAccepted => "Признание иска ответчиком",
        ClaimResultStatus.ChangedByAppeal => "Изменено вышестоящим судом",
        ClaimResultStatus.Cancelled => "Отменено",
        _ => "Результат не определён"
    };

    /// <summary>
    /// As with CourtSystem, the arms qualify the enum by namespace because this method has the
    /// type's name. Any type not listed falls under "Иные расходы".
    /// </summary>
    public static string ExpenseType(ExpenseType type) => type switch
    {
        Distribution.ExpenseType.StateDuty => "Госпошлина",
        Distribution.ExpenseType.Representative => "Расходы на представителя",
        Distribution.ExpenseType.Expert => "Экспертиза",
        Distribution.ExpenseType.Specialist => "Услуги специалиста",
        Distribution.ExpenseType.Translator => "Услуги переводчика",
        Distribution.ExpenseType.Witness => "Расходы свидетелей",
        Distribution.ExpenseType.Postal => "Почтовые расходы",
        Distribution.ExpenseType.Notary => "Нотариальные расходы",
        Distribution.ExpenseType.Travel => "Проезд и проживание",
        Distribution.ExpenseType.EvidenceInspection => "Осмотр доказательств на месте",
        Distribution.ExpenseType.EvidenceStorage => "Хранение вещественных доказательств",
        Distribution.ExpenseType.Publication => "Публикации",
        Distribution.ExpenseType.DocumentObtaining => "Получение документов",
        Distribution.ExpenseType.DocumentPrinting => "Изготовление копий документов",
        Distribution.ExpenseType.LostTime => "Компенсация за потерю времени",
        Distribution.ExpenseType.CorporateNotice => "Уведомление участников корпорации",
        Distribution.ExpenseType.DefendantSearch => "Розыск ответчика",
        Distribution.ExpenseType.PreTrial => "Досудебный порядок",
        Distribution.ExpenseType.InterimMeasures => "Обеспечительные меры",
        Distribution.ExpenseType.EnforcementRelated => "Исполнительное производство",
        _ => "Иные расходы"
    };

    /// <summary>
    /// Unlike the other names, these start in lower case and read as phrases. Any rule type not
    /// listed, including one added later, reads "вручную".
    /// </summary>
    public static string RuleType(AllocationRuleType type) => type switch
    {
        AllocationRuleType.FinalCaseResult => "по итогу рассмотрения дела",
        AllocationRuleType.FullToLosingParty => "полностью на проигравшую сторону",
        AllocationRuleType.ProportionalToSatisfiedClaims => "пропорционально удовлетворённым требованиям",
        AllocationRuleType.ProportionalToRejectedClaims => "пропорционально отклонённым требованиям",
        AllocationRuleType.ProportionalToRecoveryAgainstEachDefendant => "пропорционально взысканному с каждого ответчика",
        AllocationRuleType.ProportionalToOwnershipShares => "пропорционально долям собственности",
        AllocationRuleType.EqualShares => "в равных долях",
        AllocationRuleType.Solidary => "солидарно",
        AllocationRuleType.ToComplaintApplicant => "на подавшего жалобу",
        AllocationRuleType.AbuseOfProceduralRights => "злоупотребление процессуальными правами",
        AllocationRuleType.ToBudget => "в бюджет",
        AllocationRuleType.ReimburseActualPayer => "возмещение фактическому плательщику",
        AllocationRuleType.LeaveOnIncurredBy => "остаётся на понёсшем",
        AllocationRuleType.ByAgreement => "по соглашению сторон",
        AllocationRuleType.BySettlement => "по мировому соглашению",
        AllocationRuleType.JudicialDiscretion => "по усмотрению суда",
        _ => "вручную"
    };

    /// <summary>
    /// There is no generic fallback here: every type not listed is shown as "Взыскание госпошлины в
    /// бюджет", so a new adjustment type needs its own arm to get its own name.
    /// </summary>
    public static string AdjustmentType(AdjustmentType type) => type switch
    {
        Distribution.AdjustmentType.Refund => "Возврат госпошлины",
        Distribution.AdjustmentType.PartialRefund => "Частичный возврат госпошлины",
        Distribution.AdjustmentType.Offset => "Зачёт госпошлины",
        Distribution.AdjustmentType.AdditionalRecovery => "Довзыскание госпошлины",
        Distribution.AdjustmentType.Overpayment => "Переплата госпошлины",
        Distribution.AdjustmentType.Underpayment => "Недоплата госпошлины",
        Distribution.AdjustmentType.ReducedByCourt => "Уменьшение госпошлины судом",
        Distribution.AdjustmentType.Exempted => "Освобождение от госпошлины",
        Distribution.AdjustmentType.Deferred => "Отсрочка госпошлины",
        Distribution.AdjustmentType.Installment => "Рассрочка госпошлины",
        _ => "Взыскание госпошлины в бюджет"
    };
}
