/*
 * Runs ahead of InlineEscapeHandler in the Escape chain and only prepares work for it. It acts
 * only when the view's inline completion instance has an active completion. If the key binding
 * service maps Escape plus the current modifiers to a command, the command is stored in the
 * instance's PendingCommand instead of being run. InlineEscapeHandler takes and clears that value
 * and runs it only if its own dismiss was handled. Every path returns false, so Escape always
 * continues down the chain.
 */
using System;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Input;
using PriteDor.Extension.InlineCompletion.Core;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Mef;

namespace PriteDor.Extension.Keybinding
{
    /// <summary>
    /// Esc键绑定处理器 - 处理Esc快捷键绑定
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [Name("KeyBindingEscapeHandler")]
    [ContentType("any")]
    [Order(Before = "InlineEscapeHandler")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class KeyBindingEscapeHandler : ICommandHandler<EscapeKeyCommandArgs>
    {
        public string DisplayName => nameof(KeyBindingEscapeHandler);

        private KeyBindingCommandService _keyBindingService;
        private KeyBindingCommandService KeyBindingService
        {
            get
            {
                if (_keyBindingService == null)
                {
                    // Resolved lazily and cached; a null result is retried on the next access.
                    _keyBindingService = MefBootstrapper.Resolve<KeyBindingCommandService>();
                }
                return _keyBindingService;
            }
        }

        /// <summary>
        /// 检查命令是否可用
        /// </summary>
        public CommandState GetCommandState(EscapeKeyCommandArgs args)
        {
            // Always available, so this handler never disables Escape for later handlers.
            return CommandState.Available;
        }

        /// <summary>
        /// 执行命令 - 处理Esc键绑定
        /// </summary>
        public bool ExecuteCommand(EscapeKeyCommandArgs args, CommandExecutionContext executionContext)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                // 检查是否有活跃的补全会话
                var instance = InlineCompletionsInstance.Get(args.TextView);
                // A view without an instance counts as having no active completion, so no command
                // is stored.
                var hasActiveCompletion = instance != null && instance.HasActiveCompletion();

                // 只有当有活跃补全会话时才处理绑定
                if (KeyBindingService != null && hasActiveCompletion)
                {
                    // 获取修饰键
                    var modifiers = Keyboard.Modifiers;

                    // 直接从绑定配置中获取命令（VSCode风格）
                    var command = KeyBindingService?.GetCommandForKey(Key.Escape, modifiers);

                    // An empty or null command means Escape has no binding for these modifiers,
                    // and PendingCommand is left as it was.
                    if (!string.IsNullOrEmpty(command))
                    {
                        // 将命令作为pendingCommand传递给InlineEscapeHandler处理
                        // 而不是直接执行，让InlineEscapeHandler使用正确的acceptance类型
                        instance.PendingCommand = command;
                        // This returns false even after storing the command, so
                        // InlineEscapeHandler still sees the key and can run it.
                        return false; // 不处理，继续传递
                    }
                }
            }
            catch (Exception ex)
            {
                // An error is only logged; Escape still falls through to the rest of the chain.
                Logger.Error(typeof(KeyBindingEscapeHandler), $"Escape handler failed: {ex.Message} {ex.StackTrace}");
            }

            return false; // 不处理，继续传递给其他处理器
        }
    }
}
