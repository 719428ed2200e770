using System;

namespace PriteDor.Extension.InlineCompletion.Core
{
    // SKELETON: issue 5 fills this in.
    public class CompletionSyncManager
    {
        public static CompletionSyncManager Instance { get; } = new CompletionSyncManager();

        public bool IsCompletionRequestValid(DateTime requestTime) => throw new NotImplementedException();

        /// <summary>
        /// Set by ExtHostDocuments around sending a text change to the host.
        /// </summary>
        public bool IsDocumentChanging { get; private set; }

        public DateTime LastDocumentChangeTime { get; private set; }

        public void BeginDocumentChange()
        {
            IsDocumentChanging = true;
            LastDocumentChangeTime = DateTime.Now;
        }

        public void EndDocumentChange() => IsDocumentChanging = false;
    }
}
