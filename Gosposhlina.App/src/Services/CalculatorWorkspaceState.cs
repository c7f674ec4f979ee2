/*
 * Bundles the calculator's arithmetic state, selection indices, consumer-protection flag, optional
 * memory value and history list into one versioned record.
 */
using Gosposhlina.Core.Calculation;

namespace Gosposhlina.App.Services
{
    /// <summary>
    /// Record equality compares History by list reference, not by its entries, and the list itself
    /// stays mutable.
    /// </summary>
    public sealed record CalculatorWorkspaceState(
        int Version,
        ArithmeticState Arithmetic,
        int ClaimKindIndex,
        int PayerIndex,
        bool IsConsumerProtection,
        decimal? Memory,
        List<CalculationHistoryEntry> History);
}
