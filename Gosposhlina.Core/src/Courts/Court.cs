namespace Gosposhlina.Core.Courts;

/// <summary>
/// A court with its contacts and the details for paying state duty to it.
/// </summary>
public sealed class Court
{
    public string Name { get; set; } = "";
    public string? Code { get; set; }
    public string? Address { get; set; }
    public string? Website { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? PaymentReceiver { get; set; }
    public string? Inn { get; set; }
    public string? Kpp { get; set; }
    public string? Bank { get; set; }
    public string? Bik { get; set; }
    public string? PersonalAccount { get; set; }
    public string? CorrAccount { get; set; }
    public string? Oktmo { get; set; }
    public CourtTypeInfo? CourtType { get; set; }

    /// <summary>
    /// The higher courts, nearest first.
    /// </summary>
    public List<HigherCourt> Hierarchy { get; set; } = [];

    public string CodeOrDash => string.IsNullOrWhiteSpace(Code) ? "—" : Code;
    public string TypeLabel => CourtType?.Name ?? "—";
}

public sealed class HigherCourt
{
    public string Name { get; set; } = "";
}

/// <summary>
/// A court type with the budget classification code (КБК) of its state duty.
/// </summary>
public sealed class CourtTypeInfo
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Kbk { get; set; }
}
