using System.Text.Json;

namespace Gosposhlina.App.Services;

/// <summary>
/// The calculator's workspace (state, memory, history) in one JSON file in the app's local data.
/// </summary>
public sealed class CalculatorWorkspaceStorage
{
    private const string FileName = "calculator-workspace.json";

    /// <summary>
    /// A missing file gives null and no warning; an unreadable or damaged one gives null and a
    /// warning to show.
    /// </summary>
    public CalculatorWorkspaceState? Load(out string warning)
    {
        warning = "";
        var path = Path.Combine(AppDataStore.Current.LocalPath, FileName);
        try
        {
            if (!File.Exists(path)) return null;
            var state = JsonSerializer.Deserialize<CalculatorWorkspaceState>(File.ReadAllText(path));
            if (state is { Arithmetic: not null, History: not null }) return state;
            warning = "Сохранённые расчёты повреждены и не загружены.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            warning = $"Не удалось загрузить сохранённые расчёты: {ex.Message}";
        }
        return null;
    }

    public void Save(CalculatorWorkspaceState state) =>
        AppDataStore.WriteFile(FileName, JsonSerializer.Serialize(state));
}
