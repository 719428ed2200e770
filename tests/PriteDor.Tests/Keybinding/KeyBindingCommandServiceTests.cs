/*
 * Checks that KeyBindingCommandService maps a key string to the command of the binding whose When
 * rule holds in the current context. That command is sent to the extension host as
 * $executeContributedCommand. The constructor sets the context key keys.mode to on and installs
 * three rules, two of which share one key. RecordingHost captures what is sent and is released in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Keybinding;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.Mef;
using Xunit;

namespace PriteDor.Tests.Keybinding
{
    public class KeyBindingCommandServiceTests : IDisposable
    {
        private readonly RecordingHost _host = new RecordingHost();
        private readonly KeyBindingCommandService _service = MefBootstrapper.Resolve<KeyBindingCommandService>();

        public KeyBindingCommandServiceTests()
        {
            MefBootstrapper.Resolve<IContextHelper>().SetContext(new JArray("keys.mode", "on"));
            _service.UpdateKeyBindings(new List<KeyBindingRule>
            {
                new KeyBindingRule { Key = "ctrl+shift+a", Command = "cmd.off", When = JObject.Parse("{type:4,key:'keys.mode',value:'off'}") },
                new KeyBindingRule { Key = "ctrl+shift+a", Command = "cmd.on", When = JObject.Parse("{type:4,key:'keys.mode',value:'on'}") },
                new KeyBindingRule { Key = "ctrl+\\", Command = "cmd.backslash" },
            });
        }

        public void Dispose() => _host.Dispose();

        [Theory]
        [InlineData("ctrl+shift+a", "ExtHostCommands.$executeContributedCommand cmd.on")]
        [InlineData("ctrl+\\", "ExtHostCommands.$executeContributedCommand cmd.backslash")]
        [InlineData("shift+ctrl+a", null)]
        [InlineData("ctrl+b", null)]
        public void KeyStringRunsTheBindingWhoseWhenRuleHolds(string keyString, string sent)
        {
            // shift+ctrl+a names the same keys as ctrl+shift+a in another order, yet it finds no
            // binding and sends nothing.
            var handled = _service.HandleKeyString(keyString);

            Assert.Equal(sent != null, handled);
            Assert.Equal(sent == null ? new string[0] : new[] { sent }, _host.Sent.ConvertAll(r => r.name + " " + r.args[0]));
        }
    }
}
