namespace PriteDor.Extension.InlineCompletion.Models
{
    /// <summary>
    /// What asked for an inline completion; each value equals the SDK's ProposalScenario member of the
    /// same name.
    /// </summary>
    public enum CompletionScenario
    {
        TypeChar = 1,
        Return = 2,
        CaretMove = 3,
        CompletedProposal = 5,
        ExplicitInvocation = 6
    }
}
