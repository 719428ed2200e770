namespace PriteDor.Extension.InlineCompletion.Models
{
    /// <summary>
    /// How a shown inline completion ended; passed with both the accept and the dismiss
    /// notifications.
    /// </summary>
    public enum CompletionAction
    {
        Accepted,
        Cancelled,
        CancelledByEscape,
        CancelledByBackspace,
        CancelledByCaretMove
    }
}
