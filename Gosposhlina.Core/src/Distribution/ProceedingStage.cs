namespace Gosposhlina.Core.Distribution;

/// <summary>
/// One stage of the proceedings. A higher stage names the stage it reviewed in ParentStageId.
/// </summary>
public sealed class ProceedingStage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public StageType StageType { get; set; }
    public string CourtName { get; set; } = "";
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public StageResult Result { get; set; }
    public EffectOnPreviousResult EffectOnPreviousResult { get; set; }
    public Guid? ParentStageId { get; set; }
    public string Notes { get; set; } = "";
}
