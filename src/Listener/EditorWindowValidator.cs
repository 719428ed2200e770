using System;
using Microsoft.VisualStudio;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Utilities;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Linq;

namespace PriteDor.Extension.Listener
{
    /// <summary>
    /// Helper for getting the text view of a document and checking whether it is a valid code editor
    /// </summary>
    public static class EditorTextViewHelper
    {
        /// <summary>
        /// Get IWpfTextView from DTE Document
        /// </summary>
        public static IWpfTextView GetTextViewFromDocument(Document doc)
        {
            try
            {
                // This is called from IsValidCodeEditorDocument too, so that path also requires
                // the UI thread. Off-thread, the throw is caught and null is returned.
                ThreadHelper.ThrowIfNotOnUIThread();
                
                if (doc == null || doc.ActiveWindow == null)
                {
                    return null;
                }
                
                // Get Component Model service
                var componentModel = (IComponentModel)Package.GetGlobalService(typeof(SComponentModel));
                if (componentModel == null)
                {
                    return null;
                }
                
                var adaptersFactory = componentModel.GetService<IVsEditorAdaptersFactoryService>();
                if (adaptersFactory == null)
                {
                    return null;
                }
                
                // Check if it's a text document
                var textDoc = doc.Object("TextDocument") as TextDocument;
                if (textDoc == null)
                {
                    return null;
                }
                
                // Get file path
                string filePath = doc.FullName;
                
                // Use IVsUIShellOpenDocument to find the open document and get IVsTextView
                var openDoc = Package.GetGlobalService(typeof(SVsUIShellOpenDocument)) as IVsUIShellOpenDocument;
                if (openDoc != null)
                {
                    IVsUIHierarchy hierarchy;
                    var itemid = new uint[1];
                    IVsWindowFrame frame;
                    var logicalView = Guid.Empty;
                    // The lookup matches the open document by its full path. The logical view is
                    // empty (primary), and hierarchy and item id are not needed.
                    if (openDoc.IsDocumentOpen(null, 0, filePath, ref logicalView, 0, out hierarchy, itemid, out frame, out int isOpen) == VSConstants.S_OK)
                    {
                        if (frame != null)
                        {
                            object docView;
                            if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out docView) == VSConstants.S_OK)
                            {
                                if (docView != null)
                                {
                                    // Convert IVsCodeWindow to IVsTextView - IVsCodeWindow does not inherit from IVsTextView
                                    var codeWindow = docView as IVsCodeWindow;
                                    if (codeWindow != null)
                                    {
                                        IVsTextView textViewAdapter;
                                        // The last active view is the split pane that was used
                                        // most recently. A document split into panes yields just
                                        // one view.
                                        if (codeWindow.GetLastActiveView(out textViewAdapter) == VSConstants.S_OK && textViewAdapter != null)
                                        {
                                            return adaptersFactory.GetWpfTextView(textViewAdapter);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(EditorTextViewHelper), $"GetTextViewFromDocument error: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Check if Document points to a valid code editor window
        /// </summary>
        public static bool IsValidCodeEditorDocument(Document doc)
        {
            var textView = GetTextViewFromDocument(doc);
            // This runs only the ContentType check and skips the caption filter in
            // IsLikelyCodeEditorWindow.
            return textView != null && EditorWindowValidator.IsValidCodeEditor(textView);
        }
    }

    /// <summary>
    /// Editor window validator utility class for determining whether a window is a valid code editor window
    /// </summary>
    public static class EditorWindowValidator
    {
        /// <summary>
        /// List of valid code editor ContentTypes (whitelist)
        /// Only code-related and text-related ContentTypes are included
        /// </summary>
        private static readonly HashSet<string> ValidCodeContentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // VS standard code content types
            "code",
            "CSharp",
            "C/C++",
            "Basic",
            "F#",
            "TypeScript",
            "JavaScript",
            "Python",
            "Java",
            "Go",
            "Rust",
            "Swift",
            "Kotlin",
            "PHP",
            "Ruby",
            "Perl",
            "R",
            "SQL",
            "TSQL",
            "HTML",
            "HTMLX",
            "XML",
            "XAML",
            "JSON",
            "YAML",
            "Markdown",
            "CSS",
            "SCSS",
            "LESS",
            "Sass",
            "PowerShell",
            "Batch",
            "Shell Script",
            "Dockerfile",
            "Properties",
            
            // Text file type
            "plaintext",
            "text"
        };

        /// <summary>
        /// ContentType list that should be excluded (blacklist)
        /// Used to filter non-code editor windows
        /// </summary>
        private static readonly HashSet<string> ExcludedContentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Output window types
            "Output",
            "FindResults",
            "Command",
            "Interactive",
            "PackageConsole",
            "DebugOutput",
            
            // Error and task lists
            "ErrorList",
            "TaskList",
            
            // Tool windows
            "ToolWindow",
            "BuildOutput",
            "DatabaseResults",
            
            // Debug related
            "Watch",
            "Locals",
            "Autos",
            "CallStack",
            "Threads",
            "Modules",
            "Registers",
            "Memory",
            "Disassembly"
        };

        /// <summary>
        /// Exclusion list of window Captions (whole caption match)
        /// Note: Non-code windows are filtered primarily through ContentType, this is an auxiliary mechanism
        /// </summary>
        private static HashSet<string> _excludedWindowCaptions;
        
        /// <summary>
        /// Get window name exclusion list (lazy initialization)
        /// </summary>
        private static HashSet<string> ExcludedWindowCaptions
        {
            get
            {
                // This is built once on first access. The tool window name is read only then, so a
                // name that becomes available later is never added. The null check has no lock, so
                // concurrent first calls may each build the set.
                if (_excludedWindowCaptions == null)
                {
                    _excludedWindowCaptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        // Common VS tool windows
                        "Error List", "错误列表",
                        "Output", "输出",
                        "Solution Explorer", "解决方案资源管理器",
                        "Properties", "属性",
                        "PriteDor", "CodebuddyPluginForVS2022", // Tool window itself
                        "日志",
                        "Package Manager Console", "包管理器控制台",
                        "Task List", "任务列表",
                        "Find Results", "查找结果",
                        "Call Stack", "调用堆栈",
                        "Watch", "监视",
                        "Locals", "局部变量",
                        "Autos", "自动",
                        "Immediate", "即时",
                        "Team Explorer", "团队资源管理器",
                        "Server Explorer", "服务器资源管理器",
                        "Toolbox", "工具箱",
                        "Data Sources", "数据源"
                    };
                    
                    // Try to add Codebuddy tool window name
                    try
                    {
                        var toolWindowName = ExtensionGlobalInfoManager.Instance.GetToolWindowName();
                        if (!string.IsNullOrEmpty(toolWindowName))
                        {
                            _excludedWindowCaptions.Add(toolWindowName);
                            Logger.Info(typeof(EditorWindowValidator), $"Added dynamic tool window name to exclusion list: {toolWindowName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(typeof(EditorWindowValidator), $"Failed to get tool window name: {ex.Message}");
                    }
                }
                return _excludedWindowCaptions;
            }
        }
        
        /// <summary>
        /// Validate whether TextView corresponds to a valid code editor window
        /// </summary>
        /// <param name="textView">Text view</param>
        /// <returns>Returns true if it's a valid code editor window</returns>
        public static bool IsValidCodeEditor(IWpfTextView textView)
        {
            if (textView == null || textView.TextBuffer == null)
                return false;
                
            try
            {
                // First check ContentType (most reliable check)
                var contentType = textView.TextBuffer.ContentType;
                if (contentType == null)
                    return false;
                    
                string contentTypeName = contentType.TypeName;
                if (string.IsNullOrEmpty(contentTypeName))
                    return false;
                    
                // Check if ContentType is in the blacklist - this is the highest priority check
                // Output windows, debug windows, etc. will be here                
                if (ExcludedContentTypes.Contains(contentTypeName))
                {
                    Logger.Info(typeof(EditorWindowValidator), $"Filtered out by ContentType blacklist: {contentTypeName}");
                    return false;
                }
                    
                // If ContentType is in the whitelist, directly pass
                if (ValidCodeContentTypes.Contains(contentTypeName))
                {
                    return true;
                }
                
                // As auxiliary verification, check whether it's code or projection inherited type
                // Only pass when it's code or projection type
                if (contentType.IsOfType("code") || contentType.IsOfType("projection"))
                {
                    Logger.Info(typeof(EditorWindowValidator), $"Accepted by ContentType inheritance (code/projection): {contentTypeName}");
                    return true;
                }
                
                // Other unknown ContentType default to reject
                Logger.Warn(typeof(EditorWindowValidator), $"Unknown ContentType rejected (not in whitelist): {contentTypeName}. If this is a valid code editor, please add to whitelist.");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(EditorWindowValidator), $"Error validating TextView: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Quick filter: Validate whether Window is likely a code editor window
        /// This method can be used to quickly filter non-code windows before validating TextView, avoiding unnecessary TextBuffer checks
        /// </summary>
        public static bool IsLikelyCodeEditorWindow(Window window)
        {
            if (window == null)
                return false;
                
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                
                string caption = window.Caption;
                if (string.IsNullOrEmpty(caption))
                    return false;
                    
                // Check exclusion list - whole caption match
                foreach (string excludedCaption in ExcludedWindowCaptions)
                {
                    // The whole caption must equal an entry, ignoring case as the set does, so a
                    // document whose name merely contains one, such as "OutputParser.cs", passes.
                    if (string.Equals(caption, excludedCaption, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info(typeof(EditorWindowValidator), $"Filtered out by window caption: {caption}");
                        return false;
                    }
                }
                
                // Check if there is a document (non-Document windows are usually not code editors)
                if (window.Document == null)
                {
                    Logger.Info(typeof(EditorWindowValidator), $"Filtered out by missing document: {caption}");
                    return false;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(EditorWindowValidator), $"Error validating window: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Comprehensive validation: Check both window name and TextView
        /// </summary>
        public static bool IsValidCodeEditor(Window window, IWpfTextView textView)
        {
            // First quick filter window
            if (!IsLikelyCodeEditorWindow(window))
            {
                return false;
            }
            
            // Then validate TextView
            return IsValidCodeEditor(textView);
        }
        
        /// <summary>
        /// Add custom ContentType to whitelist (for expanding valid code types at runtime)
        /// </summary>
        public static void AddToWhitelist(string contentType)
        {
            if (!string.IsNullOrEmpty(contentType))
            {
                // The sets are static and shared. Additions last for the process lifetime, and the
                // HashSet is not guarded against concurrent writes.
                ValidCodeContentTypes.Add(contentType);
                Logger.Info(typeof(EditorWindowValidator), $"Added ContentType to whitelist: {contentType}");
            }
        }
        
        /// <summary>
        /// Add custom ContentType to blacklist (for filtering specific non-code windows at runtime)
        /// </summary>
        public static void AddToBlacklist(string contentType)
        {
            if (!string.IsNullOrEmpty(contentType))
            {
                ExcludedContentTypes.Add(contentType);
                Logger.Info(typeof(EditorWindowValidator), $"Added ContentType to blacklist: {contentType}");
            }
        }
    }
}
