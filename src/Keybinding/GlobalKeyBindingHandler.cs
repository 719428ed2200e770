/*
 * Intercepts typed characters that arrive while a modifier key is held and tries them as key
 * bindings. The character and the live modifiers become a string such as "ctrl+shift+k", which the
 * key binding service may run as a command. If the service reports a binding ran, the character is
 * swallowed. Otherwise, and on any exception, it goes on down the chain unchanged. Plain typing
 * with no modifier never consults the service.
 */
using System;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Language.Intellisense;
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
    /// 全局快捷键处理器 - 处理所有注册的快捷键（参考VSCode的AI命令键绑定）
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [Name("GlobalKeyBindingHandler")]
    [ContentType("any")]
    [Order(Before = "default")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class GlobalKeyBindingHandler : IChainedCommandHandler<TypeCharCommandArgs>
    {
        public string DisplayName => nameof(GlobalKeyBindingHandler);

        private KeyBindingCommandService _keyBindingService;
        /// <summary>
        /// The service is resolved lazily on first use and cached; if Resolve yields null, the
        /// lookup is retried on every later access.
        /// </summary>
        private KeyBindingCommandService KeyBindingService
        {
            get
            {
                if (_keyBindingService == null)
                {
                    _keyBindingService = MefBootstrapper.Resolve<KeyBindingCommandService>();
                }
                return _keyBindingService;
            }
        }

        /// <summary>
        /// 检查命令是否可用
        /// </summary>
        public CommandState GetCommandState(TypeCharCommandArgs args, Func<CommandState> nextCommandHandler)
        {
            return nextCommandHandler();
        }

        /// <summary>
        /// 执行命令 - 处理所有按键
        /// </summary>
        public void ExecuteCommand(TypeCharCommandArgs args, Action nextCommandHandler, CommandExecutionContext executionContext)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                // This reads the keyboard state at the moment the command runs, not state captured
                // with the key event.
                var modifiers = Keyboard.Modifiers;

                // 只有当有修饰键时才处理
                if (modifiers != ModifierKeys.None && KeyBindingService != null)
                {
                    var keyString = BuildKeyString(args.TypedChar, modifiers);
                    if (!string.IsNullOrEmpty(keyString))
                    {
                        var executed = KeyBindingService.HandleKeyString(keyString);
                        if (executed)
                        {
                            // Skipping nextCommandHandler means the typed character is never
                            // inserted into the buffer.
                            return; // 已处理，不继续传递
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(GlobalKeyBindingHandler), $"Global key binding handler failed: {ex.Message} {ex.StackTrace}");
            }

            // This is reached when there is no modifier, no service, no matching binding, a null
            // key string, or an exception.
            nextCommandHandler();
        }

        /// <summary>
        /// 构建按键字符串
        /// </summary>
        private string BuildKeyString(char typedChar, ModifierKeys modifiers)
        {
            try
            {
                // Modifiers are added in the fixed order ctrl, alt, shift, cmd, with the Windows
                // key written as "cmd". For example, Ctrl+Shift with 'K' typed gives
                // "ctrl+shift+k" whatever order the keys went down.
                var parts = new System.Collections.Generic.List<string>();

                if ((modifiers & ModifierKeys.Control) != 0)
                    parts.Add("ctrl");
                if ((modifiers & ModifierKeys.Alt) != 0)
                    parts.Add("alt");
                if ((modifiers & ModifierKeys.Shift) != 0)
                    parts.Add("shift");
                if ((modifiers & ModifierKeys.Windows) != 0)
                    parts.Add("cmd");

                // 添加按键
                var keyName = typedChar.ToString().ToLower();
                // Space becomes "space". Every other character, backslash included, keeps the
                // lower-cased form set on the line above.
                if (typedChar == ' ')
                    keyName = "space";
                else if (typedChar == '\\')
                    keyName = "\\"; // JSON中双反斜杠会转义成单反斜杠
                else if (char.IsLetterOrDigit(typedChar))
                    keyName = typedChar.ToString().ToLower();

                parts.Add(keyName);

                // Parts are joined with "+", so a lone Alt with '1' yields "alt+1".
                return string.Join("+", parts);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(GlobalKeyBindingHandler), $"Failed to build key string: {ex.Message} {ex.StackTrace}");
                // A null result makes ExecuteCommand skip the lookup and pass the character on.
                return null;
            }
        }
    }
}
