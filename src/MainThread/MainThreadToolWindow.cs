/*
 * Receives tool window title-bar menu definitions, keeps them in a static list and pushes them to
 * the current fusion server's tool window when one exists. TryLoadCachedMenus lets the same list
 * be applied later, when the tool window initializes. Only $registerToolWindow is handled, and
 * other method names get no reply. ToolwindowMenuContext is the deserialized shape of one entry
 * and mirrors the SCM menu type, including the $(name) icon conversion.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PriteDor.Extension.Bean;
using PriteDor.Extension.Fusion;


namespace PriteDor.Extension.MainThread
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    internal class MainThreadToolWindow : MainThreadProxy, IMainThreadProxy
    {
        private const string REGISTER_TOOL_WINDOW = "$registerToolWindow";

        /// <summary>
        /// Static, so the last successful registration is shared with TryLoadCachedMenus across
        /// instances.
        /// </summary>
        private static List<ToolwindowMenuContext> _toolWindowList = null;

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            if (method == REGISTER_TOOL_WINDOW)
            {
                RegisterToolWindow(args, sendResponseCallback);
            }
        }

        /// <summary>
        /// 尝试从缓存加载已注册的工具菜单，在工具窗口初始化时调用
        /// </summary>
        public static void TryLoadCachedMenus()
        {
            // Nothing is pushed until a registration has produced at least one menu.
            if (_toolWindowList == null || _toolWindowList.Count == 0)
                return;
            var fusionServer = SolutionFusionManager.GetFusionServer();
            if (fusionServer != null && fusionServer.ToolWindow != null)
            {
                fusionServer.ToolWindow.InitTopMenus(_toolWindowList);
            }
        }

        private void UpdateToolWindow()
        {
        }

        //注册新菜单
        private void RegisterToolWindow(JArray menus, Action<JToken> sendResponseCallback)
        {
            try
            {
                if (menus == null || !menus.Any())
                {
                    sendResponseCallback(false);
                    return;
                }

                // Uses the same flattening as the SCM registration: non-array arguments and
                // non-object items are dropped, and the list is replaced only after every item
                // converts.
                _toolWindowList = menus.OfType<JArray>()
                    .SelectMany(array => array)  // 将每个数组的元素展开
                    .OfType<JObject>()           // 只保留JObject对象
                    .Select(menu => menu.ToObject<ToolwindowMenuContext>())  // 对每个JObject应用转换
                    .ToList();

                // 通过 IFusionServer 通知 VS 侧更新工具窗口标题栏菜单
                var fusionServer = SolutionFusionManager.GetFusionServer();
                // Without a fusion server or tool window, the menus are only stored and the reply
                // is still true; TryLoadCachedMenus can apply them later.
                if (fusionServer != null && fusionServer.ToolWindow != null) {
                    fusionServer.ToolWindow.InitTopMenus(_toolWindowList);
                }

                sendResponseCallback(true);
            }
            catch (Exception e)
            {
                // Any failure replies false. The list keeps its previous value unless the failure
                // came from the push, which runs after the assignment.
                sendResponseCallback(false);
            }
        }

    }

    /// <summary>
    /// Represents menu configuration extracted from package.json (menus.toolwindow/title section).
    /// </summary>
    public class ToolwindowMenuContext : BaseBean
    {
        /// <summary>
        /// Raw icon string. Icon converts the $(name) form, so "$(add)" becomes the fixed prefix
        /// plus "ADD".
        /// </summary>
        private string _icon;
        [JsonIgnore] private ContextExpression realRule;

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }
        
        [JsonProperty("command")]
        public string Command { get; set; }
        
        [JsonProperty("when")]
        public JObject When { get; set; }
        
        [JsonProperty("icon")]
        public string Icon
        {
            get
            {
                // vscode context variable to enumvalue convert
                if (_icon == null)
                    return null;
                if (_icon.StartsWith("$(") && _icon.EndsWith(")"))
                {
                    string iconName = _icon.Substring(2, _icon.Length - 3);
                    iconName = iconName.Replace('-', '_');
                    return "COPILOT_" + iconName.ToUpper();
                }

                return _icon;
            }

            set => _icon = value;
        }
        [JsonIgnore]
        public EnvDTE.Solution Project { get; set; }

        /// <summary>
        /// Parses When once and caches the rule with Project attached at that moment. Unlike the
        /// SCM variant, a parse exception reaches the caller, and realRule stays null so a later
        /// call retries.
        /// </summary>
        public ContextExpression GetRealRule()
        {
            if (realRule == null && When != null)
            {
                realRule = When.ToObject<ContextExpression>();
                realRule.project = Project;
            }
            return realRule;
        }

        /// <summary>
        /// Project and the cached rule are left out of equality, so two menus parsed from the same
        /// JSON compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;
            var other = (ToolwindowMenuContext)obj;
            return Title == other.Title &&
                   Group == other.Group &&
                   this.Command == other.Command &&
                   JToken.DeepEquals(When, other.When)
                   && _icon == other._icon;
        }

        public override int GetHashCode()
        {
            int result = 17;
            result = result * 23 + (Title != null ? Title.GetHashCode() : 0);
            result = result * 23 + (Group != null ? Group.GetHashCode() : 0);
            result = result * 23 + (this.Command != null ? this.Command.GetHashCode() : 0);
            // Equals compares When with DeepEquals, so it is hashed by its JSON value, not by
            // reference.
            result = result * 23 + (When != null ? JToken.EqualityComparer.GetHashCode(When) : 0);
            result = result * 23 + (_icon != null ? _icon.GetHashCode() : 0);
            return result;
        }
    }
}
