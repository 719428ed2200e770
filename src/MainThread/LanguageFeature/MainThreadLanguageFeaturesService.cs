/*
 * Answers main-thread language-feature requests by method name, and only the
 * accept-inline-completion request does any work. That request reads a JSON string stored in
 * ExtensionStateManager under one key, runs the command of its first completion item and then
 * removes the key. Every other known method gets a null response, and unknown names throw.
 */
using System;
using PriteDor.Extension.ExtHost;
using Newtonsoft.Json;

using Newtonsoft.Json.Linq;

using PriteDor.Extension.Logging;
using PriteDor.Extension.Utilities;
using PriteDor.Extension.ExtHost.Command;

using System.ComponentModel.Composition;

namespace PriteDor.Extension.MainThread.LanguageFeature
{
    /// <summary>
    /// MainThreadLanguageFeaturesService - 对应TypeScript版本的MainThreadLanguageFeaturesService
    /// 处理语言特性相关的操作
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    class MainThreadLanguageFeaturesService : MainThreadProxy, IMainThreadProxy
    {
        // Method name constants - must match TypeScript MainThreadLanguageFeaturesMethods
        private const string AcceptInlineCompletion = "$acceptInlineCompletion";
        private const string ProvideDocumentSymbols = "$provideDocumentSymbols";
        private const string AcceptInlineCompletionByLine = "$acceptInlineCompletionByLine";
        private const string AcceptInlineCompletionByWord = "$acceptInlineCompletionByWord";
        private const string TriggerInlineCompletions = "$triggerInlineCompletions";
        private const string ProvideCodeLenses = "$provideCodeLenses";

        private const string InlineCompletionsKey = "InlineCompletions";
        
        /// <summary>
        /// Each known method replies once with null through sendResponseCallback. For
        /// AcceptInlineCompletion the reply follows AcceptAll, which catches its own errors, so the
        /// reply is still sent.
        /// </summary>
        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case AcceptInlineCompletion:
                    AcceptAll();
                    sendResponseCallback(null);
                    break;
                case AcceptInlineCompletionByLine:
                    sendResponseCallback(null);
                    break;
                case AcceptInlineCompletionByWord:
                    sendResponseCallback(null);
                    break;
                case TriggerInlineCompletions:
                    sendResponseCallback(null);
                    break;
                case ProvideDocumentSymbols:
                    sendResponseCallback(null);
                    break;
                case ProvideCodeLenses:
                    sendResponseCallback(null);
                    break;
                default:
                    // Unknown method names throw NotSupportedException before sendResponseCallback
                    // is called, so this path sends no reply.
                    throw new NotSupportedException($"Method {method} is not supported.");
            }
        }
        
        /// <summary>
        /// 接受所有内嵌补全 - 对应TypeScript版本的AcceptAllInlineCompletions方法
        /// </summary>
        private void AcceptAll()
        {
            try
            {
                // 获取当前补全项
                var inlineCompletionsStr = ExtensionStateManager.Instance.GetString(InlineCompletionsKey, "");
                // An empty or absent stored value means no completions are pending. This return,
                // and every later early return, leaves the stored key as it is.
                if (string.IsNullOrEmpty(inlineCompletionsStr))
                {
                    return;
                }
                
                // The stored value must be a JSON object such as {"items":[{"command":{...}}]}.
                // Text that is not valid JSON, or not an object, makes Parse throw, and the catch
                // below logs it.
                var inlineCompletions = JObject.Parse(inlineCompletionsStr);
                if (inlineCompletions == null)
                {
                    return;
                }

                var items = inlineCompletions["items"] as JArray;
                if (items == null || items.Count == 0)
                {
                    return;
                }

                // Only the first item is accepted, but the removal below deletes the whole key, so
                // any later items are discarded along with it.
                var item = items[0] as JObject;
                if (item == null)
                {
                    return;
                }

                // 执行补全命令
                var command = item["command"] as JObject;
                if (command == null)
                {
                    return;
                }
                
                var dtoCommand = command.ToObject<CommandDto>();
                if (dtoCommand == null)
                {
                    return;
                }
                
                // The callback ignores the result, and the removal below runs as soon as
                // executeDtoCommand returns.
                ExtHostCommands.executeDtoCommand(dtoCommand, (JObject result) => 
                {
                    // Handle command completion if needed
                });

                RemoveCurrentInlineCompletions();
            }
            catch (Exception ex)
            {
                // Failures are logged with the exception message only and are not rethrown.
                Logger.Error(typeof(MainThreadLanguageFeaturesService), $"AcceptAll failed: {ex.Message}");
            }
        }

        /// <summary>
        /// 清理当前补全项
        /// </summary>
        private void RemoveCurrentInlineCompletions()
        {
            try
            {
                // Errors here are swallowed, so a failed cleanup cannot reach AcceptAll's catch or
                // the request handler.
                ExtensionStateManager.Instance.Remove(InlineCompletionsKey);
            }
            catch (Exception)
            {
                // 忽略清理错误
            }
        }
        
    }
}
