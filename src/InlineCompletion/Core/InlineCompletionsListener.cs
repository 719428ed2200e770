using System;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using PriteDor.Extension.ExtHost.LanguageFeatures;
using PriteDor.Extension.Logging;

namespace PriteDor.Extension.InlineCompletion.Core
{
    // SKELETON: issue 5 fills this in.
    internal class InlineCompletionsListener
    {
        public InlineCompletionsListener(ITextDocumentFactoryService textDocumentFactoryService, ExtHostLanguageFeatures languageFeatures, ICopilotOutputWindow outputWindow, SuggestionServiceBase suggestionService, JoinableTaskContext joinableTaskContext)
        {
        }

        public void TextViewCreated(IWpfTextView textView) => throw new NotImplementedException();
    }
}
