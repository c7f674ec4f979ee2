/*
 * Formats amounts in ru-RU style with at most two decimals and turns no-break spaces into ordinary
 * ones; FormatRub adds the ruble sign.
 */
using System.Globalization;

namespace Gosposhlina.Core.Formatting;

public static class MoneyFormatter
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static string Format(double amount) => amount.ToString("#,0.##", Ru).Replace('\u00A0', ' ');

    public static string FormatRub(double amount) => Format(amount) + " ₽";
}
