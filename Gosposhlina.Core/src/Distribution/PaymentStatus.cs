/*
 * Ten payment states; Paid is zero, so an unset value reads as Paid.
 */
namespace Gosposhlina.Core.Distribution;

public enum PaymentStatus
{
    Paid,
    NotPaid,
    Deferred,
    Installment,
    Exempted,
    Reduced,
    Deposited,
    PayableToBudget,
    SubjectToRefund,
    SubjectToOffset
}
