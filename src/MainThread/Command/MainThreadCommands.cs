/*
 * Handles requests identified by method name. "$executeCommand" passes a command id and its
 * argument list to ExecuteCommand, and "$getCommands" replies with a fixed list of two ids.
 * ExecuteCommand runs editor actions on the UI thread: settings and keyboard dialogs, a
 * downloaded-package prompt, restarting the IDE, opening a file with an optional selection, and
 * closing editors. Each outcome is answered through the callback. One piece of state is shared
 * between calls: _suppressNextReloadCommand, which the extension-install case sets and the next
 * reload request consumes. The settings window is built by reflection, and its SettingsSaved event
 * feeds OnSettingsSaved. OnSettingsSaved stores each value and then notifies the extension host.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PriteDor.Extension;
using PriteDor.Extension.Logging;

namespace PriteDor.Extension.MainThread.Command
{
    /// <summary>
    /// With the Shared policy the container hands every importer the same instance, so
    /// _suppressNextReloadCommand carries over from one request to the next.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    internal class MainThreadCommands : MainThreadProxy, IMainThreadProxy
    {
        /// <summary>
        /// HandleRequest matches these method names exactly and by case.
        /// </summary>
        private const string EXECUTE_COMMAND = "$executeCommand";
        private const string GET_COMMANDS = "$getCommands";
        
        /// <summary>
        /// Set by MEF composition. GetConfigurationItems reads settings from it, and
        /// OnSettingsSaved only writes when it is non-null.
        /// </summary>
        [Import]
        private PriteDor.Extension.Configuration.ISettingService _settingService;
        
        /// <summary>
        /// Receives the actual writes in OnSettingsSaved, chosen by the value type string.
        /// </summary>
        [Import]
        private PriteDor.Extension.Configuration.ILocalSettingStorageService _localSettingStorageService;

        /// <summary>
        /// For "$executeCommand", args[0] is the command id and args[1] is the command's argument
        /// array. Unknown method names throw to the caller and send no response. Unknown command
        /// ids behave differently: ExecuteCommand answers them with false.
        /// </summary>
        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case EXECUTE_COMMAND:
                    {
                        // Runs outside ExecuteCommand's try, so a missing args[1] throws to the
                        // caller with no response. With Json.NET, nested objects in the array come
                        // back as JObject elements, which is why the cases below test "is
                        // JObject".
                        var commandArgs = args[1].ToObject<List<object>>();
                        ExecuteCommand(args[0].ToString(), commandArgs, sendResponseCallback);
                        break;
                    }
                    
                case GET_COMMANDS:
                    {
                        // Only these two ids are advertised, although ExecuteCommand accepts more.
                        var commands = new List<string>
                        {
                            "workbench.action.openSettings",
                            "workbench.action.openGlobalKeybindings"
                        };
                        
                        sendResponseCallback(JToken.FromObject(commands));
                        break;
                    }
                    
                default:
                    // The exception leaves the method, and sendResponseCallback is never called
                    // for it.
                    throw new NotSupportedException($"Method {method} is not supported.");
            }
        }

        /// <summary>
        /// Each case replies through sendResponseCallback. Unknown ids get false. An exception
        /// escaping a case is logged here and answered with false.
        /// </summary>
        private void ExecuteCommand(string command, List<object> args, Action<JToken> sendResponseCallback)
        {
            // Also catches ThrowIfNotOnUIThread failures from the cases, so a call made off the UI
            // thread is answered with false.
            try
            {
                switch (command)
                {
                    case "workbench.action.openSettings":
                        // Open the settings window
                        ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteCommand));
                        // OpenSettingsWindow catches its own errors and shows the window modally.
                        // The reply below is sent only after the dialog closes, and it is true
                        // even if no window could be shown.
                        OpenSettingsWindow();
                        sendResponseCallback(true);
                        break;
                        
                    case "workbench.action.openGlobalKeybindings":
                        // Open Visual Studio's keyboard settings
                        ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteCommand));
                        // The second argument of Tools.Options names the page to open.
                        var dteKeybindings = (DTE)Package.GetGlobalService(typeof(DTE));
                        if (dteKeybindings != null)
                        {
                            // Open VS's "Tools > Options > Environment > Keyboard" dialog
                            dteKeybindings.ExecuteCommand("Tools.Options", "Environment\\Keyboard");
                        }
                        // Replies true even when DTE could not be obtained and no dialog opened.
                        sendResponseCallback(true);
                        break;
                        
                    case "workbench.extensions.installExtension":
                        // Handle VSIX extension installation (trigger when clicking "Install and Restart" button)
                        ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteCommand));
                        
                        // The inner try keeps failures here as a false reply, without reaching the
                        // outer catch.
                        try
                        {
                            // Parse parameters
                            string vsixPath = null;
                            // Only the first argument is read, and it must be a JObject with a
                            // "path" string. Any other shape leaves vsixPath null.
                            if (args != null && args.Count > 0)
                            {
                                if (args[0] is JObject paramObj)
                                {
                                    // Parameter type: Direct object {path: "file path"}
                                    string path = paramObj.Value<string>("path");
                                    if (!string.IsNullOrEmpty(path))
                                    {
                                        // Strips the slash from URI-style Windows paths. For
                                        // example, "/C:/dl/a.vsix" has ':' at index 2, so it
                                        // becomes "C:/dl/a.vsix". Paths such as "/home/a.vsix" are
                                        // kept as given.
                                        if (path.StartsWith("/") && path.Length > 2 && path[2] == ':')
                                        {
                                            vsixPath = path.Substring(1); // Remove leading /
                                        }
                                        else
                                        {
                                            vsixPath = path;
                                        }
                                    }
                                }
                            }
                            
                            // When the path is missing or the file does not exist, the user sees
                            // nothing; only a warning is logged. The flag is still set and the
                            // reply is still true.
                            if (!string.IsNullOrEmpty(vsixPath) && System.IO.File.Exists(vsixPath))
                            {
                                // Show message prompt: VSIX download successful, ask whether to open the folder
                        var result = VsShellUtilities.ShowMessageBox(
                                    ServiceProvider.GlobalProvider,
                                    $"新的安装包已经成功下载到：\n{vsixPath}\n\n是否打开插件下载目录？",
                                    "下载成功",
                                    OLEMSGICON.OLEMSGICON_INFO,
                                    OLEMSGBUTTON.OLEMSGBUTTON_YESNO,
                                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);

                        // If user clicks Yes, open the directory and select the file
                        if (result == (int)Microsoft.VisualStudio.VSConstants.MessageBoxResult.IDYES) // OLEMSGBUTTON_YESNO='4', so return values are: IDYES='6', IDNO='7'
                                {
                        // Errors from resolving the path or launching the explorer land in the
                        // catch below and are shown to the user as an error box.
                        try
                                    {
                                        // Convert to absolute path
                                        var absolutePath = System.IO.Path.GetFullPath(vsixPath);
                                        // GetFullPath resolves a relative path against the
                                        // process's current directory. It also normalizes
                                        // separators, so "C:/dl/a.vsix" becomes "C:\dl\a.vsix".
                                        Logger.Info(typeof(MainThreadCommands), $"Opening folder for file: {absolutePath}");
                                        
                                        // Use explorer.exe /select to highlight the file
                                        OpenFolderAndSelectFile(absolutePath);
                                    }
                                    catch (Exception ex)
                                    {
                                        // OpenFolderAndSelectFile rethrows its launch errors,
                                        // which is how they arrive here.
                                        Logger.Error(typeof(MainThreadCommands), $"Failed to open folder: {ex.Message}");
                                        VsShellUtilities.ShowMessageBox(
                                            ServiceProvider.GlobalProvider,
                                            $"无法打开文件所在目录: {ex.Message}",
                                            "错误",
                                            OLEMSGICON.OLEMSGICON_CRITICAL,
                                            OLEMSGBUTTON.OLEMSGBUTTON_OK,
                                            OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                                    }
                                }
                            }
                            else
                            {
                                // vsixPath may be null here when no usable path argument was
                                // given.
                                Logger.Warn(typeof(MainThreadCommands), $"Extension file not found or invalid path: {vsixPath}");
                            }
                            
                            // Set before replying, whatever the outcome, so the reload request
                            // that follows the reply is swallowed once. If an exception occurs
                            // earlier, this line is skipped and the next reload restarts the IDE.
                            _suppressNextReloadCommand = true;
                            sendResponseCallback(true);
                        }
                        catch (Exception ex)
                        {
                            // The flag stays unset on this path.
                            Logger.Error(typeof(MainThreadCommands), $"Failed to handle extension installation: {ex.Message}");
                            sendResponseCallback(false);
                        }
                        break;
                        
                    case "workbench.action.reloadWindow":
                        // Restart Visual Studio, unless suppressed after the manual installation flow
                        ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteCommand));
                        // The flag is one-shot. It is cleared here, so only the first reload after
                        // an install flow is skipped, and the next one restarts the IDE.
                        if (_suppressNextReloadCommand)
                        {
                            _suppressNextReloadCommand = false;
                            Logger.Info(typeof(MainThreadCommands), "Suppressing reload command triggered after manual extension installation flow.");
                            sendResponseCallback(true);
                            break;
                        }
                        // When DTE is unavailable, nothing restarts but the reply is still true.
                        var dteReload = (DTE)Package.GetGlobalService(typeof(DTE));
                        if (dteReload != null)
                        {
                            // Restart VS
                            string vsExePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                            // Null or empty when no solution is open, in which case the new
                            // instance starts with no arguments.
                            string solutionPath = dteReload.Solution?.FullName;
                            
                            // The new instance is started before this one quits, so a restart
                            // happens even though Quit ends the current process. The solution path
                            // is quoted so that paths containing spaces stay one argument.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = vsExePath,
                                Arguments = !string.IsNullOrEmpty(solutionPath) ? $"\"{solutionPath}\"" : "",
                                UseShellExecute = false
                            });
                            // Quit comes after Process.Start. Reversing the order could end this
                            // process before the new one is launched.
                            dteReload.Quit();
                        }
                        sendResponseCallback(true);
                        break;
                    
                    // File operation commands
                    case "_workbench.open":
                        // Open local file
                        ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteCommand));
                        try
                        {
                            // Filled from "external", or else from "scheme"/"path". If it stays
                            // empty, nothing opens but the reply is still true.
                            string filePath = null;
                            JObject selectionParams = null;

                            // First parameter is expected to be an object
                            if (args != null && args.Count > 0)
                            {
                                // A non-object first argument, such as a plain string, is ignored.
                                if (args[0] is JObject argsObj)
                                {
                                    selectionParams = argsObj;
                                }
                            }

                            if (selectionParams != null)
                            {
                                // 1) Prefer external as absolute path string
                                string ext = selectionParams.Value<string>("external");
                                // "external" wins over scheme/path whenever it is a non-empty
                                // string.
                                if (!string.IsNullOrEmpty(ext))
                                {
                                    // A relative path or other non-URI text makes the Uri
                                    // constructor throw, and the catch then uses the raw string.
                                    try
                                    {
                                        // If URI string file:///..., convert to local path first
                                        var uri = new Uri(ext, UriKind.Absolute);
                                        if (uri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
                                        {
                                            filePath = uri.LocalPath;
                                        }
                                        else
                                        {
                                            filePath = ext; // Use directly
                                        }
                                    }
                                    catch
                                    {
                                        // Not URI, use directly
                                        filePath = ext;
                                    }
                                }

                                // 2) Object structure fallback: { scheme: "file", path: "/D%3A/..." }
                                if (string.IsNullOrEmpty(filePath))
                                {
                                    // Reached only when "external" produced nothing. The scheme
                                    // must be "file", compared ignoring case.
                                    string scheme = selectionParams.Value<string>("scheme");
                                    if (!string.IsNullOrEmpty(scheme) && scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
                                    {
                                        string path = selectionParams.Value<string>("path");
                                        if (!string.IsNullOrEmpty(path))
                                        {
                                            // The path is taken undecoded at this point.
                                            filePath = path; // PathUtils.HandlePath will be handled later
                                        }
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(filePath))
                            {
                                // Normalize the path with PathUtils
                                var handled = Extension.Utilities.PathUtils.HandlePath(filePath);
                                // An empty result from normalization answers false instead of
                                // trying to open anything.
                                if (string.IsNullOrEmpty(handled))
                                {
                                    sendResponseCallback(false);
                                    break;
                                }

                                // A null DTE skips opening, and the reply at the end is still
                                // true.
                                var dteOpen = (DTE)Package.GetGlobalService(typeof(DTE));
                                if (dteOpen != null)
                                {
                                    // Open file
                                    var document = Extension.Utilities.PathUtils.ActivateDocument(dteOpen, Extension.Utilities.PathUtils.ConvertToUnixPath(handled));
                                    // When the path lookup returns no document, the file is opened
                                    // from disk, using the normalized form rather than the
                                    // Unix-style one. A missing file answers false and ends the
                                    // case.
                                    if (document == null)
                                    {
                                        if (System.IO.File.Exists(handled))
                                        {
                                            // Use Guid.Empty for LOGVIEWID_Primary in .NET Framework 4.7.2
                                            dteOpen.ItemOperations.OpenFile(handled, EnvDTE.Constants.vsViewKindPrimary);
                                        }
                                        else
                                        {
                                            sendResponseCallback(false);
                                            break;
                                        }
                                    }

                                    // Process selection range or jump to line (supports LSP Range object: start/end.line[char])
                                    JObject selectionObj = null;
                                    // The selection comes from args[1] in one of two shapes. The
                                    // first is an array whose second element is an object, for
                                    // example [uri, {range}]. The second is the object itself.
                                    // Array shapes are checked first.
                                    if (args != null && args.Count > 1)
                                    {
                                        var arg1 = args[1];
                                        if (arg1 is JArray argsArray && argsArray.Count > 1)
                                        {
                                            var maybeObj = argsArray[1] as JObject;
                                            if (maybeObj != null)
                                            {
                                                selectionObj = maybeObj;
                                            }
                                        }

                                        if (selectionObj == null && arg1 is JObject argsObj)
                                        {
                                            selectionObj = argsObj;
                                        }
                                    }

                                    // The selection is applied to whichever document is active
                                    // after the open, and is skipped when none is active.
                                    if (selectionObj != null && dteOpen.ActiveDocument != null)
                                    {
                                        try
                                        {
                                            // Defaults: start at (1,1), no selection
                                            int startLine = 1;
                                            // Columns and lines handed to MoveToLineAndOffset are
                                            // 1-based.
                                            int startColumn = 1;
                                            // -1 marks "no end"; the selection is extended only
                                            // when both end values are positive.
                                            int endLine = -1;
                                            int endColumn = -1;

                                            // Prefer flattened startLineNumber/startColumn and optional endLineNumber/endColumn
                                            var selObj = (selectionObj["selection"] as JObject) ?? selectionObj;
                                            // Value<int?> yields null for absent keys, so each
                                            // field is optional here.
                                            int? sLine = selObj.Value<int?>("startLineNumber");
                                            int? sCol = selObj.Value<int?>("startColumn");
                                            int? eLine = selObj.Value<int?>("endLineNumber");
                                            int? eCol = selObj.Value<int?>("endColumn");

                                            // The flattened form is used only when both start
                                            // values exist. The end is taken only as a pair,
                                            // otherwise the caret just moves.
                                            if (sLine.HasValue && sCol.HasValue)
                                            {
                                                // Already 1-based according to provided names; clamp minimums
                                                startLine = sLine.Value;
                                                startColumn = sCol.Value;
                                                if (eLine.HasValue && eCol.HasValue)
                                                {
                                                    endLine = eLine.Value;
                                                    endColumn = eCol.Value;
                                                }
                                            }
                                            else
                                            {
                                                // Fallback to range.start/end { line, character } (0-based)
                                                var rangeObj = (selectionObj["range"] as JObject) ?? selectionObj;
                                                var start = rangeObj["start"] as JObject;
                                                var end = rangeObj["end"] as JObject;

                                                if (start != null)
                                                {
                                                    int? sl = start.Value<int?>("line");
                                                    int? sc = start.Value<int?>("character");
                                                    if (sl.HasValue) startLine = sl.Value + 1;
                                                    if (sc.HasValue) startColumn = sc.Value + 1;
                                                }

                                                if (end != null)
                                                {
                                                    int? el = end.Value<int?>("line");
                                                    int? ec = end.Value<int?>("character");
                                                    if (el.HasValue) endLine = el.Value + 1;
                                                    if (ec.HasValue) endColumn = ec.Value + 1;
                                                }
                                            }

                                            // Clamp values
                                            if (startLine <= 0) startLine = 1;
                                            // Only the start is clamped, raising zero or negative
                                            // values to 1. An end of zero or less is not clamped;
                                            // it simply disables the extension step.
                                            if (startColumn <= 0) startColumn = 1;

                                            // The cast yields null for documents without a text
                                            // selection, and then positioning is skipped.
                                            var selectionService = dteOpen.ActiveDocument.Selection as TextSelection;
                                            if (selectionService != null)
                                            {
                                                // Move to start
                                                selectionService.MoveToLineAndOffset(startLine, startColumn);

                                                // Extend to end (if provided and valid)
                                                if (endLine > 0 && endColumn > 0)
                                                {
                                                    // The third argument extends the selection from the
                                                    // current start, instead of only moving the caret.
                                                    selectionService.MoveToLineAndOffset(endLine, endColumn, true);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Positioning errors are only logged. The file stays
                                            // open and the reply is still true.
                                            Logger.Error(typeof(MainThreadCommands), $"Failed to locate range: {ex.Message}");
                                        }
                                    }
                                }
                            }

                            // True also when no path was found or DTE was null, so a true reply
                            // does not prove that a file opened.
                            sendResponseCallback(true);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(typeof(MainThreadCommands), $"Failed to open file: {ex.Message}");
                            sendResponseCallback(false);
                        }
                        break;
                        
                    case "workbench.action.closeAllEditors":
                        // Close all editors
                        ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteCommand));
                        var dteCloseAll = (DTE)Package.GetGlobalService(typeof(DTE));
                        if (dteCloseAll != null)
                        {
                            // Prompts the user for unsaved changes. The reply is true whether or
                            // not anything closed.
                            dteCloseAll.Documents.CloseAll(vsSaveChanges.vsSaveChangesPrompt);
                        }
                        sendResponseCallback(true);
                        break;
                        
                    case "workbench.action.closeActiveEditor":
                        // Close currently active editor
                        ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteCommand));
                        var dteClose = (DTE)Package.GetGlobalService(typeof(DTE));
                        if (dteClose != null && dteClose.ActiveDocument != null)
                        {
                            // Closes only the active document, and prompts for unsaved changes.
                            dteClose.ActiveDocument.Close(vsSaveChanges.vsSaveChangesPrompt);
                        }
                        sendResponseCallback(true);
                        break;
                        
                    default:
                        // An unrecognized id is answered with false rather than thrown.
                        sendResponseCallback(false);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(MainThreadCommands), $"Failed to execute command: {ex.Message}");
                sendResponseCallback(false);
            }
        }

        /// <summary>
        /// Read and written only inside ExecuteCommand cases guarded by ThrowIfNotOnUIThread, so
        /// every access happens on the UI thread.
        /// </summary>
        private bool _suppressNextReloadCommand = false;

        /// <summary>
        /// Open settings window
        /// </summary>
        private void OpenSettingsWindow()
        {
            // Tries the full window, then the simple window, then a plain message box. Each window
            // step returns after its dialog closes, so later fallbacks run only if an earlier step
            // failed.
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenSettingsWindow));
                
                // First try to use the full settings window (for advanced settings display)
                try 
                {
                    // Type.GetType with an assembly-qualified name returns null when the type
                    // cannot be found. Then this step is skipped without an exception.
                    var settingsWindowType = Type.GetType("PriteDor.Extension.UI.AdvanceSetting.SettingsWindow, PriteDor");
                    if (settingsWindowType != null)
                    {
                        // The type needs a public parameterless constructor, and it must derive
                        // from WPF Window or the cast gives null.
                        var settingsWindow = Activator.CreateInstance(settingsWindowType) as System.Windows.Window;
                        if (settingsWindow != null)
                        {
                            // Get configuration items and pass them to the settings window
                            var configurationItems = GetConfigurationItems();
                            // When the window has no SetConfigurationItems method, the call is
                            // skipped and the window opens without items.
                            var setMethod = settingsWindowType.GetMethod("SetConfigurationItems");
                            setMethod?.Invoke(settingsWindow, new object[] { configurationItems });
                            
                            // Set up save handler
                            var settingsSavedEvent = settingsWindowType.GetEvent("SettingsSaved");
                            // The delegate binds by name to the private OnSettingsSaved overload
                            // whose signature matches the event handler type. A mismatch throws
                            // and drops through to the simple window.
                            if (settingsSavedEvent != null)
                            {
                                // Create handler for settings saved event
                                var handlerDelegate = Delegate.CreateDelegate(
                                    settingsSavedEvent.EventHandlerType, 
                                    this, 
                                    "OnSettingsSaved");
                                settingsSavedEvent.AddEventHandler(settingsWindow, handlerDelegate);
                            }
                            
                            // Blocks until the dialog closes. The return prevents the simple
                            // window from also opening.
                            settingsWindow.ShowDialog();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in this step leads to the simple window, including one raised
                    // while the dialog was showing.
                    Logger.Error(typeof(MainThreadCommands), $"Failed to use full settings window: {ex.Message}");
                }
                
                // If full window fails, use the simple window
                try 
                {
                    // Repeats the full-window steps with the simple window type.
                    var simpleWindowType = Type.GetType("PriteDor.Extension.UI.AdvanceSetting.SimpleSettingsWindow, PriteDor");
                    if (simpleWindowType != null)
                    {
                        var simpleWindow = Activator.CreateInstance(simpleWindowType) as System.Windows.Window;
                        if (simpleWindow != null)
                        {
                            // Get configuration items and pass to the settings window
                            var configurationItems = GetConfigurationItems();
                            var setMethod = simpleWindowType.GetMethod("SetConfigurationItems");
                            setMethod?.Invoke(simpleWindow, new object[] { configurationItems });
                            
                            // Set up save handler
                            var settingsSavedEvent = simpleWindowType.GetEvent("SettingsSaved");
                            if (settingsSavedEvent != null)
                            {
                                // Create handler for settings saved event
                                var handlerDelegate = Delegate.CreateDelegate(
                                    settingsSavedEvent.EventHandlerType, 
                                    this, 
                                    "OnSettingsSaved");
                                settingsSavedEvent.AddEventHandler(simpleWindow, handlerDelegate);
                            }
                            
                            simpleWindow.ShowDialog();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The final informational message box follows this log.
                    Logger.Error(typeof(MainThreadCommands), $"Failed to use simple settings window: {ex.Message}");
                }
                
                // If both fail, show a simple message
                System.Windows.MessageBox.Show("高级设置功能正在开发中...", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Reached when ThrowIfNotOnUIThread fails or a message box throws. The error is
                // shown to the user.
                Logger.Error(typeof(MainThreadCommands), $"Failed to open settings: {ex.Message}");
                System.Windows.MessageBox.Show("打开高级设置失败: " + ex.Message, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Get configuration items
        /// </summary>
        private List<PriteDor.Extension.Configuration.ConfigurationBaseItem> GetConfigurationItems()
        {
            // Never returns null. A missing service, an empty result or an exception all yield an
            // empty list.
            var items = new List<PriteDor.Extension.Configuration.ConfigurationBaseItem>();
            
            try
            {
                // Get configuration items from the settings service
                if (_settingService != null)
                {
                    var settingContent = _settingService.GetSettingContent();
                    if (settingContent != null && settingContent.Count > 0)
                    {
                        // The service's own list is returned by reference, not copied here.
                        items = settingContent;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(MainThreadCommands), $"Failed to get configuration items: {ex.Message}");
            }
            
            return items;
        }

        /// <summary>
        /// Method called when settings are saved (for SettingsWindow)
        /// </summary>
        private void OnSettingsSaved(Dictionary<string, object> values)
        {
            // Each entry is saved and announced separately, so AcceptConfigurationChanged runs
            // once per key. A null dictionary does nothing.
            if (values != null)
            {
                // Process each setting item
                foreach (var kvp in values)
                {
                    // Null values are typed "object", so ToString is never called on null from
                    // this path.
                    OnSettingsSaved(kvp.Key, kvp.Value, GetValueType(kvp.Value));
                }
            }
        }
        
        /// <summary>
        /// Method called when settings are saved
        /// </summary>
        public void OnSettingsSaved(string settingKey, object value, string valueType)
        {
            // The change notification is sent even when valueType matches none of the cases and
            // nothing was stored. A null valueType, a null "string" value or a non-bool "boolean"
            // value throws, is logged, and skips the notification.
            try
            {
                // Notify setting key changes
                var changedKeys = new List<string> { settingKey };
                
                // Call setting service to save settings
                if (_settingService != null)
                {
                    // Matching ignores case because valueType is lower-cased first. For example,
                    // "Boolean" goes to the boolean save.
                    switch (valueType.ToLower())
                    {
                        case "string":
                            _localSettingStorageService.SaveConfigStringContentData(settingKey, value.ToString());
                            break;
                        case "boolean":
                            // The unbox throws InvalidCastException unless value is an actual
                            // bool. The catch below handles it.
                            _localSettingStorageService.SaveConfigBooleanContentData(settingKey, (bool)value);
                            break;
                        case "object":
                            _localSettingStorageService.SaveConfigObjectContentData(settingKey, value);
                            break;
                    }
                }
                
                // Notify extension host that settings have changed
                Extension.ExtHost.ExtHostConfiguration.AcceptConfigurationChanged(changedKeys);
            }
            catch (Exception ex)
            {
                // After an exception, AcceptConfigurationChanged is not called for this key.
                Logger.Error(typeof(MainThreadCommands), $"Failed to save settings: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Get value type
        /// </summary>
        private string GetValueType(object value)
        {
            // Only string and bool get their own type names. For example, 42 or a
            // Dictionary<string, string> becomes "object" and is saved through
            // SaveConfigObjectContentData.
            if (value == null) return "object";
            if (value is string) return "string";
            if (value is bool) return "boolean";
            if (value is Dictionary<string, string>) return "object";
            return "object";
        }

        /// <summary>
        /// Open folder and select file using Process.Start to launch explorer.exe with /select parameter
        /// </summary>
        private void OpenFolderAndSelectFile(string filePath)
        {
            // Sits outside the try, so an off-thread call throws straight to the caller.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenFolderAndSelectFile));
            
            // For "C:\dl\a.vsix" the arguments are /select,"C:\dl\a.vsix", which opens C:\dl with
            // that file highlighted.
            try
            {
                // Use explorer.exe /select syntax to highlight the file
                // Note: The /select parameter highlights the file in the folder
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{filePath}\"",
                    UseShellExecute = true,
                    CreateNoWindow = true
                });
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(MainThreadCommands), $"Failed to open folder with explorer: {ex.Message}");
                // Rethrown so that the install case can show its error message box.
                throw;
            }
        }
    }
}
