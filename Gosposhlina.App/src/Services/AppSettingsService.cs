/*
 * Loads persisted user settings once at construction, using a fallback for each missing or
 * unusable value, and writes changes back to local application data. The four observable
 * properties persist immediately through their generated change hooks. The amount properties are
 * saved only when SaveAmounts is called. The mass input text is kept in its own file, and the
 * older setting is read only as a fallback.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Windows.Storage;
using Gosposhlina.Core.Models;

namespace Gosposhlina.App.Services;

public sealed partial class AppSettingsService : ObservableObject
{
    private const string FeeModeKey = "FeeMode";
    private const string ThemeKey = "Theme";
    private const string ExpressAmountKey = "ExpressClaimAmount";
    private const string FullAmountKey = "FullClaimAmount";
    private const string MassInputKey = "MassInput";
    private const string SurchargeInitialKey = "SurchargeInitial";
    private const string SurchargeFinalKey = "SurchargeFinal";
    private const string ReverseFeeKey = "ReverseFee";
    private const string CourtsApiTokenKey = "CourtsApiToken";
    private const string LastCalculationRouteKey = "LastCalculationRoute";

    [ObservableProperty] private FeeMode _feeMode;
    [ObservableProperty] private string _themeName;
    [ObservableProperty] private string _courtsApiToken;
    [ObservableProperty] private bool _calculateClaimAboveOrderLimit;

    private readonly ApplicationDataContainer _settings = AppDataStore.Current.LocalSettings;

    public AppSettingsService()
    {
        // Assigning the backing fields instead of the generated properties skips the change hooks,
        // so loading writes nothing back to storage.
        _feeMode = LoadEnum(FeeModeKey, FeeMode.Ru09092024);
        _themeName = AppDataStore.ReadSetting(ThemeKey) as string ?? "Default";
        _courtsApiToken = AppDataStore.ReadSetting(CourtsApiTokenKey) as string ?? "";
        // Any stored value that is not a bool, or no stored value at all, reads as false.
        _calculateClaimAboveOrderLimit = AppDataStore.ReadSetting("CalculateClaimAboveOrderLimit") is bool b && b;
        // These are plain auto-properties, so changing them persists nothing until SaveAmounts
        // runs.
        ExpressClaimAmount = LoadDouble(ExpressAmountKey, 100000);
        FullClaimAmount = LoadDouble(FullAmountKey, 100000);
        MassInput = LoadMassInput();
        SurchargeInitialAmount = LoadDouble(SurchargeInitialKey, 100000);
        SurchargeFinalAmount = LoadDouble(SurchargeFinalKey, 500000);
        ReverseFeeAmount = LoadDouble(ReverseFeeKey, 7000);
    }

    /// <summary>
    /// A token made only of whitespace counts as absent.
    /// </summary>
    public bool HasCourtsApiToken => !string.IsNullOrWhiteSpace(CourtsApiToken);

    /// <summary>
    /// The enum is stored as an int, which is the only stored type LoadEnum accepts when reading it
    /// back.
    /// </summary>
    partial void OnFeeModeChanged(FeeMode value) => _settings.Values[FeeModeKey] = (int)value;

    partial void OnThemeNameChanged(string value) => _settings.Values[ThemeKey] = value;
    partial void OnCourtsApiTokenChanged(string value) => _settings.Values[CourtsApiTokenKey] = value ?? "";
    partial void OnCalculateClaimAboveOrderLimitChanged(bool value) => _settings.Values["CalculateClaimAboveOrderLimit"] = value;

    public double ExpressClaimAmount { get; set; }
    public double FullClaimAmount { get; set; }
    public string MassInput { get; set; }
    public double SurchargeInitialAmount { get; set; }
    public double SurchargeFinalAmount { get; set; }
    public double ReverseFeeAmount { get; set; }

    /// <summary>
    /// Each get reads storage directly and returns "calculator" when nothing string-typed is
    /// stored.
    /// </summary>
    public string LastCalculationRoute { get => AppDataStore.ReadSetting(LastCalculationRouteKey) as string ?? "calculator"; set => _settings.Values[LastCalculationRouteKey] = value; }

    /// <summary>
    /// Callers must invoke this after editing amounts. MassInput is not written here and is saved
    /// separately by SaveMassInput.
    /// </summary>
    public void SaveAmounts()
    {
        _settings.Values[ExpressAmountKey] = ExpressClaimAmount;
        _settings.Values[FullAmountKey] = FullClaimAmount;
        _settings.Values[SurchargeInitialKey] = SurchargeInitialAmount;
        _settings.Values[SurchargeFinalKey] = SurchargeFinalAmount;
        _settings.Values[ReverseFeeKey] = ReverseFeeAmount;
    }

    private static string MassInputPath => Path.Combine(AppDataStore.Current.LocalPath, "mass-input.txt");

    private static string LoadMassInput()
    {
        try
        {
            // A missing or unreadable file falls through to the legacy setting rather than
            // yielding empty text.
            if (File.Exists(MassInputPath))  return File.ReadAllText(MassInputPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Fall back to the legacy setting if the dedicated file cannot be read.
        }
        // The default is three amounts separated by newlines.
        return AppDataStore.ReadSetting(MassInputKey) as string ?? "100000\n250000\n500000";
    }

    public void SaveMassInput()
    {
        // The file holds either the old text or the complete new text. The legacy setting is
        // removed only after the write succeeds.
        AppDataStore.WriteFile(Path.GetFileName(MassInputPath), MassInput);
        _settings.Values.Remove(MassInputKey);
    }

    private static TEnum LoadEnum<TEnum>(string key, TEnum fallback) where TEnum : struct, Enum
    {
        // IsDefined rejects stored numbers that are not members of the enum, so an unknown stored
        // int returns the fallback instead of an undefined enum value.
        if (AppDataStore.ReadSetting(key) is int value && Enum.IsDefined(typeof(TEnum), value))
            return (TEnum)Enum.ToObject(typeof(TEnum), value);
        return fallback;
    }

    private static double LoadDouble(string key, double fallback)
    {
        // Integer values widen to double, so a stored int 7000 returns 7000.0. A missing value or
        // one of any other type returns the fallback.
        return AppDataStore.ReadSetting(key) switch
        {
            double value => value,
            int value => value,
            long value => value,
            _ => fallback
        };
    }

}
