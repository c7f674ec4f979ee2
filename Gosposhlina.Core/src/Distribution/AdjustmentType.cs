/*
 * Eleven kinds of fee adjustment; Refund is the zero value and so the default.
 */
namespace Gosposhlina.Core.Distribution;

public enum AdjustmentType
{
    Refund,
    PartialRefund,
    Offset,
    AdditionalRecovery,
    Overpayment,
    Underpayment,
    ReducedByCourt,
    Exempted,
    Deferred,
    Installment,
    BudgetRecovery
}
