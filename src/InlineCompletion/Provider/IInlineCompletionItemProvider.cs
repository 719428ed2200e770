using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using PriteDor.Extension.InlineCompletion.Models;

namespace PriteDor.Extension.InlineCompletion.Provider
{
    // SKELETON: issue 5 checks the four methods' signatures.
    internal interface IInlineCompletionItemProvider
    {
        Task<IReadOnlyList<InlineCompletionItem>> ProvideInlineCompletionItemsAsync(Microsoft.VisualStudio.Text.Editor.IWpfTextView textView, SnapshotPoint caretPosition, CompletionScenario scenario, char triggerCharacter, CancellationToken cancellationToken);

        void HandleDidShowCompletionItem(InlineCompletionItem item, CancellationToken cancellationToken);

        void HandleDidAcceptCompletionItem(InlineCompletionItem item, CompletionAction action, CancellationToken cancellationToken);

        void HandleDidDismissCompletionItem(InlineCompletionItem item, CompletionAction action, CancellationToken cancellationToken);
    }
}
