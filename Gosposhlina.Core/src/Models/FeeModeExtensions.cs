/*
 * Gives display titles for the fee rate editions: a long title naming the period and a short
 * title. Any value without its own case falls back to the enum name.
 */
namespace Gosposhlina.Core.Models;

public static class FeeModeExtensions
{
    public static string GetTitle(this FeeMode mode) => mode switch
    {
        FeeMode.Ru09092024 => "Ставки с 09.09.2024",
        FeeMode.Ru01012005_08092024 => "Ставки с 01.01.2005 по 08.09.2024",
        FeeMode.Ru31121995_31122004 => "Ставки с 31.12.1995 по 31.12.2004",
        _ => mode.ToString()
    };

    /// <summary>
    /// The short titles of the two older editions name only their last day, not their span.
    /// </summary>
    public static string GetShortTitle(this FeeMode mode) => mode switch
    {
        FeeMode.Ru09092024 => "С 09.09.2024",
        FeeMode.Ru01012005_08092024 => "На 08.09.2024",
        FeeMode.Ru31121995_31122004 => "На 31.12.2004",
        _ => mode.ToString()
    };
}
