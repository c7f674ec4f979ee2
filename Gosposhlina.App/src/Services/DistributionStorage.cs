using System.Text.Json;
using Gosposhlina.Core.Distribution;

namespace Gosposhlina.App.Services;

/// <summary>
/// The distribution screen's case in one JSON file in the app's local data.
/// </summary>
public sealed class DistributionStorage
{
    private const string FileName = "distribution-case.json";

    private static string FilePath => Path.Combine(AppDataStore.Current.LocalPath, FileName);

    /// <summary>
    /// A missing or damaged file gives the empty case.
    /// </summary>
    public DistributionCase LoadOrEmpty()
    {
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<DistributionCase>(File.ReadAllText(FilePath)) is { } saved)
                return saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // A case that cannot be read is replaced by the empty one.
        }
        return DistributionCaseFactory.Empty();
    }

    public void Save(DistributionCase distributionCase) =>
        AppDataStore.WriteFile(FileName, JsonSerializer.Serialize(distributionCase));

    public void Reset() => File.Delete(FilePath);
}
