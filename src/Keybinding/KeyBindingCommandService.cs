using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows.Input;
using PriteDor.Extension.MainThread;

namespace PriteDor.Extension.Keybinding
{
    // SKELETON: issue 5 fills this in.
    [Export(typeof(KeyBindingCommandService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class KeyBindingCommandService
    {
        public void UpdateKeyBindings(List<KeyBindingRule> rules) => throw new NotImplementedException();

        public List<KeyBindingRule> GetRulesForCommand(string command) => throw new NotImplementedException();

        public string GetCommandForKey(Key key, ModifierKeys modifiers) => throw new NotImplementedException();

        public bool HandleKeyInput(Key key, ModifierKeys modifiers) => throw new NotImplementedException();

        public bool HandleKeyString(string keyString) => throw new NotImplementedException();
    }
}
