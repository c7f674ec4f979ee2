/*
 * Backs the settings page: the constructor loads the fee mode, theme and courts token from the
 * shared settings service, and each later change to a bound property is written straight back,
 * with the theme applied to the main window at once. Fee mode indexes are cast to and from
 * FeeMode, so the FeeModes array must list titles in the enum's numeric order.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Gosposhlina.App.Services;
using Gosposhlina.Core.Models;

namespace Gosposhlina.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    public string[] FeeModes { get; } =
    [
        FeeModeExtensions.GetTitle(FeeMode.Ru09092024),
        FeeModeExtensions.GetTitle(FeeMode.Ru01012005_08092024),
        FeeModeExtensions.GetTitle(FeeMode.Ru31121995_31122004)
    ];

    public string[] Themes { get; } = ["Как в системе", "Светлая", "Тёмная"];

    [ObservableProperty] private int _selectedFeeModeIndex;
    [ObservableProperty] private int _selectedThemeIndex;
    [ObservableProperty] private string _courtsApiToken = "";
    [ObservableProperty] private string _courtsTokenStatus = "";

    public SettingsViewModel()
    {
        // Fields are set directly so the change handlers do not run and write the loaded values
        // back.
        _selectedFeeModeIndex = (int)AppServices.Settings.FeeMode;
        _selectedThemeIndex = AppServices.Settings.ThemeName switch { "Light" => 1, "Dark" => 2, _ => 0 };
        _courtsApiToken = AppServices.Settings.CourtsApiToken;
        UpdateTokenStatus();
    }

    private void UpdateTokenStatus()
    {
        CourtsTokenStatus = string.IsNullOrWhiteSpace(CourtsApiToken)
            ? "Токен не задан"
            : "Токен сохранён локально";
    }

    partial void OnSelectedFeeModeIndexChanged(int value)
    {
        // Out-of-range indexes, such as -1, leave the stored mode unchanged.
        if (value is >= 0 and <= 2)
            AppServices.Settings.FeeMode = (FeeMode)value;
    }

    partial void OnSelectedThemeIndexChanged(int value)
    {
        AppServices.Settings.ThemeName = value switch { 1 => "Light", 2 => "Dark", _ => "Default" };
        App.MainWindow?.ApplyAppTheme();
    }

    partial void OnCourtsApiTokenChanged(string value)
    {
        AppServices.Settings.CourtsApiToken = value ?? "";
        UpdateTokenStatus();
    }
}
