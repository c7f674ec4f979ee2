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

    /// <summary>
    /// Writes a file in LocalPath through a temporary file, so the target holds either the old or
    /// the complete new text. IO and access errors reach the caller.
    /// </summary>
    public static void WriteFile(string name, string text)
    {
        Directory.CreateDirectory(Current.LocalPath);
        var target = Path.Combine(Current.LocalPath, name);
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, text);
            File.Move(temp, target, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
