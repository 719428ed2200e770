/*
 * Holds one shortcut rule read from JSON and turns it into WPF input objects when asked.
 * GetRealRule converts the raw "when" object into a ContextExpression on first use and caches it.
 * GetKeyStroke picks the key text for the current platform and hands it to Parse, which splits the
 * modifiers from the last segment and asks ParseKeyCode for the key. Parse and ParseKeyCode signal
 * problems by throwing, and GetKeyStroke turns any of those exceptions into a null result.
 */
using System;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.MainThread
{
    /// <summary>
    /// 快捷键绑定规则模型
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class KeyBindingRule : BaseBean
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        /// Windows-specific key text. On Win32NT it replaces Key whenever it is non-empty.
        /// </summary>
        [JsonProperty("win")]
        public string Win { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        /// <summary>
        /// Filled by GetRealRule. Opt-in serialization already skips it, and JsonIgnore states this
        /// explicitly.
        /// </summary>
        [JsonIgnore]
        private ContextExpression _realRule;

        [JsonProperty("when")]
        public JObject When
        {
            get;
            set;
        }


        [JsonProperty("title")]
        public string Title
        {
            get; set;
        }

        /// <summary>
        /// 获取表达式对象
        /// </summary>
        public ContextExpression GetRealRule()
        {
            // Once a conversion succeeds, later changes to When are not picked up. A failed
            // conversion leaves the cache null, so the next call tries again. A null When with an
            // empty cache yields null.
            if (_realRule == null && When != null)
            {
                try
                {
                    _realRule = When.ToObject<ContextExpression>();
                }
                catch (Exception)
                {
                    _realRule = null;
                }
            }
            return _realRule;
        }

        /// <summary>
        /// 获取当前平台按键序列
        /// </summary>
        public KeyGesture GetKeyStroke()
        {
            string keyString = Key;

            // 优先使用Windows专属配置
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !String.IsNullOrEmpty(Win))
            {
                keyString = Win;
            }

            // Any exception from Parse becomes a null result, including one from the KeyGesture
            // constructor for a combination it rejects.
            try
            {
                return Parse(keyString);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private KeyGesture Parse(string shortcutStr)
        {
            if (String.IsNullOrWhiteSpace(shortcutStr))
                throw new ArgumentException("无效的快捷键格式");

            // Segments are joined by '+'. For example, "Ctrl + Shift + F5" gives the modifiers "
            // Ctrl " and " Shift " and the key " F5 ", and each is trimmed below.
            string[] parts = shortcutStr.Split('+');
            if (parts.Length == 0)
                throw new ArgumentException($"无效的快捷键格式: {shortcutStr}");

            // 解析修饰符
            ModifierKeys modifiers = ModifierKeys.None;
            string keyStr = parts[parts.Length - 1].Trim();

            for (int i = 0; i < parts.Length - 1; i++)
            {
                // Modifiers are compared in lowercase, so "CTRL" and "Ctrl" both match. "cmd" and
                // "meta" both map to the Windows key, and a repeated modifier just ORs in the same
                // flag again.
                string modifier = parts[i].Trim().ToLower();
                switch (modifier)
                {
                    case "cmd":
                    case "meta":
                        modifiers |= ModifierKeys.Windows;
                        break;
                    case "ctrl":
                        modifiers |= ModifierKeys.Control;
                        break;
                    case "shift":
                        modifiers |= ModifierKeys.Shift;
                        break;
                    case "alt":
                        modifiers |= ModifierKeys.Alt;
                        break;
                    default:
                        // Any other word, such as "option", ends the parse, and GetKeyStroke turns
                        // that into null.
                        throw new ArgumentException($"未知修饰符: {modifier}");
                }
            }

            // 解析按键
            int keyCode = ParseKeyCode(keyStr);
            return new KeyGesture((Key)keyCode, modifiers);
        }


        private int ParseKeyCode(string keyStr)
        {
            Type keyItemsType = typeof(Key);

            // 单字符处理 (A-Z, 0-9)
            if (keyStr.Length == 1 && Char.IsLetterOrDigit(keyStr[0]))
            {
                if (Char.IsDigit(keyStr[0]))
                    return (int)Enum.Parse(keyItemsType, "D" + keyStr, true);
                return (int)Enum.Parse(keyItemsType, keyStr.ToUpper(), true);
            }

            // 特殊按键映射
            string lowerKeyStr = keyStr.ToLower();
            switch (lowerKeyStr)
            {
                // Named keys and their literal characters are matched on the lowercased text. The
                // backslash maps to the key that WPF calls OemPipe.
                case "back_slash": case "backslash": case "\\": return (int)System.Windows.Input.Key.OemPipe;
                case "enter": case "return": return (int)System.Windows.Input.Key.Enter;
                case "escape": case "esc": return (int)System.Windows.Input.Key.Escape;
                case "tab": return (int)System.Windows.Input.Key.Tab;
                case "space": return (int)System.Windows.Input.Key.Space;
                case "backspace": return (int)System.Windows.Input.Key.Back;
                case "delete": case "del": return (int)System.Windows.Input.Key.Delete;
                case "up": return (int)System.Windows.Input.Key.Up;
                case "down": return (int)System.Windows.Input.Key.Down;
                case "left": return (int)System.Windows.Input.Key.Left;
                case "right": return (int)System.Windows.Input.Key.Right;
                case "home": return (int)System.Windows.Input.Key.Home;
                case "end": return (int)System.Windows.Input.Key.End;
                case "pageup": case "page_up": return (int)System.Windows.Input.Key.PageUp;
                case "page_down": case "pagedown": return (int)System.Windows.Input.Key.PageDown;
                case "insert": return (int)System.Windows.Input.Key.Insert;

                // 标点符号
                case "semicolon": case ";": return (int)System.Windows.Input.Key.OemSemicolon;
                // Each punctuation character maps to the Oem key that WPF assigns it, for example
                // "=" to OemPlus and "/" to OemQuestion.
                case "equal": case "=": return (int)System.Windows.Input.Key.OemPlus;
                case "comma": case ",": return (int)System.Windows.Input.Key.OemComma;
                case "minus": case "-": return (int)System.Windows.Input.Key.OemMinus;
                case "period": case ".": return (int)System.Windows.Input.Key.OemPeriod;
                case "slash": case "/": return (int)System.Windows.Input.Key.OemQuestion;
                case "backquote": case "`": return (int)System.Windows.Input.Key.OemTilde;
                case "bracketleft": case "[": return (int)System.Windows.Input.Key.OemOpenBrackets;
                case "bracketright": case "]": return (int)System.Windows.Input.Key.OemCloseBrackets;
                case "quote": case "'": return (int)System.Windows.Input.Key.OemQuotes;

                default:
                    // 功能键F1-F24
                    if (lowerKeyStr.StartsWith("f") && keyStr.Length > 1 &&
                        int.TryParse(keyStr.Substring(1), out int funcNum) &&
                        funcNum >= 1 && funcNum <= 24)
                    {
                        return (int)System.Windows.Input.Key.F1 + (funcNum - 1);
                    }

                    // 其他情况尝试枚举解析
                    try
                    {
                        // Looks up any other Key name without regard to case, for example
                        // "numpad3" or "capital". A failure is rethrown as an ArgumentException
                        // that names the key.
                        return (int)Enum.Parse(keyItemsType, keyStr, true);
                    }
                    catch
                    {
                        throw new ArgumentException($"无效按键: {keyStr}");
                    }
            }
        }
    }
}
