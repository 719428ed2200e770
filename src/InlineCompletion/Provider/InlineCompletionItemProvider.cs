/*
 * Supplies Visual Studio inline completions for one text view by asking the extension host's
 * language features for completions at the caret and turning the first usable one into a single
 * proposal. One provider is cached in each view's property bag. A request stamps its start time
 * and is dropped if CompletionSyncManager rejects that time before or after the host call, or if a
 * newer request started meanwhile. The show, accept and dismiss handlers set or clear the
 * completion hint. Accepting, and dismissing with Escape, send the host the command bound to Tab
 * or Escape. ProcessInsertText expands tabs, turns line breaks into CRLF and strips the part of
 * the first line already typed.
 */
using Microsoft.VisualStudio.Language.Proposals;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriteDor.Extension.ExtHost.LanguageFeatures.InlineCompletion;
using PriteDor.Extension.InlineCompletion.Core;
using PriteDor.Extension.InlineCompletion.Models;
using PriteDor.Extension.Logging;

namespace PriteDor.Extension.InlineCompletion.Provider
{
    /// <summary>
    /// Inline completion item provider
    /// </summary>
    internal class InlineCompletionItemProvider : IInlineCompletionItemProvider
    {
        private readonly ITextDocument _document;
        private readonly ExtHost.LanguageFeatures.ExtHostLanguageFeatures _languageFeatures;
        private readonly ICopilotOutputWindow _outputWindow;
        private readonly IWpfTextView _textView;
        private Timer _debounceTimer;
        private const int DebounceDelayMs = 50; // 防抖延迟时间（毫秒）
        private readonly object _debounceLock = new object();
        /// <summary>
        /// Time of the newest request; each request compares its own stamp with it after the await,
        /// so only the latest result gets through.
        /// </summary>
        private DateTime _lastCompletionRequestTime = DateTime.MinValue; // 最后一次补全请求时间

        public InlineCompletionItemProvider(ITextDocument document, ExtHost.LanguageFeatures.ExtHostLanguageFeatures languageFeatures, ICopilotOutputWindow outputWindow, IWpfTextView textView)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _languageFeatures = languageFeatures ?? throw new ArgumentNullException(nameof(languageFeatures));
            // Only the output window may be null.
            _outputWindow = outputWindow;
            _textView = textView ?? throw new ArgumentNullException(nameof(textView));
        }

        /// <summary>
        /// Gets or creates an InlineCompletionItemProvider instance from TextView properties
        /// </summary>
        /// <param name="textView">The text view</param>
        /// <param name="document">The text document</param>
        /// <param name="languageFeatures">The language features</param>
        /// <returns>InlineCompletionItemProvider instance</returns>
        public static InlineCompletionItemProvider GetOrCreate(IWpfTextView textView, ITextDocument document, ExtHost.LanguageFeatures.ExtHostLanguageFeatures languageFeatures, ICopilotOutputWindow outputWindow)
        {
            // The first call for a view creates the provider; later calls return it and ignore the
            // document and features they pass.
            return textView.Properties.GetOrCreateSingletonProperty(
                "InlineCompletionItemProvider",
                () => new InlineCompletionItemProvider(document, languageFeatures, outputWindow, textView));
        }


        public async Task<IReadOnlyList<InlineCompletionItem>> ProvideInlineCompletionItemsAsync(
            IWpfTextView textView,
            SnapshotPoint caretPosition,
            CompletionScenario scenario,
            char triggerCharacter,
            CancellationToken cancellationToken)
        {
            DateTime completionRequestTime = DateTime.Now;
            // Stamped before any await, so a later request overwrites it while this one is still
            // waiting on the host.
            _lastCompletionRequestTime = completionRequestTime;

            try
            {
                // 检查是否同步处于异步补全的阻塞中, 如果是则直接取消掉此次请求
                if (!CompletionSyncManager.Instance.IsCompletionRequestValid(completionRequestTime))
                {
                    return new List<InlineCompletionItem>();
                }


                // 按照 Full Context 模式处理
                var currentLine = caretPosition.GetContainingLine();
                var lineNumber = currentLine.LineNumber;
                var caretColumn = caretPosition.Position - currentLine.Start.Position;
                var position = new Position
                {
                    LineNumber = lineNumber + 1,
                    Column = caretColumn + 1
                };

                // Trigger kind for the host: 1 for an explicit invocation, 0 for any other
                // scenario.
                var triggerKind = scenario == CompletionScenario.ExplicitInvocation ? 1 : 0;
                // Staleness after this await is judged by the time checks below, not by
                // cancellationToken.
                var completions = await _languageFeatures.ProvideInlineCompletionsAsync(_document.FilePath, position, triggerKind);
                if (!CompletionSyncManager.Instance.IsCompletionRequestValid(completionRequestTime))
                {
                    ExtHost.LanguageFeatures.ExtHostLanguageFeatures.RemoveCurrentInlineCompletions();

                    // 如果在回传内联补全时如果请求过期, 则需要告诉系统自动触发下次补全
                    var inlineCompletionInstance = Core.InlineCompletionsInstance.Get(_textView);
                    inlineCompletionInstance?.MarkPendingCompletion();

                    return new List<InlineCompletionItem>();
                }

                // 虽然去掉了 ShowCompletions 的延迟显示, 降低了触发频率
                // 但是同一时间仍旧存在同时触发多次内联补全的情况
                // 这里通过判断时间戳的方式只直接最近一次内联补全的结果
                if (completionRequestTime < _lastCompletionRequestTime)
                {
                    return new List<InlineCompletionItem>();
                }

                if (completions == null || completions.Items == null || completions.Items.Count == 0)
                {
                    return new List<InlineCompletionItem>();
                }

                // 找到第一个有 insertText 的项目
                foreach (var completionItem in completions.Items)
                {
                    if (string.IsNullOrEmpty(completionItem.InsertText))
                        continue;

                    // 处理 insertText：替换前缀中的 tab，添加继承自前缀的空格
                    string processedInsertText = ProcessInsertText(
                        completionItem.InsertText,
                        currentLine.GetText(),
                        caretColumn,
                        textView.Options.GetOptionValue(DefaultOptions.TabSizeOptionId));

                    // An item that reduces to nothing, such as one the user has already typed in
                    // full, is skipped in favour of the next.
                    if (string.IsNullOrEmpty(processedInsertText))
                        continue;

                    // 计算替换范围：从当前光标位置到行尾
                    var virtualCaret = new VirtualSnapshotPoint(caretPosition);
                    var lineEnd = currentLine.End.Position;
                    // The edit replaces everything from the caret to the line end: a caret at 12
                    // on a line ending at 20 gives Span(12, 8).
                    var replaceSpan = new Span(caretPosition.Position, lineEnd - caretPosition.Position);
                    var proposedEdit = new ProposedEdit(
                        new SnapshotSpan(caretPosition.Snapshot, replaceSpan),
                        processedInsertText);

                    var edits = new List<ProposedEdit> { proposedEdit };

                    // Only the first usable item is returned, with Flags None and a null
                    // CompletionState.
                    var item = new InlineCompletionItem(
                        Guid.NewGuid().ToString(),
                        processedInsertText,
                        virtualCaret,
                        edits,
                        ProposalFlags.None,
                        null,
                        scenario);

                    return new List<InlineCompletionItem> { item };
                }

                return new List<InlineCompletionItem>();
            }
            catch (Exception ex)
            {
                // Any failure, including one from the host call, yields no suggestions.
                Logger.Error(typeof(InlineCompletionItemProvider), "Failed to provide inline completion: " + ex.Message);
                return new List<InlineCompletionItem>();
            }
        }

        public void HandleDidShowCompletionItem(InlineCompletionItem item, CancellationToken cancellationToken)
        {
            if (item == null)
            {
                return;
            }

            // Uses the newest request's time, not the time of the request that produced item; when
            // that time is stale, the host's current completions are removed and the hint is left
            // as it is.
            if (!CompletionSyncManager.Instance.IsCompletionRequestValid(_lastCompletionRequestTime))
            {
                ExtHost.LanguageFeatures.ExtHostLanguageFeatures.RemoveCurrentInlineCompletions();
                return;
            }

            // 设置有补全的状态
            try
            {
                _languageFeatures?.SetCompletionHint(true);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(InlineCompletionItemProvider), "Failed to set completion hint: " + ex.Message);
            }
        }

        public void HandleDidAcceptCompletionItem(InlineCompletionItem item, CompletionAction action, CancellationToken cancellationToken)
        {
            // A null item is ignored and leaves the hint unchanged.
            if (item == null)
            {
                return;
            }



            // 重置补全状态
            try
            {
                _languageFeatures?.SetCompletionHint(false);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(InlineCompletionItemProvider), "Failed to set completion hint: " + ex.Message);
            }

            // 触发Tab快捷键命令
            try
            {
                // Run blocks the calling thread until the delegate has switched to the main thread
                // and sent the command.
                ThreadHelper.JoinableTaskFactory.Run(async delegate
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                    // 从MEF容器获取键盘命令服务
                    var keyBindingService = Mef.MefBootstrapper.Resolve<Keybinding.KeyBindingCommandService>();
                    if (keyBindingService != null)
                    {
                        // 查找Tab键绑定的命令
                        var tabCommand = keyBindingService.GetCommandForKey(System.Windows.Input.Key.Tab, System.Windows.Input.ModifierKeys.None);
                        if (!string.IsNullOrEmpty(tabCommand))
                        {
                            // 执行Tab键绑定的命令
                            ExtHost.ExtHostCommands.executeCommand(tabCommand, null);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(InlineCompletionItemProvider), "Failed to execute tab command: " + ex.Message);
            }
        }

        public void HandleDidDismissCompletionItem(InlineCompletionItem item, CompletionAction action, CancellationToken cancellationToken)
        {
            // A null item is ignored and leaves the hint unchanged.
            if (item == null)
            {
                return;
            }

            // 重置补全状态
            try
            {
                _languageFeatures?.SetCompletionHint(false);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(InlineCompletionItemProvider), "Failed to set completion hint: " + ex.Message);
            }

            // Only an Escape dismissal replays a key command; other dismissals just clear the
            // hint.
            if (action == CompletionAction.CancelledByEscape)
            {
                // 触发Escape快捷键命令
                try
                {
                    ThreadHelper.JoinableTaskFactory.Run(async delegate
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                        // 从MEF容器获取键盘命令服务
                        var keyBindingService = Mef.MefBootstrapper.Resolve<Keybinding.KeyBindingCommandService>();
                        if (keyBindingService != null)
                        {
                            // 查找Escape键绑定的命令
                            var escapeCommand = keyBindingService.GetCommandForKey(System.Windows.Input.Key.Escape, System.Windows.Input.ModifierKeys.None);
                            if (!string.IsNullOrEmpty(escapeCommand))
                            {
                                // 执行Escape键绑定的命令
                                ExtHost.ExtHostCommands.executeCommand(escapeCommand, null);
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(InlineCompletionItemProvider), "Failed to execute escape command: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Process insert text: replace tabs with spaces of the editor tab size, normalize line endings and strip the part of the first line already present in the current line before the caret
        /// </summary>
        /// <param name="insertText">The original insert text</param>
        /// <param name="currentLineText">The text of the current line</param>
        /// <param name="caretColumn">The caret offset in the current line, where the edit starts</param>
        /// <param name="tabSize">The editor's tab size</param>
        /// <returns>Processed insert text</returns>
        internal static string ProcessInsertText(string insertText, string currentLineText, int caretColumn, int tabSize)
        {
            // Null and empty input are returned unchanged, null included.
            if (string.IsNullOrEmpty(insertText))
            {
                return insertText;
            }

            // Replace tab in insertText with spaces
            insertText = insertText.Replace("\t", new string(' ', tabSize));

            // Normalize line endings and split into lines
            insertText = insertText.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
            // Each tab was replaced by tabSize spaces regardless of column, and every line break
            // is now CRLF, so "a\rb\nc" splits into ["a", "b", "c"].
            var lines = insertText.Split(new[] { "\r\n" }, StringSplitOptions.None);

            if (lines.Length == 0)
            {
                return string.Empty;
            }

            // Calculate current line indentation (number of leading spaces)
            var currentLineIndentation = currentLineText.TakeWhile(c => c == ' ').Count();

            // Get the first line of insertText, the one that is replaced below
            var firstLine = lines[0]
                .TrimStart(' ')
                .Trim('\r', '\n');

            // Get current line text up to the caret, where the edit starts, without leading spaces and line breaks
            var textBeforeCaret = currentLineText.Substring(0, caretColumn).TrimStart(' ').Trim('\r', '\n');

            // Calculate processed first line: remove prefix that matches the current line text
            string processedFirstLine;
            // Both sides lose their leading spaces first, so indentation does not stop an exact
            // match; an exact match drops the whole first line.
            if (firstLine == textBeforeCaret)
            {
                // Exact match, remove everything
                processedFirstLine = "";
            }
            else
            {
                // Find common prefix between firstLine and textBeforeCaret
                int commonPrefixLength = 0;
                // With the current line holding 8 spaces, caret 4 and insertText "foo()",
                // textBeforeCaret is empty and the prefix is 0, so 8 - 4 = 4 spaces are put back
                // before "foo()" to replace the 4 spaces after the caret.
                int minLength = Math.Min(firstLine.Length, textBeforeCaret.Length);
                for (int i = 0; i < minLength; i++)
                {
                    // The common prefix is compared one character at a time, case-sensitively:
                    // line "    ret", caret 7 and insertText "return x;" give prefix 3 and
                    // remaining text "urn x;".
                    if (firstLine[i] == textBeforeCaret[i])
                    {
                        commonPrefixLength++;
                    }
                    else
                    {
                        break;
                    }
                }

                // Remove common prefix from firstLine
                var remainingText = firstLine.Substring(commonPrefixLength);

                // Keep the indentation after the caret, which the edit replaces, when only spaces precede the caret, then append the remaining text
                processedFirstLine = currentLineText.Substring(0, textBeforeCaret.Length == 0 ? Math.Max(0, currentLineIndentation - caretColumn) : 0) + remainingText;
            }

            // Build processed lines array
            var processedLines = new List<string> { processedFirstLine };

            // Add remaining lines unchanged
            if (lines.Length > 1)
            {
                // Later lines keep their own indentation and are not adjusted to the current
                // line's.
                processedLines.AddRange(lines.Skip(1));
            }

            // Join lines with \r\n and return
            return string.Join("\r\n", processedLines);
        }
    }
}
