using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Input;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.MainThread;

namespace PriteDor.Extension.Keybinding
{
    /// <summary>
    /// 快捷键命令服务 - the host's key bindings ($updateKeyBindings), looked up by command, by key
    /// stroke or by key string. A binding applies only while its when rule holds; a binding without
    /// one always applies.
    /// </summary>
    [Export(typeof(KeyBindingCommandService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class KeyBindingCommandService
    {
        private List<KeyBindingRule> _rules = new List<KeyBindingRule>();

        /// <summary>
        /// Replaces all bindings; the list is swapped whole, so a lookup sees either the old or the
        /// new bindings.
        /// </summary>
        public void UpdateKeyBindings(List<KeyBindingRule> rules)
        {
            _rules = rules ?? new List<KeyBindingRule>();
        }

        public List<KeyBindingRule> GetRulesForCommand(string command)
        {
            return _rules.Where(rule => rule?.Command == command).ToList();
        }

        /// <summary>
        /// The command of the first binding for this key and these exact modifiers whose when rule
        /// holds, or null.
        /// </summary>
        public string GetCommandForKey(Key key, ModifierKeys modifiers)
        {
            return _rules.FirstOrDefault(rule => rule != null && IsKeyStroke(rule, key, modifiers) && IsEnabled(rule))?.Command;
        }

        /// <summary>
        /// Runs the command bound to the key stroke; true when one ran.
        /// </summary>
        public bool HandleKeyInput(Key key, ModifierKeys modifiers)
        {
            return Execute(GetCommandForKey(key, modifiers));
        }

        /// <summary>
        /// Runs the command bound to a key string such as "ctrl+shift+a"; the string is compared with
        /// the binding's key (its Windows key on Windows) ignoring case, modifiers in the same order.
        /// </summary>
        public bool HandleKeyString(string keyString)
        {
            var rule = _rules.FirstOrDefault(r => r != null && string.Equals(GetKeyString(r), keyString, StringComparison.OrdinalIgnoreCase) && IsEnabled(r));
            return Execute(rule?.Command);
        }

        private static bool IsKeyStroke(KeyBindingRule rule, Key key, ModifierKeys modifiers)
        {
            var keyStroke = rule.GetKeyStroke();
            return keyStroke != null && keyStroke.Key == key && keyStroke.Modifiers == modifiers;
        }

        /// <summary>
        /// The same choice of key as KeyBindingRule.GetKeyStroke makes.
        /// </summary>
        private static string GetKeyString(KeyBindingRule rule)
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && !string.IsNullOrEmpty(rule.Win) ? rule.Win : rule.Key;
        }

        private static bool IsEnabled(KeyBindingRule rule)
        {
            return rule.GetRealRule()?.Evaluate() != false;
        }

        private static bool Execute(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return false;
            }

            ExtHostCommands.executeCommand(command, null);
            return true;
        }
    }
}
