using System;

namespace PriteDor.Extension.InlineCompletion.Core
{
    // SKELETON: issue 5 fills this in.
    public class CompletionSyncManager
    {
        public static CompletionSyncManager Instance { get; } = new CompletionSyncManager();

        public bool IsCompletionRequestValid(DateTime requestTime) => throw new NotImplementedException();
    }
}
