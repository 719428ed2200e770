using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using PriteDor.Extension.InlineCompletion.Models;

namespace PriteDor.Extension.InlineCompletion.Provider
{
    /// <summary>
    /// Asks the host for inline completion items of a view and tells it when one is shown, accepted or
    /// dismissed.
    /// </summary>
    internal interface IInlineCompletionItemProvider
    {
        Task<IReadOnlyList<InlineCompletionItem>> ProvideInlineCompletionItemsAsync(Microsoft.VisualStudio.Text.Editor.IWpfTextView textView, SnapshotPoint caretPosition, CompletionScenario scenario, char triggerCharacter, CancellationToken cancellationToken);

        void HandleDidShowCompletionItem(InlineCompletionItem item, CancellationToken cancellationToken);

        void HandleDidAcceptCompletionItem(InlineCompletionItem item, CompletionAction action, CancellationToken cancellationToken);

        void HandleDidDismissCompletionItem(InlineCompletionItem item, CompletionAction action, CancellationToken cancellationToken);
    }
}
