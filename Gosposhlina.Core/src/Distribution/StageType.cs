/*
 * Eleven stage kinds; WritOrder is zero, so it is the default, not FirstInstance.
 */
namespace Gosposhlina.Core.Distribution;

public enum StageType
{
    WritOrder,
    FirstInstance,
    Appeal,
    Cassation,
    SecondCassation,
    SupremeCourt,
    Supervision,
    NewCircumstances,
    SeparateCostsApplication,
    EnforcementRelated,
    Other
}
