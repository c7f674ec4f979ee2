using System.Globalization;

namespace Gosposhlina.Core.Calculation;

/// <summary>
/// A standard calculator in decimal arithmetic. Binary operators are applied from left to right as
/// they are entered, so 2 + 3 × 4 gives 20; "=" repeats the last operation when pressed again.
/// </summary>
public sealed class ArithmeticCalculator
{
    private const int MaxDigits = 28;
    private const string DivisionByZero = "Деление на ноль невозможно";

    private string? _entry;
    private decimal? _accumulator;
    private string? _operator;
    private bool _hasOperand;
    private string? _lastOperator;
    private decimal _lastOperand;

    public decimal Value { get; private set; }

    /// <summary>
    /// The calculation so far, with '.' as the decimal mark.
    /// </summary>
    public string Expression { get; private set; } = "";

    /// <summary>
    /// Empty unless the last token failed; it stays until the next entry.
    /// </summary>
    public string Error { get; private set; } = "";

    /// <summary>
    /// Applies one key. Returns true when the token completed a calculation for the history ("=");
    /// false for entry edits and for a token that failed.
    /// </summary>
    public bool Execute(string token)
    {
        if (Error.Length > 0)
        {
            // After an error only a new entry or a clearing key is accepted, and it starts afresh.
            if (token is not ("C" or "CE" or "Backspace" or ",") && !IsDigit(token))
                return false;
            Clear();
            if (!IsDigit(token) && token != ",")
                return false;
        }

        try
        {
            switch (token)
            {
                case "+" or "−" or "×" or "÷":
                    Operator(token);
                    return false;
                case "=":
                    Evaluate();
                    return true;
                case "%":
                    SetResult(_operator is "+" or "−" ? _accumulator!.Value * Value / 100M : Value / 100M, Format(Value) + "%");
                    return false;
                case "±":
                    if (_entry is not null)
                        Type(_entry.StartsWith('-') ? _entry[1..] : "-" + _entry);
                    else
                        SetResult(-Value, $"negate({Format(Value)})");
                    return false;
                case "x²":
                    SetResult(Value * Value, $"sqr({Format(Value)})");
                    return false;
                case "√":
                    if (Value < 0)
                        return Fail("Недопустимый ввод");
                    SetResult(SquareRoot(Value), $"√({Format(Value)})");
                    return false;
                case "1/x":
                    if (Value == 0)
                        return Fail(DivisionByZero);
                    SetResult(1M / Value, $"1/({Format(Value)})");
                    return false;
                case "C":
                    Clear();
                    return false;
                case "CE":
                    Type("0");
                    return false;
                case "Backspace":
                    if (_entry is not null)
                        Type(_entry.Length == 1 || _entry is ['-', _] ? "0" : _entry[..^1]);
                    return false;
                case ",":
                    Type(_entry is null ? "0." : _entry.Contains('.') ? _entry : _entry + ".");
                    return false;
                default:
                    if (!IsDigit(token))
                        return false;
                    if (_entry is null || _entry == "0")
                        Type(token);
                    else if (_entry == "-0")
                        Type("-" + token);
                    else if (_entry.Count(char.IsDigit) < MaxDigits)
                        Type(_entry + token);
                    return false;
            }
        }
        catch (DivideByZeroException)
        {
            return Fail(DivisionByZero);
        }
        catch (OverflowException)
        {
            return Fail("Переполнение");
        }
    }

    /// <summary>
    /// The value for display: a typed number as typed (grouped, with its trailing mark or zeros),
    /// a result with up to 28 decimals and no trailing zeros.
    /// </summary>
    public string GetDisplay(CultureInfo culture)
    {
        if (_entry is null)
            return Value.ToString("#,0.############################", culture);
        var negative = _entry.StartsWith('-');
        var digits = negative ? _entry[1..] : _entry;
        var mark = digits.IndexOf('.');
        var whole = decimal.Parse(mark < 0 ? digits : digits[..mark], CultureInfo.InvariantCulture).ToString("#,0", culture);
        var fraction = mark < 0 ? "" : culture.NumberFormat.NumberDecimalSeparator + digits[(mark + 1)..];
        return (negative ? culture.NumberFormat.NegativeSign : "") + whole + fraction;
    }

    /// <summary>
    /// Puts a number in place of the current operand, as if it had been typed (memory recall,
    /// paste).
    /// </summary>
    public void SetOperand(decimal value)
    {
        if (Error.Length > 0)
            Clear();
        SetResult(value, null);
    }

    /// <summary>
    /// Shows a value with its expression and drops any pending operation (restore from history).
    /// </summary>
    public void SetValue(decimal value, string expression)
    {
        Clear();
        Value = value;
        Expression = expression;
        _hasOperand = true;
    }

    public ArithmeticState Capture() =>
        new(Value, _entry, _accumulator, _operator, _hasOperand, _lastOperator, _lastOperand, Expression, Error);

    public void Restore(ArithmeticState state)
    {
        (Value, _entry, _accumulator, _operator, _hasOperand) = (state.Value, state.Entry, state.Accumulator, state.PendingOperator, state.HasOperand);
        (_lastOperator, _lastOperand, Expression, Error) = (state.LastOperator, state.LastOperand, state.Expression, state.Error);
    }

    private void Operator(string token)
    {
        // A second operator without a new operand only replaces the first one.
        if (_operator is not null && _hasOperand)
            Value = Compute(_accumulator!.Value, _operator, Value);
        _accumulator = Value;
        _operator = token;
        _entry = null;
        _hasOperand = false;
        Expression = $"{Format(Value)} {token}";
    }

    private void Evaluate()
    {
        if (_operator is not null)
            (_lastOperator, _lastOperand) = (_operator, Value);
        if (_lastOperator is null)
        {
            Expression = $"{Format(Value)} =";
        }
        else
        {
            // Without a pending operator the last operation is repeated on the current value.
            var left = _operator is null ? Value : _accumulator!.Value;
            var result = Compute(left, _lastOperator, _lastOperand);
            Expression = $"{Format(left)} {_lastOperator} {Format(_lastOperand)} =";
            Value = result;
        }
        (_accumulator, _operator, _entry, _hasOperand) = (null, null, null, true);
    }

    private static decimal Compute(decimal left, string op, decimal right) => op switch
    {
        "+" => left + right,
        "−" => left - right,
        "×" => left * right,
        _ => left / right
    };

    private void Type(string entry)
    {
        // A new number after "=" starts a new expression.
        if (_entry is null && _operator is null)
            Expression = "";
        _entry = entry;
        Value = decimal.Parse(entry, NumberStyles.Number, CultureInfo.InvariantCulture);
        _hasOperand = true;
    }

    private void SetResult(decimal value, string? operandText)
    {
        Value = value;
        _entry = null;
        _hasOperand = true;
        if (operandText is not null)
            Expression = _operator is null ? operandText : $"{Format(_accumulator!.Value)} {_operator} {operandText}";
    }

    private bool Fail(string error)
    {
        Error = error;
        return false;
    }

    private void Clear()
    {
        (Value, _entry, _accumulator, _operator, _hasOperand) = (0M, null, null, null, false);
        (_lastOperator, _lastOperand, Expression, Error) = (null, 0M, "", "");
    }

    /// <summary>
    /// Newton's steps in decimal refine the double estimate to decimal precision.
    /// </summary>
    private static decimal SquareRoot(decimal value)
    {
        if (value == 0)
            return 0;
        var root = (decimal)Math.Sqrt((double)value);
        for (var step = 0; step < 3; step++)
            root = (root + value / root) / 2;
        return root;
    }

    private static bool IsDigit(string token) => token is [>= '0' and <= '9'];

    private static string Format(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);
}
