using System;

namespace PriteDor.Extension.InlineCompletion.Core
{
    /// <summary>
    /// Keeps inline completion requests in step with the document changes sent to the host: a request
    /// is stale while a change is being sent, or once a change was sent after the request was made.
    /// </summary>
    public class CompletionSyncManager
    {
        public static CompletionSyncManager Instance { get; } = new CompletionSyncManager();

        private readonly object _lock = new object();

        private int _changesBeingSent;

        private DateTime _lastChangeSent = DateTime.MinValue;

        /// <summary>
        /// Called by ExtHostDocuments before it sends a document change to the host.
        /// </summary>
        public void BeginDocumentChange()
        {
            lock (_lock)
            {
                _changesBeingSent++;
            }
        }

        /// <summary>
        /// Called by ExtHostDocuments once the change was sent; requests made before now are stale.
        /// </summary>
        public void EndDocumentChange()
        {
            lock (_lock)
            {
                _changesBeingSent--;
                _lastChangeSent = DateTime.Now;
            }
        }

        /// <summary>
        /// A request made in the same clock tick as the last change counts as made after it, since
        /// typing sends the change before it asks for a completion.
        /// </summary>
        public bool IsCompletionRequestValid(DateTime requestTime)
        {
            lock (_lock)
            {
                return _changesBeingSent == 0 && requestTime >= _lastChangeSent;
            }
        }
    }
}
