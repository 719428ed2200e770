/*
 * Gives modified Return, such as Shift+Enter, a chance to run a bound command before
 * InlineReturnHandler and the newline. If HandleKeyInput reports that a binding ran, the chain
 * stops, so no newline is inserted and InlineReturnHandler never runs. Plain Return, an unbound
 * combination, a missing service or an exception all fall through to nextCommandHandler. Unlike
 * the Tab and Escape binding handlers, it runs the command itself and does not check for an active
 * inline completion.
 */
using System;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Input;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Mef;

namespace PriteDor.Extension.Keybinding
{
    /// <summary>
    /// 回车键绑定处理器 - 处理Shift+Enter快捷键绑定
    /// 注意：Enter键特殊，需要处理InlineSuggestion会话和普通命令
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [Name("KeyBindingReturnHandler")]
    [ContentType("any")]
    [Order(Before = "InlineReturnHandler")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class KeyBindingReturnHandler : IChainedCommandHandler<ReturnKeyCommandArgs>
    {
        public string DisplayName => nameof(KeyBindingReturnHandler);

        private KeyBindingCommandService _keyBindingService;
        private KeyBindingCommandService KeyBindingService
        {
            get
            {
                if (_keyBindingService == null)
                {
                    // Resolved lazily through MefBootstrapper and cached; a null result is retried
                    // on the next access.
                    _keyBindingService = MefBootstrapper.Resolve<KeyBindingCommandService>();
                }
                return _keyBindingService;
            }
        }

        /// <summary>
        /// 检查命令是否可用
        /// </summary>
        public CommandState GetCommandState(ReturnKeyCommandArgs args, Func<CommandState> nextCommandHandler)
        {
            // Availability is left to the rest of the chain.
            return nextCommandHandler();
        }

        /// <summary>
        /// 执行命令 - 处理Shift+Enter快捷键绑定
        /// 执行pendingCommand后再让InlineReturnHandler继续处理
        /// </summary>
        public void ExecuteCommand(ReturnKeyCommandArgs args, Action nextCommandHandler, CommandExecutionContext executionContext)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                // 尝试处理自定义绑定（Shift+Enter等）
                if (KeyBindingService != null)
                {
                    // 获取修饰键
                    var modifiers = Keyboard.Modifiers;

                    // 只有当有修饰键时才处理（普通Enter不处理）
                    if (modifiers != ModifierKeys.None)
                    {
                        // Key.Return is paired with the live modifier state. The service, not this
                        // handler, decides whether the combination is bound and runs it.
                        var handled = KeyBindingService.HandleKeyInput(Key.Return, modifiers);
                        if (handled)
                        {
                            // Returning without nextCommandHandler swallows the key, so no newline
                            // is inserted.
                            return; // 已处理，不继续传递
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing binding is logged and Return then behaves normally.
                Logger.Error(typeof(KeyBindingReturnHandler), $"Return handler failed: {ex.Message} {ex.StackTrace}");
            }

            // 不是绑定的按键，继续传递给下一个处理器（包括InlineReturnHandler）
            nextCommandHandler();
        }
    }
}
