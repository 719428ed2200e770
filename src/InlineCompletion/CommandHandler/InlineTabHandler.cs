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
    /// InlineTabHandler - 处理 Tab 事件
    /// 当 Tab 键被按下时，优先处理补全接受（如果存在活跃建议）
    /// 如果补全没有处理，才传递到后续处理器
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [Name("InlineTabHandler")]
    [ContentType("any")]
    [Order(Before = "CompletionCommandHandler")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class InlineTabHandler : ICommandHandler<TabKeyCommandArgs>
    {
        /// <summary>
        /// Runs ahead of CompletionCommandHandler so that an inline suggestion takes precedence
        /// over the completion list's Tab.
        /// </summary>
        public string DisplayName => nameof(InlineTabHandler);

        /// <summary>
        /// 检查命令是否可用
        /// </summary>
        public CommandState GetCommandState(TabKeyCommandArgs args)
        {
            // 总是返回可用，让 ExecuteCommand 处理是否真正执行
            return CommandState.Available;
        }

        /// <summary>
        /// 执行命令 - 处理 Tab
        /// 如果补全被处理，返回 true 阻止后续处理器（包括默认 Tab 行为）
        /// 如果补全没有处理，返回 false 让后续处理器（如 CompletionCommandHandler）继续处理
        /// </summary>
        public bool ExecuteCommand(TabKeyCommandArgs args, CommandExecutionContext executionContext)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                // 获取或创建实例
                var instance = InlineCompletionsInstance.Get(args.TextView);
                // With no session, or with input into a different buffer, the key is passed on
                // unchanged.
                if (instance == null || args.SubjectBuffer != args.TextView.TextBuffer)
                {
                    return false; // 不处理，让后续处理器处理
                }

                // 尝试执行 tab 命令
                // The command stored by KeyBindingTabHandler belongs to this key press only: it is
                // taken and cleared here, so a key that is not handled never leaves it for a later key.
                var pendingCommand = instance.PendingCommand;
                instance.PendingCommand = null;
                var handled = instance.ExecuteTabCommand();
                if (handled)
                {
                    // 如果KeyBindingTabHandler捕获了命令，执行它
                    if (!string.IsNullOrEmpty(pendingCommand))
                    {
                        // The pending command runs only after a successful accept.
                        ExtHostCommands.executeCommand(pendingCommand, null);
                    }
                    // True consumes Tab, so no indentation is inserted.
                    return true; // 返回 true 阻止后续处理器继续处理 Tab
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(InlineTabHandler), $"Tab handler failed: {ex.Message} {ex.StackTrace}");
            }

            // 没有补全被处理，让后续处理器继续处理 Tab（如 CompletionCommandHandler）
            return false;
        }
    }
}
