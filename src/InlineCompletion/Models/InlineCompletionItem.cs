/*
 * Represents one inline completion suggestion as a ProposalBase proposal for the Visual Studio
 * suggestion UI, together with a plain line/column range type. The item records the caret where it
 * was proposed, the text to insert and its edits. CheckPrefixMatch tells a caller whether what has
 * been typed since then still agrees with the start of that text. CompletionRange only stores four
 * ints.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;

namespace PriteDor.Extension.InlineCompletion.Models
{
    /// <summary>
    /// 内联补全项
    /// </summary>
    internal class InlineCompletionItem : ProposalBase
    {
        public string Id { get; }
        public string InsertText { get; }
        public CompletionScenario Scenario { get; }
        public DateTime CreatedAt { get; }
        public EditDisplayStyle EditStyle { get; }
        public TipStyle TipStyle { get; }

        public override IReadOnlyList<ProposedEdit> Edits { get; }

        public override VirtualSnapshotPoint Caret { get; }

        public override CompletionState CompletionState { get; }

        public override ProposalFlags Flags { get; }

        public InlineCompletionItem(
            string id,
            string insertText,
            VirtualSnapshotPoint caret,
            IReadOnlyList<ProposedEdit> edits,
            ProposalFlags flags,
            CompletionState completionState,
            CompletionScenario scenario,
            EditDisplayStyle editStyle = default,
            TipStyle tipStyle = default)
        {
            // A null id gets a fresh GUID, and a null insert text becomes empty, so
            // CheckPrefixMatch can use InsertText without a null check.
            Id = id ?? Guid.NewGuid().ToString();
            InsertText = insertText ?? string.Empty;
            Caret = caret;
            Edits = edits;
            Flags = flags;
            CompletionState = completionState;
            Scenario = scenario;
            EditStyle = editStyle;
            TipStyle = tipStyle;
            // Local time at construction.
            CreatedAt = DateTime.Now;
        }

        /// <summary>
        /// 检查 ghost text 的剩余文本是否匹配插入文本
        /// </summary>
        internal bool CheckPrefixMatch(VirtualSnapshotPoint caret)
        {
            try
            {
                var startCaret = Caret.Position;
                var currentCaret = caret.Position;

                // A caret that has moved back before the proposal point never matches.
                if (currentCaret.Position < startCaret.Position)
                    return false;

                var snapshot = currentCaret.Snapshot;
                // Proposed at offset 100 with InsertText "foreach", a caret now at 103 with "for"
                // at 100..103 gives typedLength 3 and a match; no typing at all also matches.
                var typedLength = currentCaret.Position - startCaret.Position;

                // Typing more than the suggestion holds cannot match.
                if (typedLength > InsertText.Length)
                    return false;

                if (typedLength > 0)
                {
                    // The original caret's offset is used on the current snapshot as it is,
                    // without translating between snapshots.
                    var typedText = snapshot.GetText(startCaret.Position, typedLength);
                    var expectedPrefix = InsertText.Substring(0, typedLength);
                    if (!string.Equals(typedText, expectedPrefix, StringComparison.Ordinal))
                        return false;
                }

                return true;
            }
            catch
            {
                // Any exception, such as a range outside the snapshot, counts as no match.
                return false;
            }
        }

    }

    /// <summary>
    /// 补全范围
    /// </summary>
    internal class CompletionRange
    {
        public int StartLine { get; }
        public int StartColumn { get; }
        public int EndLine { get; }
        public int EndColumn { get; }

        public CompletionRange(int startLine, int startColumn, int endLine, int endColumn)
        {
            StartLine = startLine;
            StartColumn = startColumn;
            EndLine = endLine;
            EndColumn = endColumn;
        }
    }
}
