using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PriteDor.Extension.InlineCompletion.Models;

namespace PriteDor.Extension.InlineCompletion.Core
{
    /// <summary>
    /// Inline completion session.
    /// </summary>
    /// <remarks>
    /// Supports keyboard interaction, no timers needed.
    /// </remarks>
    internal class InlineCompletionSession
    {
        /// <summary>
        /// Holds at most one suggestion at a time. Showing a new item replaces the current one
        /// without raising a dismiss event.
        /// </summary>
        private readonly IWpfTextView _textView;
        private InlineCompletionItem _currentItem;
        private bool _isActive;

        #region Public Properties
        public InlineCompletionItem CurrentItem => _currentItem;

        public bool IsActive => _isActive;
        #endregion

        #region Session Events
        public event EventHandler<InlineCompletionItem> CompletionShown;

        public event EventHandler<(InlineCompletionItem Item, CompletionAction Action)> CompletionAccepted;

        public event EventHandler<(InlineCompletionItem Item, CompletionAction Action)> CompletionDismissed;
        #endregion

        #region Constructor
        /// <summary>
        /// 初始化补全会话
        /// </summary>
        /// <param name="textView">WpfTextView</param>
        public InlineCompletionSession(IWpfTextView textView)
        {
            _textView = textView ?? throw new ArgumentNullException(nameof(textView));
            _isActive = false;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Shows a completion item.
        /// </summary>
        public async Task ShowCompletionAsync(InlineCompletionItem item, CancellationToken cancellationToken)
        {
            // Null or empty text is ignored, and the previous item stays active.
            if (item == null || string.IsNullOrEmpty(item.InsertText))
            {
                return;
            }

            _currentItem = item;
            _isActive = true;

            // Fire shown event
            CompletionShown?.Invoke(this, item);

            await Task.CompletedTask; // Async signature, no actual async work
        }

        /// <summary>
        /// Accepts the current completion.
        /// </summary>
        public async Task AcceptCompletionAsync(CompletionAction action, CancellationToken cancellationToken)
        {
            // Accepting with nothing shown does nothing and raises no event, so a repeated key is
            // harmless.
            if (!_isActive || _currentItem == null)
            {
                return;
            }

            var completionItem = _currentItem;
            // The flag is cleared before the event is raised, so a handler that calls accept or
            // dismiss again returns early.
            _isActive = false;

            // Fire accepted event
            CompletionAccepted?.Invoke(this, (completionItem, action));

            // CurrentItem still returns the item while this await runs; it is cleared only after
            // insertion finishes or throws. If it throws, the item is left set while the session
            // is inactive.
            await InsertCompletionTextAsync(completionItem, cancellationToken);

            // Clear local state - rendering is handled externally
            _currentItem = null;
        }

        /// <summary>
        /// Dismisses the current completion.
        /// </summary>
        public Task DismissCompletionAsync(CompletionAction action, CancellationToken cancellationToken)
        {
            if (!_isActive || _currentItem == null)
            {
                return Task.CompletedTask;
            }

            var completionItem = _currentItem;
            // The flag is cleared before the event fires, for the same re-entrancy reason as in
            // accept.
            _isActive = false;

            // Fire dismissed event
            CompletionDismissed?.Invoke(this, (completionItem, action));

            // Clear local state - rendering is handled externally
            _currentItem = null;

            return Task.CompletedTask;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs the insertion step for an accepted completion.
        /// Currently performs no edit on the editor buffer.
        /// </summary>
        private async Task InsertCompletionTextAsync(InlineCompletionItem item, CancellationToken cancellationToken)
        {
            if (item == null || string.IsNullOrEmpty(item.InsertText))
            {
                return;
            }

            // A cancelled token makes this throw TaskCanceledException, which the accept call
            // propagates to its caller.
            await Task.Run(() =>
            {
            }, cancellationToken);
        }

        #endregion
    }
}
