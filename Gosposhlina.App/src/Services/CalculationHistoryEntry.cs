/*
 * Immutable records capture one completed calculation for the history list, including its request,
 * its fee outcome and optional arbitrazh fee details.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Gosposhlina.Core.Models;

namespace Gosposhlina.App.Services;

public sealed record CalculationHistoryEntry(
    Guid Id,
    DateTimeOffset CreatedAt,
    decimal Value,
    string Expression,
    FeeRequest Request,
    decimal? FeeAmount,
    string Explanation,
    CalculationFeeSnapshot? ArbitrazhFee = null,
    FeeResultStatus? FeeStatus = null);

/// <summary>
/// Optional fee outcome attached to a history entry; its amount and status may be null.
/// </summary>
public sealed record CalculationFeeSnapshot(
    decimal? Amount,
    string Explanation,
    FeeResultStatus? Status);
