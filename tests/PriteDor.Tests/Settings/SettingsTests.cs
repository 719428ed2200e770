/*
 * Checks settings end to end. MainThreadConfiguration requests create and remove stored
 * configuration. Each setting view model loads a stored value without saving it, and saves a
 * user's change through MainThreadCommands. Each proxy comes from its own CompositionContainer
 * built from the proxy type, SettingService and LocalSettingStorageService, while the storage and
 * setting service used for the checks come from MefBootstrapper. Stored values persist in a file
 * under the user profile, so each test deletes or writes the keys it reads first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Configuration;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.MainThread.Command;
using PriteDor.Extension.Mef;
using PriteDor.Extension.UI.AdvanceSetting.ViewModels;
using Xunit;

namespace PriteDor.Tests.Settings
{
    public class SettingsTests
    {
        private readonly ILocalSettingStorageService _storage;
        private readonly MainThreadCommands _commands;
        /// <summary>
        /// Save records every key that reaches it, which lets a test tell a load, which adds
        /// nothing, from a user change.
        /// </summary>
        private readonly List<string> _saved = new List<string>();

        public SettingsTests()
        {
            // The settings file lives under the user profile, which test.runsettings points at /tmp.
            Assert.StartsWith("/tmp/", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            _storage = MefBootstrapper.Resolve<ILocalSettingStorageService>();
            // MainThreadCommands is composed with its own SettingService and storage rather than
            // resolved from MefBootstrapper.
            _commands = Compose(typeof(MainThreadCommands)).GetExportedValue<IMainThreadProxy>() as MainThreadCommands;
        }

        private static CompositionContainer Compose(Type proxy) =>
            new CompositionContainer(new TypeCatalog(proxy, typeof(SettingService), typeof(LocalSettingStorageService)));

        private static async Task RequestAsync(string method, JArray args)
        {
            var done = new TaskCompletionSource<JToken>();
            // SetResult throws if called a second time, unlike TrySetResult.
            Compose(typeof(MainThreadConfiguration)).GetExportedValue<IMainThreadProxy>().HandleRequest(method, args, r => done.SetResult(r));
            // If no reply comes within five seconds, WhenAny returns the delay task and
            // Assert.Same fails.
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(5000)));
        }

        /// <summary>
        /// What a setting control does with its view model's ValueChanged: save it through MainThreadCommands.
        /// </summary>
        private void Save(string key, object value, string valueType)
        {
            _saved.Add(key);
            _commands.OnSettingsSaved(key, value, valueType);
        }

        [Fact]
        public async Task InitExtensionConfigurationKeepsBooleanEnumAndObjectAndPassesOverNumber()
        {
            // Deleting the three keys first makes the values checked below come from the defaults
            // in the request.
            foreach (var key in new[] { "t.flag", "t.mode", "t.map" })
                _storage.DeleteConfigContentData(key);

            // The schema holds one setting per type, and the number setting t.count is expected to
            // be left out.
            await RequestAsync("$initExtensionConfiguration", new JArray(JObject.Parse(@"{
                't.flag':  { 'type': 'boolean', 'default': true },
                't.mode':  { 'type': 'string', 'enum': ['fast', 'slow'], 'default': 'slow' },
                't.map':   { 'type': 'object', 'default': { 'a': 'true' } },
                't.count': { 'type': 'number', 'default': 3 }
            }")));

            // Only the three kept settings are listed, in schema order, each as the item class for
            // its JSON type.
            var items = MefBootstrapper.Resolve<ISettingService>().GetSettingContent();
            Assert.Equal(new[] { "t.flag", "t.mode", "t.map" }, items.Select(i => i.SettingKey));
            Assert.IsType<ConfigurationBoolItem>(items[0]);
            Assert.Equal(new[] { "fast", "slow" }, Assert.IsType<ConfigurationStringItem>(items[1]).Enum);
            Assert.IsType<ConfigurationKeyValueItem>(items[2]);
            // Each default is stored: the boolean as a bool, the enum value as its string and the
            // object as a JObject whose value stays the string true.
            Assert.Equal(true, _storage.GetConfigContentData("t.flag", "boolean"));
            Assert.Equal("slow", _storage.GetConfigContentData("t.mode", "string"));
            Assert.Equal("true", ((JObject)_storage.GetConfigContentData("t.map", "object"))["a"].ToString());
        }

        [Fact]
        public void KeyValueItemReadsBackAsItsOwnType()
        {
            var json = JsonConvert.SerializeObject(new ConfigurationKeyValueItem { SettingKey = "t.map" });
            // Reading the JSON back as the base type yields the subclass, so the serialized form
            // carries what selects it.
            Assert.IsType<ConfigurationKeyValueItem>(JsonConvert.DeserializeObject<ConfigurationBaseItem>(json));
        }

        [Fact]
        public async Task RemoveConfigurationOptionDeletesTheStoredValue()
        {
            _storage.SaveConfigStringContentData("t.removed", "x");
            // The first argument is null and the second names the key to delete.
            await RequestAsync("$removeConfigurationOption", new JArray(JValue.CreateNull(), "t.removed"));
            Assert.DoesNotContain("t.removed", _storage.GetAllConfigContentData().Keys);
        }

        [Fact]
        public void CheckBoxLoadsWithoutSavingAndSavesTheUsersTick()
        {
            _storage.SaveConfigBooleanContentData("t.check", true);
            var viewModel = new CheckBoxViewModel();
            viewModel.ValueChanged += Save;

            viewModel.UpdateFromConfigurationItem(new ConfigurationBoolItem { SettingKey = "t.check" });
            Assert.True(viewModel.IsChecked);
            Assert.Empty(_saved);

            // A change after loading raises ValueChanged once, and the new value is written to
            // storage.
            viewModel.IsChecked = false;
            Assert.Equal(new[] { "t.check" }, _saved);
            Assert.Equal(false, _storage.GetConfigContentData("t.check", "boolean"));
        }

        [Fact]
        public void SelectLoadsWithoutSavingAndSavesTheUsersPick()
        {
            _storage.SaveConfigStringContentData("t.select", "slow");
            var viewModel = new SelectViewModel();
            viewModel.ValueChanged += Save;

            viewModel.UpdateFromConfigurationItem(new ConfigurationStringItem { SettingKey = "t.select", Enum = new[] { "fast", "slow" } });
            // The stored slow is at index 1 of the enum, so loading selects the second entry.
            Assert.Equal(1, viewModel.SelectedIndex);
            Assert.Empty(_saved);

            viewModel.SelectedIndex = 0;
            Assert.Equal(new[] { "t.select" }, _saved);
            Assert.Equal("fast", _storage.GetConfigContentData("t.select", "string"));
        }

        [Fact]
        public void KeyValueLoadsWithoutSavingAndSavesTheUsersAdd()
        {
            _storage.SaveConfigObjectContentData("t.pairs", new JObject { ["a"] = "true" });
            var viewModel = new KeyValueViewModel();
            viewModel.ValueChanged += Save;

            viewModel.UpdateFromConfigurationItem(new ConfigurationKeyValueItem { SettingKey = "t.pairs" });
            Assert.Equal("a", Assert.Single(viewModel.KeyValuePairs).Key);
            Assert.Empty(_saved);

            viewModel.NewKey = "b";
            viewModel.NewValue = "false";
            viewModel.AddCommand.Execute(null);
            Assert.Equal(new[] { "t.pairs" }, _saved);
            // The whole object is saved, with the old pair first and then the new one, and both
            // values as strings.
            Assert.Equal(@"{""a"":""true"",""b"":""false""}", ((JObject)_storage.GetConfigContentData("t.pairs", "object")).ToString(Formatting.None));
        }
    }
}
