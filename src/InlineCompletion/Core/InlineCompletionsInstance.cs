using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using PriteDor.Extension.InlineCompletion.Models;
using PriteDor.Extension.InlineCompletion.Provider;
using PriteDor.Extension.Logging;

namespace PriteDor.Extension.InlineCompletion.Core
{
    /// <summary>
    /// Inline completions of one editor view.
    /// </summary>
    /// <remarks>
    /// Supports keyboard interaction, no timers needed. The shown suggestion lives in Visual Studio's
    /// suggestion session; this class asks for it, shows it, accepts it and dismisses it.
    /// </remarks>
    internal class InlineCompletionsInstance
    {
        /// <summary>
        /// Holds at most one suggestion session at a time. Showing a new suggestion replaces the
        /// current one.
        /// </summary>
        private readonly IWpfTextView _textView;
        private readonly SuggestionManagerBase _suggestionManager;
        private readonly SuggestionServiceBase _suggestionService;
        private readonly JoinableTaskFactory _joinableTaskFactory;
        private bool _hasPendingCompletion;

        #region Public Properties
        public IWpfTextView View => _textView;

        public IInlineCompletionItemProvider CompletionProvider { get; }

        public SuggestionSessionBase CurrentSession { get; set; }

        /// <summary>
        /// The command bound to Tab or Escape, stored by the key binding handlers for the inline
        /// handlers to run after the accept or dismiss.
        /// </summary>
        public string PendingCommand { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// 初始化补全实例
        /// </summary>
        /// <param name="textView">WpfTextView</param>
        public InlineCompletionsInstance(IWpfTextView textView, IInlineCompletionItemProvider completionProvider, SuggestionManagerBase suggestionManager, SuggestionServiceBase suggestionService, JoinableTaskFactory joinableTaskFactory)
        {
            _textView = textView ?? throw new ArgumentNullException(nameof(textView));
            CompletionProvider = completionProvider;
            _suggestionManager = suggestionManager;
            _suggestionService = suggestionService;
            _joinableTaskFactory = joinableTaskFactory;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// The instance the listener stored in the view's properties, or null for a view without one.
        /// </summary>
        public static InlineCompletionsInstance Get(ITextView view)
        {
            return view.Properties.TryGetProperty(typeof(InlineCompletionsInstance), out InlineCompletionsInstance instance) ? instance : null;
        }

        /// <summary>
        /// True while the proposal shown in the view is the one of our current session.
        /// </summary>
        public bool HasActiveCompletion()
        {
            return CurrentSession?.Proposal is { } proposal && _suggestionService.GetDisplayedProposal(_textView) == proposal;
        }

        /// <summary>
        /// Asks the provider for a completion at the caret and shows the first item. Requests run one
        /// after another in the suggestion manager's queue; a queued request is dropped when a newer
        /// one is queued behind it.
        /// </summary>
        public void EnqueueProposal(VirtualSnapshotPoint caret, CompletionState completionState, CompletionScenario scenario, char triggerCharacter = '\0')
        {
            _suggestionManager.EnqueueAction(nameof(EnqueueProposal), () => RequestProposalAsync(caret, scenario, triggerCharacter), nameof(EnqueueProposal));
        }

        /// <summary>
        /// Shows a completion item in the current session.
        /// </summary>
        public async Task DisplayProposalAsync(InlineCompletionItem item, CancellationToken cancellationToken)
        {
            // Null or empty text is ignored, and the previous item stays shown.
            if (CurrentSession == null || item == null || string.IsNullOrEmpty(item.InsertText))
            {
                return;
            }

            await CurrentSession.DisplayProposalAsync(item, cancellationToken);
            CompletionProvider.HandleDidShowCompletionItem(item, cancellationToken);
        }

        /// <summary>
        /// The provider dropped a result made stale by a document change; the running request asks
        /// again once it returns.
        /// </summary>
        public void MarkPendingCompletion()
        {
            _hasPendingCompletion = true;
        }

        /// <summary>
        /// Accepts the shown suggestion; true when it did, so Tab is consumed.
        /// </summary>
        public bool ExecuteTabCommand()
        {
            // Accepting with nothing shown does nothing, so a repeated key is harmless.
            if (CurrentSession == null || !HasActiveCompletion())
            {
                return false;
            }

            return CurrentSession.CommitSuggestion(false);
        }

        /// <summary>
        /// Dismisses the shown suggestion; true when there was one, so Escape is consumed.
        /// </summary>
        public bool ExecuteEscapeCommand()
        {
            if (CurrentSession == null || !HasActiveCompletion())
            {
                return false;
            }

            var session = CurrentSession;
            CurrentSession = null;
            _joinableTaskFactory.Run(() => session.DismissAsync(ReasonForDismiss.DismissedAfterUserEscape, VsShellUtilities.ShutdownToken));
            return true;
        }

        /// <summary>
        /// Asks for a completion on the new line, unless our suggestion is still shown because its
        /// text began with the newline.
        /// </summary>
        public void ExecuteReturnCommand()
        {
            if (!HasActiveCompletion())
            {
                EnqueueProposal(_textView.Caret.Position.VirtualBufferPosition, null, CompletionScenario.Return);
            }
        }

        /// <summary>
        /// Asks for a completion after a typed character. Typing that matches the shown suggestion
        /// keeps it; a mismatch is handled in InlineCompletionSuggestion.OnProposalUpdatedAsync.
        /// </summary>
        public void ExecuteTypeCharCommand(char typedChar)
        {
            if (!HasActiveCompletion())
            {
                EnqueueProposal(_textView.Caret.Position.VirtualBufferPosition, null, CompletionScenario.TypeChar, typedChar);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs one queued request: asks the provider, then shows the first item in a new suggestion
        /// session.
        /// </summary>
        private async Task RequestProposalAsync(VirtualSnapshotPoint caret, CompletionScenario scenario, char triggerCharacter)
        {
            try
            {
                // The request waited in the queue, so the caret is moved onto the current snapshot.
                var position = caret.TranslateTo(_textView.TextSnapshot).Position;
                var items = await CompletionProvider.ProvideInlineCompletionItemsAsync(_textView, position, scenario, triggerCharacter, VsShellUtilities.ShutdownToken);
                await _joinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                if (_textView.IsClosed)
                {
                    return;
                }

                if (_hasPendingCompletion)
                {
                    _hasPendingCompletion = false;
                    EnqueueProposal(_textView.Caret.Position.VirtualBufferPosition, null, scenario, triggerCharacter);
                    return;
                }

                if (items.Count == 0)
                {
                    return;
                }

                // A session still open, as when the command asks again while a suggestion is shown,
                // is closed before a new one is opened.
                if (CurrentSession != null)
                {
                    await CurrentSession.DismissAsync(ReasonForDismiss.DismissedBySession, VsShellUtilities.ShutdownToken);
                    CurrentSession = null;
                }

                // Null when the manager cannot show a suggestion now.
                var session = await _suggestionManager.TryDisplaySuggestionAsync(new InlineCompletionSuggestion(this, items), VsShellUtilities.ShutdownToken);
                if (session == null)
                {
                    return;
                }

                CurrentSession = session;
                await DisplayProposalAsync(items[0], VsShellUtilities.ShutdownToken);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(InlineCompletionsInstance), $"Inline completion request failed: {ex.Message} {ex.StackTrace}");
            }
        }

        #endregion
    }
}
