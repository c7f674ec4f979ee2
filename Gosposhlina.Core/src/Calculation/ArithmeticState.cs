namespace Gosposhlina.Core.Calculation;

/// <summary>
/// Everything an <see cref="ArithmeticCalculator"/> needs to continue where it stopped, including
/// a pending operation. Entry is the typed number with '.' as the decimal mark, or null when the
/// value was not typed.
/// </summary>
public sealed record ArithmeticState(
    decimal Value,
    string? Entry,
    decimal? Accumulator,
    string? PendingOperator,
    bool HasOperand,
    string? LastOperator,
    decimal LastOperand,
    string Expression,
    string Error);
