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
    /// InlineEscapeHandler - 处理 Esc 事件
    /// 当 Esc 键被按下时，如果存在活跃的补全会话，拒绝补全
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [Name("InlineEscapeHandler")]
    [ContentType("any")]
    [Order(Before = "DefaultEscapeHandler")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class InlineEscapeHandler : ICommandHandler<EscapeKeyCommandArgs>
    {
        /// <summary>
        /// Runs ahead of the default Escape handler so that a shown suggestion is dismissed before
        /// any other Escape behaviour.
        /// </summary>
        public string DisplayName => nameof(InlineEscapeHandler);

        /// <summary>
        /// 检查命令是否可用
        /// </summary>
        public CommandState GetCommandState(EscapeKeyCommandArgs args)
        {
            // 总是返回可用，让 ExecuteCommand 处理是否真正执行
            return CommandState.Available;
        }

        /// <summary>
        /// 执行命令 - 处理 Esc
        /// 如果补全被处理，返回 true 阻止后续处理器
        /// 如果补全没有处理，返回 false 让后续处理器（如 CompletionCommandHandler）继续处理
        /// </summary>
        public bool ExecuteCommand(EscapeKeyCommandArgs args, CommandExecutionContext executionContext)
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

                // 执行 Escape 命令
                // The command stored by KeyBindingEscapeHandler belongs to this key press only: it is
                // taken and cleared here, so a key that is not handled never leaves it for a later key.
                var pendingCommand = instance.PendingCommand;
                instance.PendingCommand = null;
                var handled = instance.ExecuteEscapeCommand();
                if (handled)
                {
                    // 如果KeyBindingEscapeHandler捕获了命令，执行它
                    if (!string.IsNullOrEmpty(pendingCommand))
                    {
                        // The pending command runs only after the dismiss was handled.
                        ExtHostCommands.executeCommand(pendingCommand, null);
                    }
                    // True consumes Escape, so other Escape behaviour is skipped while a
                    // suggestion was dismissed.
                    return true; // 阻止后续处理器继续处理 Esc
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(InlineEscapeHandler), $"Escape handler failed: {ex.Message} {ex.StackTrace}");
            }

            return false; // 不处理，让后续处理器继续处理 Esc（如 CompletionCommandHandler）
        }
    }
}
