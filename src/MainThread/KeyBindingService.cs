/*
 * Handles requests that replace the keybinding rules and the editor context-menu list.
 * HandleRequest dispatches by method name. Each handler parses the JSON arguments into rule
 * objects, filters some out, hands them to a resolved service and answers through the callback
 * with true or false. MenuRule carries one menu entry: its when rule is parsed lazily into a
 * ContextExpression, and its group string yields a sort group and a priority.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PriteDor.Extension.Keybinding;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Mef;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Menu;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace PriteDor.Extension.MainThread
{
    /// <summary>
    /// 快捷键服务
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    internal class KeyBindingService : MainThreadProxy, IMainThreadProxy
    {
        private const string UPDATE_KEY_BINDINGS = "$updateKeyBindings";
        private const string UPDATE_MENU = "$updateMenu";

        /// <inheritdoc />
        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case UPDATE_KEY_BINDINGS:
                    UpdateKeyBindings(args, sendResponseCallback);
                    break;
                case UPDATE_MENU:
                    UpdateMenu(args, sendResponseCallback);
                    break;
                // Unknown methods return without calling the callback, so no response is sent for
                // them.
                default:
                    return;
            }
        }

        /// <summary>
        /// 更新快捷键绑定规则
        /// </summary>
        /// <param name="keybindings">快捷键绑定规则列表</param>
        /// <param name="sendResponseCallback">响应回调函数</param>
        private void UpdateKeyBindings(JArray keybindings, Action<JToken> sendResponseCallback)
        {
            try
            {
                if (keybindings == null || keybindings.Count == 0)
                {
                    sendResponseCallback(false);
                    return;
                }
                // Only the first argument is read, as an array of rules. Each item is
                // round-tripped through JSON into a KeyBindingRule. Rules whose command contains
                // "nes" are dropped, while null rules and rules without a command are kept.
                List<KeyBindingRule> rules = keybindings[0].Select(item => JsonConvert.DeserializeObject<KeyBindingRule>(JsonConvert.SerializeObject(item)))
                    .Where(rule => rule?.Command == null || !rule.Command.Contains("nes")).ToList();
                Dispatcher.CurrentDispatcher.Invoke(() =>
                {
                    var keyBindingCommandService = MefBootstrapper.Resolve<KeyBindingCommandService>();
                    keyBindingCommandService?.UpdateKeyBindings(rules);
                    sendResponseCallback(JToken.FromObject(true));
                });
            }
            catch (Exception e)
            {
                // Any parse or update failure is logged and answered with false.
                Logger.Error(typeof(KeyBindingService), $"Failed to update keybindings: {e.Message}");
                sendResponseCallback(false);
            }
        }
        
        private void UpdateMenu(JArray menus, Action<JToken> sendResponseCallback)
        {
            try
            {
                // An empty argument array gets false without touching the menu manager. Otherwise
                // each argument that is an array is flattened, and only its JSON objects become
                // MenuRule entries. The inline-chat start and summary-code commands are left out.
                if (menus == null || !menus.Any())
                {
                    sendResponseCallback(false);
                    return;
                }
                // 暂时过滤掉
                var menuList = menus.OfType<JArray>().SelectMany(array => array)
                    .OfType<JObject>().Select(obj => obj.ToObject<MenuRule>()).Where(menu => menu != null && menu.Command != "tencentcloud.codingcopilot.inlineChat.start" && menu.Command != "tencentcloud.codingcopilot.chat.summaryCode").ToList();
                // Menus are grouped by the part of the group before '@' in ordinal string order,
                // then within a group by ascending order; for example "nav@1" sorts before
                // "nav@2", and both sort before "z".
                menuList = (from menu in menuList 
                    orderby menu.GetRealGroup() 
                    select menu)
                    .ThenBy(menu => menu.GetPriority().GetValueOrDefault()).ToList();
                // The whole sorted list is passed to the menu manager in one call.
                var codeWinContextMenuManager = MefBootstrapper.Resolve<CodeWinContextMenuManager>();
                codeWinContextMenuManager.SetMenuList(menuList);
                sendResponseCallback(true);
            }
            catch (Exception e)
            {
                // Failures here are answered with false and are not logged.
                sendResponseCallback(false);
                return;
            }
        }
    }

    /// <summary>
    /// With OptIn, only members marked JsonProperty are read from or written to JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MenuRule : Bean.BaseBean
    {
        [JsonIgnore]
        private ContextExpression _realRule;
        [JsonIgnore]
        private EnvDTE.Solution _project;
        
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("when")]
        public JObject When { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }

        /// <summary>
        /// Parses When on first use and caches the result. When parsing fails the cache stays null,
        /// so the next call tries again; a missing When gives null.
        /// </summary>
        public ContextExpression GetRealRule()
        {
            if (_realRule != null || When == null) return _realRule;
            try
            {
                _realRule = When.ToObject<ContextExpression>();
            }
            catch (Exception e)
            {
                _realRule = null;
            }
            return _realRule;
        }


        /// <summary>
        /// 获取真正Group
        /// </summary>
        /// <returns></returns>
        public string GetRealGroup()
        {
            // No group sorts under "Default". Otherwise the text before the first '@' is the
            // group, so both "nav@1" and "nav" give "nav".
            if (string.IsNullOrEmpty(Group))
            {
                return "Default";
            }

            string[] split = Group.Split('@');
            if (split.Length == 0)
            {
                return "Default";
            }
            
            return split[0];
        }

        /// <summary>
        /// 获取优先级
        /// </summary>
        /// <returns></returns>
        public int? GetPriority()
        {
            if (string.IsNullOrEmpty(Group))
            {
                return 0;
            }

            string[] split = Group.Split('@');
            
            // The text after the first '@' is the priority: "nav@3" gives 3, while "nav", "nav@x"
            // and an empty group give 0.
            return split.Length <= 1 ? 0 : int.TryParse(split[1], out int res) ? res : 0;
        }

        public void SetProject()
        {
        }
    }
}
