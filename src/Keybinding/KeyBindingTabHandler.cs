/*
 * Runs ahead of InlineTabHandler in the Tab chain and only prepares work for it. It acts only when
 * the view's inline completion instance has an active completion. If the key binding service maps
 * Tab plus the current modifiers to a command, the command goes into the instance's PendingCommand
 * instead of running. InlineTabHandler takes and clears it, and runs it only when
 * ExecuteTabCommand reports a successful accept. Every path returns false, so Tab always reaches
 * later handlers.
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
    /// Tab键绑定处理器 - 处理Tab快捷键绑定
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [Name("KeyBindingTabHandler")]
    [ContentType("any")]
    [Order(Before = "InlineTabHandler")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class KeyBindingTabHandler : ICommandHandler<TabKeyCommandArgs>
    {
        public string DisplayName => nameof(KeyBindingTabHandler);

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
        public CommandState GetCommandState(TabKeyCommandArgs args)
        {
            // Always available, so this handler never disables Tab for later handlers.
            return CommandState.Available;
        }

        /// <summary>
        /// 执行命令 - 处理Tab键绑定
        /// </summary>
        public bool ExecuteCommand(TabKeyCommandArgs args, CommandExecutionContext executionContext)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                // 检查是否有活跃的补全会话
                var instance = InlineCompletionsInstance.Get(args.TextView);
                // No instance counts as no active completion, so plain Tab is never bound here.
                var hasActiveCompletion = instance != null && instance.HasActiveCompletion();

                // 只有当有活跃补全会话时才处理绑定
                if (KeyBindingService != null && hasActiveCompletion)
                {
                    // 获取修饰键
                    var modifiers = Keyboard.Modifiers;

                    // 直接从绑定配置中获取命令（VSCode风格）
                    var command = KeyBindingService?.GetCommandForKey(Key.Tab, modifiers);

                    // A null or empty command means no binding for this Tab combination, and
                    // PendingCommand is left unchanged.
                    if (!string.IsNullOrEmpty(command))
                    {
                        // 将命令作为pendingCommand传递给InlineTabHandler处理
                        // 而不是直接执行，让InlineTabHandler使用正确的acceptance类型
                        instance.PendingCommand = command;
                        // Returning false after storing the command lets InlineTabHandler accept
                        // first and then run it.
                        return false; // 不处理，继续传递
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(KeyBindingTabHandler), $"Tab handler failed: {ex.Message} {ex.StackTrace}");
            }

            // Tab is never consumed here, whether or not a command was stored.
            return false; // 不处理，继续传递给其他处理器
        }
    }
}
