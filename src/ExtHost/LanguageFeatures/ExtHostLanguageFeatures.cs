/*
 * Bridges inline completion between the IDE and the main process. SetCompletionHint sets IDE
 * context keys so the inline-suggestion keys and a set of editor keys hold opposite string values.
 * ProvideInlineCompletionsAsync sends a completion request over RPC and turns the callback into a
 * Task. On a reply that has items, it caches the raw JSON in ExtensionStateManager under
 * "InlineCompletions" before parsing it. RemoveCurrentInlineCompletions deletes that cached entry.
 */
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using PriteDor.Extension.ExtHost.LanguageFeatures.InlineCompletion;
using PriteDor.Extension.Logging;
using PriteDor.Extension.RPCProtocol;
using PriteDor.Extension.Utilities;

namespace PriteDor.Extension.ExtHost.LanguageFeatures
{
    /// <summary>
    /// Exported to MEF under its own type; MEF builds it through the importing constructor, while
    /// the parameterless one leaves both dependencies null.
    /// </summary>
    [Export(typeof(ExtHostLanguageFeatures))]
    public class ExtHostLanguageFeatures 
    {
        // 用于输出日志的 IDE 输出窗口依赖
        private readonly ICopilotOutputWindow OutputWindow;

        // 用于设置上下文的依赖
        private readonly MainThread.IContextHelper ContextHelper;

        // 以下是内联补全场景中需要显示的内建 inlineKeys 和需要隐藏的内建 editorKeys
        public List<string> inlineKeys = new List<string> { "inlineSuggestionHasIndentationLessThanTabSize", "inlineSuggestionVisible" };
        /// <summary>
        /// Every key in these two lists is written on each SetCompletionHint call, so adding a key
        /// to a list is enough to have it toggled.
        /// </summary>
        public List<string> editorKeys = new List<string> { "editorHoverFocused", "editorTabMovesFocus", "suggestWidgetVisible" };

        /// <summary>
        /// With this constructor, SetCompletionHint logs an error and returns without changing any
        /// context key.
        /// </summary>
        public ExtHostLanguageFeatures()
        {
            // 默认构造函数，供无DI场景使用（但请注意依赖可能不可用）
            OutputWindow = null;
            ContextHelper = null;
        }

        /// <summary>
        /// 导出的构造函数，带有日志依赖注入
        /// </summary>
        /// <param name="outputWindow">IDE 输出窗口实例（通过 MEF 注入）</param>
        [ImportingConstructor]
        public ExtHostLanguageFeatures(ICopilotOutputWindow outputWindow, MainThread.IContextHelper contextHelper)
        {
            OutputWindow = outputWindow;
            ContextHelper = contextHelper;
        }

        /// <summary>
        /// 显示或隐藏内联补全面板
        /// </summary>
        /// <param name="show">true代表显示内联补全（此时隐藏editorKeys），false代表隐藏内联补全（此时显示editorKeys）</param>
        public void SetCompletionHint(bool show)
        {
            try
            {
                if (ContextHelper == null)
                {
                    Logger.Error(typeof(ExtHostLanguageFeatures), "ContextHelper 未初始化，无法设置补全提示");
                    return;
                }

                // 设置inlineKeys
                foreach (var key in inlineKeys)
                {
                    // Values are the strings "True" and "False", not booleans; e.g. show=true sets
                    // inlineSuggestionVisible to "True" and suggestWidgetVisible to "False".
                    string value = show ? "True" : "False";
                    ContextHelper.Context[key] = value;
                }

                // 设置editorKeys
                foreach (var key in editorKeys)
                {
                    string value = show ? "False" : "True";
                    ContextHelper.Context[key] = value;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(ExtHostLanguageFeatures), "设置补全提示失败: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// The returned task completes only when the RPC callback runs or the send fails; if no
        /// callback ever arrives, the task never completes. Its result is null when the reply or
        /// its items are missing.
        /// </summary>
        public Task<IdentifiableInlineCompletions> ProvideInlineCompletionsAsync(string uri, InlineCompletion.Position position, int triggerKind)
        {
            var taskCompletionSource = new TaskCompletionSource<IdentifiableInlineCompletions>();

            try
            {
                // Only TriggerKind is set; SelectedSuggestionInfo stays null, and both include
                // flags keep their default of true.
                var context = new InlineCompletionContext
                {
                    TriggerKind = triggerKind
                };

                // Arguments go in the order URI, position, context; the URI is normalized through
                // System.Uri, and a malformed uri throws here, which faults the task.
                var arguments = new JArray
                {
                    new Uri(uri).ToString(),
                    JToken.FromObject(position),
                    JToken.FromObject(context)
                };

                RPCControllerHelper.GetRPCController().SendRequest("ExtHostLanguageFeatures", "$provideInlineCompletions", arguments, (JObject response) =>
                {
                    try
                    {
                        // A reply without items counts as no completions and is not cached.
                        if (response == null || response["items"] == null)
                        {
                            taskCompletionSource.SetResult(null); // 返回null表示无补全
                            return;
                        }

                        // The raw reply is cached before parsing, so it stays stored even if
                        // ToObject then fails.
                        SaveInlineCompletions(response);

                        var result = response.ToObject<IdentifiableInlineCompletions>();

                        taskCompletionSource.SetResult(result);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(typeof(ExtHostLanguageFeatures), "解析补全响应失败: " + ex.Message + " " + ex.StackTrace);

                        taskCompletionSource.SetException(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(ExtHostLanguageFeatures), "请求补全失败: " + ex.Message + " " + ex.StackTrace);

                // Failures before the request is sent fault the task at once, so awaiting callers
                // see the exception.
                taskCompletionSource.SetException(ex);
            }

            return taskCompletionSource.Task;
        }

        // 缓存接收到的补全信息，
        // 方便后续接受补全操作发生时获取补全内容以及其他状态（文件id，补全项id）
        private void SaveInlineCompletions(JObject completionsData)
        {
            try
            {
                if (completionsData != null)
                {
                    // Stored as compact single-line JSON.
                    var jsonString = completionsData.ToString(Newtonsoft.Json.Formatting.None);

                    ExtensionStateManager.Instance.SetString("InlineCompletions", jsonString);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(ExtHostLanguageFeatures), "保存内联补全数据失败: " + ex.Message +" "+ ex.StackTrace);
            }
        }

        /** 在接受补全后，清除缓存，以防其他补全操作无法获取当前补全信息
         */
        public static void RemoveCurrentInlineCompletions()
        {
            try
            {
                ExtensionStateManager.Instance.Remove("InlineCompletions");
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(ExtHostLanguageFeatures), "移除内联补全数据失败: " + ex.Message + " " + ex.StackTrace);
            }
        }

    }
}
