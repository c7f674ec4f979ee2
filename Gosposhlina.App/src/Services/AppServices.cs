/*
 * Holds one shared settings service, fee calculator, law text provider and courts API client for
 * the app; the client gets a delegate reading the current settings token.
 */
using Gosposhlina.Core.Calculation;
using Gosposhlina.Core.Courts;
using Gosposhlina.Core.Law;

namespace Gosposhlina.App.Services;

public static class AppServices
{
    public static AppSettingsService Settings { get; } = new();
    public static CourtFeeCalculator Calculator { get; } = new();
    public static LawTextProvider Law { get; } = new();
    public static CourtsApiClient Courts { get; } = new(() => Settings.CourtsApiToken);
}
