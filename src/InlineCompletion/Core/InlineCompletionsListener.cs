/*
 * Setup happens in two steps: the item provider is got or created at once, then a suggestion
 * provider is registered asynchronously. The instance and the explicit invocation action are
 * stored in the view's properties only after a manager is returned and the view is still open.
 * Until then, InlineCompletionsInstance.Get returns null for the view. On close, the stored
 * properties are removed before the manager is disposed.
 */
using System;
using System.Threading;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using PriteDor.Extension.ExtHost.LanguageFeatures;
using PriteDor.Extension.InlineCompletion.Models;
using PriteDor.Extension.InlineCompletion.Provider;
using PriteDor.Extension.Listener;
using PriteDor.Extension.Logging;

namespace PriteDor.Extension.InlineCompletion.Core
{
    /// <summary>
    /// Sets up inline completions for each code editor view: the item provider, the instance, a
    /// suggestion provider registered with Visual Studio's suggestion service, and the view property
    /// the trigger completion command invokes. All of it is removed when the view closes.
    /// </summary>
    internal class InlineCompletionsListener
    {
        /// <summary>
        /// The name this listener registers its suggestion provider under for every view.
        /// </summary>
        private const string ProviderName = "PriteDor.InlineCompletions";
        /// <summary>
        /// Property key for an Action&lt;CompletionScenario&gt; that queues a request at the caret;
        /// the trigger completion command reads the view property under this same key.
        /// </summary>
        private const string ExplicitInvocationProperty = "ExplicitInvocation.EnqueueProposal";

        private readonly ITextDocumentFactoryService _textDocumentFactoryService;
        private readonly ExtHostLanguageFeatures _languageFeatures;
        private readonly ICopilotOutputWindow _outputWindow;
        private readonly SuggestionServiceBase _suggestionService;
        private readonly JoinableTaskFactory _joinableTaskFactory;

        public InlineCompletionsListener(ITextDocumentFactoryService textDocumentFactoryService, ExtHostLanguageFeatures languageFeatures, ICopilotOutputWindow outputWindow, SuggestionServiceBase suggestionService, JoinableTaskContext joinableTaskContext)
        {
            _textDocumentFactoryService = textDocumentFactoryService;
            _languageFeatures = languageFeatures;
            _outputWindow = outputWindow;
            _suggestionService = suggestionService;
            _joinableTaskFactory = joinableTaskContext.Factory;
        }

        public void TextViewCreated(IWpfTextView textView)
        {
            // Views without a file on disk have nothing the host can complete.
            if (!EditorWindowValidator.IsValidCodeEditor(textView)
                || !_textDocumentFactoryService.TryGetTextDocument(textView.TextDataModel.DocumentBuffer, out var document))
            {
                return;
            }

            // Got or created before registration starts, so the provider exists even when no
            // manager is returned or registration fails.
            var provider = InlineCompletionItemProvider.GetOrCreate(textView, document, _languageFeatures, _outputWindow);
            // TextViewCreated returns before the instance exists. Failures inside this task are
            // caught and logged below rather than thrown to the caller.
            _ = _joinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    // Null when a provider with this name is already registered for the view.
                    var manager = await _suggestionService.TryRegisterProviderAsync(new SuggestionProviderBase(), textView, ProviderName, CancellationToken.None);
                    if (manager == null)
                    {
                        return;
                    }

                    // The view and its properties are touched only on the main thread, and the
                    // registration may resume elsewhere.
                    await _joinableTaskFactory.SwitchToMainThreadAsync();
                    // The view can close while the registration runs.
                    if (textView.IsClosed)
                    {
                        // No property has been set yet, so disposing the manager is the only
                        // cleanup needed.
                        await manager.DisposeAsync();
                        return;
                    }

                    var instance = new InlineCompletionsInstance(textView, provider, manager, _suggestionService, _joinableTaskFactory);
                    // Keyed by the type, which is what InlineCompletionsInstance.Get looks up.
                    textView.Properties[typeof(InlineCompletionsInstance)] = instance;
                    // The caret is read when the action runs, not when it is stored, so an
                    // explicit request uses the position at that moment.
                    textView.Properties[ExplicitInvocationProperty] = new Action<CompletionScenario>(scenario =>
                        instance.EnqueueProposal(textView.Caret.Position.VirtualBufferPosition, null, scenario));

                    // The properties are removed before disposal starts, so Get returns null for a
                    // closed view.
                    textView.Closed += (sender, e) =>
                    {
                        textView.Properties.RemoveProperty(typeof(InlineCompletionsInstance));
                        textView.Properties.RemoveProperty(ExplicitInvocationProperty);
                        textView.Properties.RemoveProperty("InlineCompletionItemProvider");
                        // Disposal is asynchronous, so it is started from this synchronous handler
                        // without being awaited.
                        _ = _joinableTaskFactory.RunAsync(() => manager.DisposeAsync());
                    };
                }
                catch (Exception ex)
                {
                    // A failure here leaves the view without an instance or invocation action;
                    // this log entry is the only trace of it.
                    Logger.Error(typeof(InlineCompletionsListener), $"Inline completion setup failed: {ex.Message} {ex.StackTrace}");
                }
            });
        }
    }
}
