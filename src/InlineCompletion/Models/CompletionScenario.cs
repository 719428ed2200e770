namespace PriteDor.Extension.InlineCompletion.Models
{
    // SKELETON: issue 5 checks the values against the SDK's ProposalScenario.
    public enum CompletionScenario
    {
        ExplicitInvocation,
        TypeChar,
        Return,
        CaretMove,
        CompletedProposal
    }
}
