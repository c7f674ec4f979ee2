using Gosposhlina.Core.Courts;

namespace Gosposhlina.App.ViewModels;

/// <summary>
/// Read-only shell around an existing Core <see cref="Court"/>.
/// </summary>
public sealed class CourtListItemViewModel
{
    public CourtListItemViewModel(Court court)
    {
        Court = court;
    }

    public Court Court { get; }

    public string Name => Court.Name;
    public string Code => Court.CodeOrDash;
    public string Type => Court.TypeLabel;
    /// <summary>
    /// Null, empty or whitespace-only addresses display as a dash, so the column never shows blank.
    /// </summary>
    public string Address => string.IsNullOrWhiteSpace(Court.Address) ? "—" : Court.Address;
}
