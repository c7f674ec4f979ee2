/*
 * Drives ArithmeticCalculator by feeding key tokens through Keys, then checks Value, Expression,
 * Error and the display formatted for ru-RU. The tests cover left-to-right chaining, percent and
 * one-operand keys, the clear keys, recovery after an error, and a JSON round trip of captured
 * state. The first test passes the result to CourtFeeCalculator.
 */
using System.Globalization;
using System.Text.Json;
using Gosposhlina.Core.Calculation;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;

namespace Gosposhlina.Core.Tests;

public class ArithmeticCalculatorTests
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Presses each token in order and ignores the bool that Execute returns, so a test sees only
    /// the state after the last key.
    /// </summary>
    private static ArithmeticCalculator Keys(params string[] tokens)
    {
        var calculator = new ArithmeticCalculator();
        foreach (var token in tokens)
            calculator.Execute(token);
        return calculator;
    }

    [Fact]
    public void Typed_claim_price_gives_the_general_court_duty()
    {
        var calculator = Keys("2", "0", "0", "0", "0", "0");
        Assert.True(calculator.Execute("="));
        Assert.Equal(200_000M, calculator.Value);
        // The ru-RU display groups thousands with a no-break space, which is why the expected
        // string escapes U+00A0.
        Assert.Equal("200\u00A0000", calculator.GetDisplay(Ru));

        // The request CalculatorViewModel makes for the general court.
        var fee = new CourtFeeCalculator().Calculate(new FeeRequest(FeeMode.Ru09092024, CourtType.CommonJurisdiction,
            InstanceType.First, false, false, LawType.Individual, (double)calculator.Value, false));
        Assert.Equal("7 000 ₽", MoneyFormatter.FormatRub(fee.Amount));
    }

    [Fact]
    public void Operators_chain_from_left_to_right_and_equals_repeats_the_last_operation()
    {
        // Pressing × after 2 + 3 evaluates the pending addition first, so the expression reads "5
        // ×". Then = gives 5 × 4 = 20, and a second = repeats × 4 to give 80.
        var calculator = Keys("2", "+", "3", "×", "4");
        Assert.Equal("5 ×", calculator.Expression);
        calculator.Execute("=");
        Assert.Equal(20M, calculator.Value);
        Assert.Equal("5 × 4 =", calculator.Expression);
        calculator.Execute("=");
        Assert.Equal(80M, calculator.Value);

        // A second operator replaces the first; a new number after "=" starts a new expression.
        Assert.Equal(4M, Keys("6", "+", "−", "2", "=").Value);
        var fresh = Keys("1", "+", "1", "=", "7");
        Assert.Equal(("", 7M), (fresh.Expression, fresh.Value));
    }

    [Fact]
    public void Percent_and_one_operand_functions()
    {
        // After +, a percent is taken of the left operand: 100 000 + 10 % of 100 000 = 110 000.
        // After ×, it is a plain fraction: 200 × 0.25 = 50.
        Assert.Equal(110_000M, Keys("1", "0", "0", "0", "0", "0", "+", "1", "0", "%", "=").Value);
        Assert.Equal(50M, Keys("2", "0", "0", "×", "2", "5", "%", "=").Value);
        Assert.Equal(144M, Keys("1", "2", "x²").Value);
        Assert.Equal(0.25M, Keys("4", "1/x").Value);
        Assert.Equal(-3M, Keys("3", "±").Value);
        // √ acts on the current entry only, giving 2 + √(9) = 2 + 3 = 5.
        var root = Keys("2", "+", "9", "√");
        Assert.Equal("2 + √(9)", root.Expression);
        root.Execute("=");
        Assert.Equal(5M, root.Value);
        Assert.Equal("1,5", Keys("1", ",", "5").GetDisplay(Ru));
    }

    [Fact]
    public void Clear_keys_edit_the_entry_or_the_whole_calculation()
    {
        // Backspace drops the last digit, and on a single digit it leaves 0. CE zeroes only the
        // entry, so 5 + 0 = 5. C drops the pending 5 + as well, so a fresh 3 = gives 3.
        Assert.Equal(12M, Keys("1", "2", "3", "Backspace").Value);
        Assert.Equal(0M, Keys("7", "Backspace").Value);
        Assert.Equal(5M, Keys("5", "+", "3", "CE", "=").Value);
        var cleared = Keys("5", "+", "3", "C");
        Assert.Equal((0M, ""), (cleared.Value, cleared.Expression));
        Assert.Equal(3M, Keys("5", "+", "3", "C", "3", "=").Value);
    }

    [Fact]
    public void Failed_tokens_set_the_error_until_the_next_entry()
    {
        var calculator = Keys("8", "÷", "0");
        Assert.False(calculator.Execute("="));
        Assert.Equal("Деление на ноль невозможно", calculator.Error);
        // An operator is refused while the error is shown; a digit starts afresh.
        Assert.False(calculator.Execute("+"));
        calculator.Execute("4");
        Assert.Equal(("", 4M), (calculator.Error, calculator.Value));

        // The root of −9 is refused as invalid input, and 1/0 sets a non-empty error.
        Assert.Equal("Недопустимый ввод", Keys("9", "±", "√").Error);
        Assert.NotEqual("", Keys("0", "1/x").Error);
        // Twenty-eight nines is about 10^28, which still fits in decimal, but its square does not,
        // so x² reports overflow.
        var overflow = Keys(Enumerable.Repeat("9", 28).Append("x²").ToArray());
        Assert.Equal("Переполнение", overflow.Error);
    }

    [Fact]
    public void Captured_state_continues_a_pending_calculation_after_a_round_trip()
    {
        // Captured in mid-expression: left operand 12,5, operator +, entry 3. Serializing through
        // JSON shows that ArithmeticState survives the trip.
        var state = Keys("1", "2", ",", "5", "+", "3").Capture();
        var restored = new ArithmeticCalculator();
        restored.Restore(JsonSerializer.Deserialize<ArithmeticState>(JsonSerializer.Serialize(state))!);

        Assert.Equal("3", restored.GetDisplay(Ru));
        Assert.True(restored.Execute("="));
        Assert.Equal(15.5M, restored.Value);
        // The restored expression prints the operand with a dot, unlike the comma of the ru-RU
        // display.
        Assert.Equal("12.5 + 3 =", restored.Expression);
    }
}
