using Gosposhlina.Core.Courts;

namespace Gosposhlina.App.ViewModels;

/// <summary>
/// Read-only shell around an existing Core <see cref="Court"/>.
/// </summary>
public sealed class CourtListItemViewModel
{
    public CourtListItemViewModel(Court court)
    {
        cl = court;
        Court = cl;
    }

    private readonly Court cl;

    public Court Court { get; }

    public string Name => cl.Name;
    public string Code => cl.CodeOrDash;
    public string Type => cl.TypeLabel;
    /// <summary>
    /// Null, empty or whitespace-only addresses display as a dash, so the column never shows blank.
    /// </summary>
    public string Address => string.IsNullOrWhiteSpace(cl.Address) ? "—" : cl.Address;
}
