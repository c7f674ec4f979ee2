/*
 * Wraps a stored calculation history entry for display, turning its value, fee results, request
 * options and creation time into Russian text. Context and EditionInfo branch on whether the entry
 * carries a request; without one the entry is shown as a plain arithmetic calculation.
 */
using System.Globalization;
using Gosposhlina.App.Services;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;

namespace Gosposhlina.App.ViewModels;

public sealed class CalculationHistoryItem
{
    public CalculationHistoryItem(CalculationHistoryEntry entry)
    {
        Entry = entry;
    }

    public CalculationHistoryEntry Entry { get; }

    public string Expression => Entry.Expression;

    /// <summary>
    /// Groups thousands and keeps up to 28 fractional digits while dropping trailing zeros, so
    /// 1234.50 becomes "1 234,5" under ru-RU separators.
    /// </summary>
    public string Value => Entry.Value.ToString(
        "#,0.############################",
        CultureInfo.GetCultureInfo("ru-RU"));

    /// <summary>
    /// A stored amount wins over any status. With no amount, InvalidInput or NotApplicable shows as
    /// unavailable and anything else shows a dash.
    /// </summary>
    private static string FormatFee(decimal? amount, FeeResultStatus? status) =>
        amount is not null
            ? MoneyFormatter.FormatRub((double)amount.Value)
            : status is FeeResultStatus.InvalidInput or FeeResultStatus.NotApplicable
                ? "Недоступен"
                : "—";

    public string Context
    {
        get
        {
            FeeRequest? request = Entry.Request;
            if (request is null)
            {
                return "Арифметический расчёт";
            }

            // The first line joins order type, payer kind and an optional consumer-protection tag,
            // and the second line shows the general-court fee.
            var text = $"{(request.IsCourtOrder ? "Приказ" : "Иск")} · " +
                       $"{(request.PayerType == LawType.Individual ? "ФЛ" : "ЮЛ")}" +
                       $"{(request.IsConsumerProtection ? " · ЗПП (СОЮ)" : "")}\n" +
                       $"Госпошлина в СОЮ: {FormatFee(Entry.FeeAmount, Entry.FeeStatus)}";
            var arbitrazh = Entry.ArbitrazhFee;
            // The arbitration-court fee line is appended only when the entry holds that result.
            return text + (arbitrazh is null
                ? ""
                : $"\nГоспошлина в АС: {FormatFee(arbitrazh.Amount, arbitrazh.Status)}");
        }
    }

    public string EditionInfo => Entry.Request is { } request
        ? "Редакция сохранённого расчёта: " + request.Mode.GetTitle()
        : "Арифметический расчёт без госпошлины";

    /// <summary>
    /// Converting to local time first means the shown time follows the machine's time zone.
    /// </summary>
    public string Timestamp => Entry.CreatedAt.ToLocalTime()
        .ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);
}
