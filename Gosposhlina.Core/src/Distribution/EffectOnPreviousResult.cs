/*
 * Six effects on an earlier result; NoChange is the zero default.
 */
namespace Gosposhlina.Core.Distribution;

public enum EffectOnPreviousResult
{
    NoChange,
    Changed,
    CancelledWithNewDecision,
    CancelledAndRemanded,
    Terminated,
    LeftWithoutConsideration
}
