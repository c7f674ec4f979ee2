using Microsoft.Windows.Storage;

namespace Gosposhlina.App.Services;

internal static class AppDataStore
{
    /// <summary>
    /// Settings are keyed by these two names; changing either opens a different, empty store.
    /// </summary>
    public static ApplicationData Current { get; } = ApplicationData.GetForUnpackaged("Soltedex", "YuristGosposhlina");

    /// <summary>
    /// A missing key gives null.
    /// </summary>
    public static object? ReadSetting(string key) =>
        Current.LocalSettings.Values.TryGetValue(key, out var value) ? value : null;
}
