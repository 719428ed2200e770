/*
 * Lazily builds one process-wide instance whose constructor reads product and company names from
 * Resources/plugin-info.json beside the assembly. It falls back to built-in defaults when the file
 * is missing or loading throws. Every getter reads only that cached PluginInfo, so edits to the
 * file show up only in a new process. RegisterMenuTextUpdates takes the product name and makes it
 * the display text of four menu commands each time the shell queries their status. It must be
 * called on the UI thread with the package's menu command service.
 */
using System;
using System.IO;
using System.Reflection;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;

namespace PriteDor.Extension.Utilities
{
    /// <summary>
    /// 扩展全局信息管理器
    /// 统一管理代码中的产品名称等信息，从plugin-info.json动态读取
    /// </summary>
    class ExtensionGlobalInfoManager
    {
        /// <summary>
        /// Null until the first Instance access, then written exactly once under _lock.
        /// </summary>
        private static ExtensionGlobalInfoManager _instance;
        private static readonly object _lock = new object();
        private PluginInfo _pluginInfo;

        /// <summary>
        /// 单例实例
        /// </summary>
        public static ExtensionGlobalInfoManager Instance
        {
            get
            {
                // The outer check skips the lock on every call after creation. The inner check
                // stops a thread that waited on the lock from building a second instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ExtensionGlobalInfoManager();
                        }
                    }
                }
                return _instance;
            }
        }

        private ExtensionGlobalInfoManager()
        {
            // Loading happens only here, so the file is read at most once per process.
            LoadPluginInfo();
        }

        /// <summary>
        /// 加载plugin-info.json文件
        /// </summary>
        private void LoadPluginInfo()
        {
            try
            {
                string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string jsonPath = Path.Combine(assemblyFolder, "Resources", "plugin-info.json");
                
                if (File.Exists(jsonPath))
                {
                    string jsonContent = File.ReadAllText(jsonPath);
                    // JsonUtilities returns null for malformed JSON instead of throwing, so
                    // _pluginInfo can end up null. The getters' null-conditional fallbacks cover
                    // that case and also cover keys missing from the file.
                    _pluginInfo = JsonUtilities.DeserializeObject<PluginInfo>(jsonContent);
                }
                else
                {
                    // 默认值
                    _pluginInfo = new PluginInfo
                    {
                        ProductName = "CodeBuddy",
                        CompanyName = "示例公司"
                    };
                }
            }
            catch (Exception)
            {
                // 加载失败时使用默认值
                _pluginInfo = new PluginInfo
                {
                    ProductName = "CodeBuddy",
                    CompanyName = "示例公司"
                };
            }
        }

        /// <summary>
        /// 获取产品名称
        /// </summary>
        public string GetProductName()
        {
            // Falls back when either the whole info or just this property is null. An empty string
            // from the file is returned unchanged.
            return _pluginInfo?.ProductName ?? "CodeBuddy";
        }

        /// <summary>
        /// 获取公司名称
        /// </summary>
        public string GetCompanyName()
        {
            return _pluginInfo?.CompanyName ?? "示例公司";
        }

        /// <summary>
        /// 获取插件信息
        /// </summary>
        public PluginInfo GetPluginInfo()
        {
            return _pluginInfo;
        }

        /// <summary>
        /// 获取工具窗口标题
        /// </summary>
        public string GetToolWindowName()
        {
            string companyName = GetCompanyName();
            string productName = GetProductName();
            // Plain concatenation with the company first and no separator between the two names.
            return companyName + productName;
        }

        /// <summary>
        /// 注册菜单文本动态更新（用于绕过package.vsct中字符集的限制）
        /// </summary>
        /// <param name="menuCommandService">菜单命令服务</param>
        public void RegisterMenuTextUpdates(IMenuCommandService menuCommandService)
        {
            // Checked before the thread assertion, so a null service returns quietly even off the
            // UI thread.
            if (menuCommandService == null)
                return;

            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                // Read once and captured by every handler closure below.
                var productName = GetProductName();

                // 需要动态更新文本的菜单项（使用命令ID的GUID和ID）
                var menuItems = new[]
                {
                    // 工具栏按钮
                    new { Guid = ToolbarButtonCommand.CommandSet, Id = ToolbarButtonCommand.CommandId, Key = "MyToolbar" },
                    // 顶级菜单
                    new { Guid = new Guid("{5eda21d5-6747-4b1a-88eb-31c4c52b0fad}"), Id = 4129, Key = "TopLevelMenu" },
                    // 右键菜单explorer
                    new { Guid = new Guid("{8FFC1F5E-07B5-4D27-ABB6-0A221A1373C3}"), Id = 17664, Key = "explorerContextMenu" },
                    // 右键菜单编辑器
                    new { Guid = new Guid("{8FFC1F5E-07B5-4D27-ABB6-0A221A1373C3}"), Id = 17408, Key = "codeWinContextMenu" }
                };

                // Each entry pairs a command-set GUID with a numeric id. Key is never read inside
                // the loop.
                foreach (var item in menuItems)
                {
                    // The invoke handler does nothing. The command exists only so that
                    // BeforeQueryStatus fires before the shell shows the item and can overwrite
                    // its Text.
                    var commandId = new CommandID(item.Guid, item.Id);
                    
                    // 创建空的事件处理器，只用于更新文本
                    var menuCommand = new Microsoft.VisualStudio.Shell.OleMenuCommand(
                        (sender, e) => { },
                        commandId
                    );

                    // 在菜单显示前更新文本
                    menuCommand.BeforeQueryStatus += (sender, e) =>
                    {
                        if (sender is Microsoft.VisualStudio.Shell.OleMenuCommand oleMenuCommand)
                        {
                            oleMenuCommand.Text = productName;
                        }
                    };

                    // 尝试添加命令处理器
                    try
                    {
                        // MenuCommandService.AddCommand throws when a command with the same
                        // CommandID is already registered. The catch then attaches the same text
                        // handler to that existing command.
                        menuCommandService.AddCommand(menuCommand);
                    }
                    catch (Exception)
                    {
                        // 命令处理器可能已经存在，尝试更新现有命令的文本
                        var existingCommand = menuCommandService.FindCommand(commandId) as Microsoft.VisualStudio.Shell.OleMenuCommand;
                        // If the registered command is not an OleMenuCommand, the cast yields null
                        // and the command keeps its vsct text.
                        if (existingCommand != null)
                        {
                            // 添加BeforeQueryStatus处理器来更新文本
                            existingCommand.BeforeQueryStatus += (sender, e) =>
                            {
                                if (sender is Microsoft.VisualStudio.Shell.OleMenuCommand oleMenuCommand)
                                {
                                    oleMenuCommand.Text = productName;
                                }
                            };
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 如果动态更新失败，菜单仍会显示vsct文件中的默认文本
                // 不影响功能
            }
        }

        /// <summary>
        /// 插件信息结构
        /// </summary>
        internal class PluginInfo
        {
            /// <summary>
            /// Newtonsoft fills these from JSON keys that match the property names. Its default
            /// matching ignores case.
            /// </summary>
            public string ProductName { get; set; }
            public string CompanyName { get; set; }
        }
    }
}
