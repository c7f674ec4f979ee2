namespace Gosposhlina.Core.Distribution;

public static class DistributionCaseFactory
{
    /// <summary>
    /// The case a distribution starts from: a claimant and a defendant on their sides, the first
    /// instance with their roles, and the original monetary claim of 100 000 between them.
    /// </summary>
    public static DistributionCase Empty()
    {
        // The role on the participant matches the role given in the first stage below, so a new
        // case starts with the two in agreement.
        var claimant = new Participant { Name = "Истец", Role = ParticipantRole.Claimant };
        var defendant = new Participant { Name = "Ответчик", Role = ParticipantRole.Defendant };
        var claimantSide = new SideGroup { SideType = SideType.ClaimantSide };
        var defendantSide = new SideGroup { SideType = SideType.DefendantSide };
        // Both stage roles and the claim point at this stage's Id. It has no ParentStageId because
        // it reviews no other stage.
        var firstInstance = new ProceedingStage { StageType = StageType.FirstInstance };
        return new DistributionCase
        {
            CourtSystem = CourtSystem.Gpk,
            Participants = [claimant, defendant],
            SideGroups = [claimantSide, defendantSide],
            Stages = [firstInstance],
            ParticipantRoles =
            [
                new ParticipantRoleInStage { ParticipantId = claimant.Id, StageId = firstInstance.Id, Role = ParticipantRole.Claimant, SideGroupId = claimantSide.Id },
                new ParticipantRoleInStage { ParticipantId = defendant.Id, StageId = firstInstance.Id, Role = ParticipantRole.Defendant, SideGroupId = defendantSide.Id }
            ],
            Claims =
            [
                new Claim
                {
                    // The claim refers to its stage and parties by Id only, so these objects must
                    // stay in the case lists built above.
                    StageId = firstInstance.Id,
                    ClaimType = ClaimType.OriginalClaim,
                    ClaimantParticipantId = claimant.Id,
                    RespondentParticipantIds = [defendant.Id],
                    Subject = "Первоначальный иск",
                    AmountClaimed = 100_000
                }
            ]
        };
    }
}
