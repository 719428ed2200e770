/*
 * Refreshes the view's inline completion instance after each typed character. It first runs the
 * rest of the chain so the character, and anything later handlers such as brace completion add, is
 * already in the buffer. Then it passes the typed character to ExecuteTypeCharCommand. It is
 * skipped when there is no instance or the subject buffer is not the view's top buffer. Exceptions
 * are logged and never reach the editor.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;
using PriteDor.Extension.InlineCompletion.Core;
using PriteDor.Extension.InlineCompletion.Models;
using PriteDor.Extension.Logging;

namespace PriteDor.Extension.InlineCompletion.CommandHandler
{
    /// <summary>
    /// InlineTypeCharHandler - 处理用户输入字符事件
    /// 当用户输入字符时刷新补全会话，触发新的补全请求
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [Name("InlineTypeCharHandler")]
    [ContentType("any")]
    [Order(Before = "BraceCompletionCommandHandler")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class InlineTypeCharHandler : IChainedCommandHandler<TypeCharCommandArgs>
    {
        public string DisplayName => nameof(InlineTypeCharHandler);

        /// <summary>
        /// 检查命令是否可用
        /// </summary>
        public CommandState GetCommandState(TypeCharCommandArgs args, Func<CommandState> nextCommandHandler)
        {
            // Availability is left entirely to the rest of the chain.
            return nextCommandHandler();
        }

        /// <summary>
        /// 执行命令 - 处理字符输入
        /// 先应用字符到编辑器，然后刷新补全会话
        /// </summary>
        public void ExecuteCommand(TypeCharCommandArgs args, Action nextCommandHandler, CommandExecutionContext executionContext)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // 先应用字符到编辑器
            nextCommandHandler();

            // Only the completion refresh is guarded; the character insertion above has already
            // happened either way.
            try
            {
                // 获取实例
                var instance = InlineCompletionsInstance.Get(args.TextView);
                // A missing instance is a normal case and simply means no refresh for this view.
                if (instance == null || args.SubjectBuffer != args.TextView.TextBuffer)
                {
                    return;
                }

                // 执行字符输入命令
                instance.ExecuteTypeCharCommand(args.TypedChar);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(InlineTypeCharHandler), $"[InlineTypeCharHandler] Failed to execute type char command: {ex.Message} {ex.StackTrace}");
            }
        }
    }
}
