/*
 * Drives the $updateMenu request of KeyBindingService against a real OleMenuCommandService, then
 * reads back the editor context-menu items that CodeWinContextMenuManager registered there. The
 * request carries one array of entries, each with a title, a command and a group written as a
 * name, then @, then a number. Items are found by command id from 512 upward under one command set
 * GUID. Their text and enabled state are only set once their status is read.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.Mef;
using PriteDor.Extension.Menu;
using Xunit;

namespace PriteDor.Tests.Keybinding
{
    public class UpdateMenuTests
    {
        /// <summary>
        /// GetService answers null for every type, so the command service runs with nothing behind
        /// it.
        /// </summary>
        private sealed class NoServices : IServiceProvider
        {
            public object GetService(Type serviceType) => null;
        }

        [Fact]
        public void EditorMenuListsAGroupByAscendingOrderAndEnablesItemsWithoutARule()
        {
            var commands = new OleMenuCommandService(new NoServices());
            MefBootstrapper.Resolve<CodeWinContextMenuManager>().Init(commands);
            // With menu.mode off, the when rule on first does not hold, so first is disabled while
            // the two entries without a rule are enabled.
            MefBootstrapper.Resolve<IContextHelper>().SetContext(new JArray("menu.mode", "off"));
            var menus = new JArray((object)new JArray(
                new JObject { ["title"] = "second", ["command"] = "c2", ["group"] = "x@2" },
                new JObject { ["title"] = "first", ["command"] = "c1", ["group"] = "x@1",
                    ["when"] = new JObject { ["type"] = 4, ["key"] = "menu.mode", ["value"] = "on" } },
                new JObject { ["title"] = "other", ["command"] = "c3", ["group"] = "y@0" }));

            MefBootstrapper.ResolveMany<IMainThreadProxy>().OfType<KeyBindingService>().Single()
                .HandleRequest("$updateMenu", menus, _ => { });

            // Ids 512 to 514 hold the three entries in display order: x@1 before x@2, then the y
            // group.
            var items = Enumerable.Range(512, 3).Select(id => (OleMenuCommand)commands.FindCommand(new CommandID(new Guid("8FFC1F5E-07B5-4D27-ABB6-0A221A1373C3"), id))).ToList();
            // Reading the status raises BeforeQueryStatus, which sets the item's text and state.
            items.ForEach(item => _ = item.OleStatus);
            Assert.Equal(new[] { "first", "second", "other" }, items.Select(item => item.Text));
            Assert.Equal(new[] { false, true, true }, items.Select(item => item.Enabled));
        }

        [Fact]
        public void ALaterMenuListReplacesTheEarlierOneAndIsAnswered()
        {
            var commands = new OleMenuCommandService(new NoServices());
            MefBootstrapper.Resolve<CodeWinContextMenuManager>().Init(commands);
            var keyBindings = MefBootstrapper.ResolveMany<IMainThreadProxy>().OfType<KeyBindingService>().Single();
            var replies = new System.Collections.Generic.List<JToken>();
            // TakeWhile stops at the first id with no command, so Titles returns only the items
            // that the latest list left registered.
            string[] Titles() => Enumerable.Range(512, 4).Select(id => (OleMenuCommand)commands.FindCommand(new CommandID(new Guid("8FFC1F5E-07B5-4D27-ABB6-0A221A1373C3"), id)))
                .TakeWhile(item => item != null).Select(item => { _ = item.OleStatus; return item.Text; }).ToArray();
            void Update(params string[] titles) => keyBindings.HandleRequest("$updateMenu",
                new JArray((object)new JArray(titles.Select((title, i) => new JObject { ["title"] = title, ["command"] = title, ["group"] = "g@" + i }))), replies.Add);

            // Each update drops the items of the one before: after three entries and then one,
            // only d is left. Each of the three requests is answered true.
            Update("a", "b", "c");
            Update("d");
            Assert.Equal(new[] { "d" }, Titles());
            Update("e", "f");
            Assert.Equal(new[] { "e", "f" }, Titles());
            Assert.All(replies, reply => Assert.True(reply.Value<bool>()));
            Assert.Equal(3, replies.Count);
        }
    }
}
