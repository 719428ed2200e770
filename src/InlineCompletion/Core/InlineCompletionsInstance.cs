using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Text.Editor;
using PriteDor.Extension.InlineCompletion.Models;
using PriteDor.Extension.InlineCompletion.Provider;

namespace PriteDor.Extension.InlineCompletion.Core
{
    // SKELETON: issue 5 fills this in.
    internal class InlineCompletionsInstance
    {
        public static InlineCompletionsInstance Get(ITextView view) => throw new NotImplementedException();

        public ITextView View { get; }

        public IInlineCompletionItemProvider CompletionProvider { get; }

        public InlineCompletionSession CurrentSession { get; set; }

        public string PendingCommand { get; set; }

        public bool HasActiveCompletion() => throw new NotImplementedException();

        public void EnqueueProposal(VirtualSnapshotPoint caret, CompletionState completionState, CompletionScenario scenario) => throw new NotImplementedException();

        public System.Threading.Tasks.Task DisplayProposalAsync(InlineCompletionItem item, System.Threading.CancellationToken token) => throw new NotImplementedException();

        public void MarkPendingCompletion() => throw new NotImplementedException();

        public bool ExecuteTabCommand() => throw new NotImplementedException();

        public bool ExecuteEscapeCommand() => throw new NotImplementedException();

        public void ExecuteReturnCommand() => throw new NotImplementedException();

        public void ExecuteTypeCharCommand(char typedChar) => throw new NotImplementedException();
    }
}
