namespace Gosposhlina.Core.Models;

/// <summary>
/// A paid duty in whole rubles whose property claim price is sought.
/// </summary>
public sealed record ReverseFeeRequest(
    FeeMode Mode,
    CourtType Court,
    double FeeAmount);
