/*
 * Lets the view's inline completion instance react to Return after the newline is in place. It
 * first runs the rest of the chain so the editor inserts the newline, then calls
 * ExecuteReturnCommand. It does nothing when the view has no instance or the key targets a buffer
 * other than the view's top buffer, and it logs any exception so Return keeps working.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.InlineCompletion.Core;
using PriteDor.Extension.InlineCompletion.Models;
using PriteDor.Extension.Logging;

namespace PriteDor.Extension.InlineCompletion.CommandHandler
{
    /// <summary>
    /// InlineReturnHandler - 处理 Return 事件
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [Name("InlineReturnHandler")]
    [ContentType("any")]
    [Order(Before = "IntelliCodeReturnCommandHandler")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class InlineReturnHandler : IChainedCommandHandler<ReturnKeyCommandArgs>
    {
        public string DisplayName => nameof(InlineReturnHandler);
        public CommandState GetCommandState(ReturnKeyCommandArgs args, Func<CommandState> nextCommandHandler)
        {
            // Defers to the chain, so this handler never changes whether Return is enabled.
            return nextCommandHandler();
        }
        public void ExecuteCommand(ReturnKeyCommandArgs args, Action nextCommandHandler, CommandExecutionContext executionContext)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // 先执行原生行为（插入换行）
            nextCommandHandler();

            // The newline is already inserted here, so a failure below can only be logged, not
            // block the key.
            try
            {
                // 获取实例
                var instance = InlineCompletionsInstance.Get(args.TextView);
                // The instance is keyed by the view, so it is skipped when the key targets a
                // different subject buffer.
                if (instance == null || args.SubjectBuffer != args.TextView.TextBuffer)
                {
                    return;
                }

                // Its return value is ignored because there is no default behaviour left to
                // suppress.
                instance.ExecuteReturnCommand();
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(InlineReturnHandler), $"Return handler failed: {ex.Message} {ex.StackTrace}");
            }
        }
    }
}
