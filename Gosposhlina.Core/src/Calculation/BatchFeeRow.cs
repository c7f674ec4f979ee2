namespace Gosposhlina.Core.Calculation;
using Gosposhlina.Core.Models;
/// <summary>Строка результата батч-расчёта: исходное значение, сумма иска и результат расчёта пошлины.</summary>
public sealed record BatchFeeRow(
    string Input,
    double? ClaimAmount,
    FeeResult Fee);
