using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Suggestions;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PriteDor.Extension.Fusion;
using PriteDor.Extension.InlineCompletion.Core;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Mef;
using PriteDor.Extension.MyProject;
using PriteDor.Extension.UI;
using PriteDor.Extension.Views.ToolWindow;
using PriteDor.Resources;
using Process=System.Diagnostics.Process;
using Task=System.Threading.Tasks.Task;
using System.Linq;
using PriteDor.Extension.ExtHost.LanguageFeatures;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows;
using Microsoft.VisualStudio.Shell.TableManager;
using PriteDor.Extension.Menu;
using Window = EnvDTE.Window;
using PriteDor.Extension.Utilities;
using static Microsoft.VisualStudio.VSConstants;

namespace PriteDor
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad(UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideAutoLoad(VSConstants.UICONTEXT.ShellInitialized_string, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideToolWindow(typeof(PriteDorToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = ToolWindowGuids80.Toolbox, Transient = false)]
    // Provide tool window using new attribute cascade (v14 style)
    [ProvideToolWindow(
        typeof(PriteDor.Extension.MainThread.Terminal.TerminalToolWindow),
        Orientation = ToolWindowOrientation.Bottom,
        Style = VsDockStyle.Tabbed,
        Window = "3000",
        MultiInstances = true)]
    [ProvideToolWindowVisibility(typeof(PriteDorToolWindow), ToolWindowGuids80.Toolbox)]
    [Guid(PackageGuidString)]
    public sealed class PriteDorPackage : AsyncPackage
    {
        private IComponentModel? m_componentHost;
        private EnvDTE.Events _dteEvents;
        private EnvDTE.SolutionEvents _solutionEvents;
        private EnvDTE.DocumentEvents _documentEvents;
        private IFusionServer m_fusionServer;

        // Process I/O Redirection related fields
        private static StreamWriter? m_processStandardInput;
        
        private bool _isCommandsInitialized;
        private bool _isExtensionInitialized;
        

        /// <summary>
        /// Gets the singleton instance of the PriteDor package.
        /// </summary>
        internal static PriteDorPackage? Instance { get; private set; } = null!;

        /// <summary>
        /// PriteDorPackage GUID string.
        /// </summary>
        public const string PackageGuidString = "83caa220-c44a-49b9-b239-15079a1f2e1c";

        #region Package Members

        /// <summary>
        /// Asynchronous package initialization
        /// Implements deferred loading strategy: only initializes Extension core components when solution is opened or document is opened
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Set before the first await so code reached through the commands, menus and editor
            // hooks registered below can reach the package through Instance.
            Instance = this;

            // Switch to main thread
            await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // Try to initialize output window first (before any Logger usage)
            try
            {
                // The output window is resolved first so that every later Logger call in this
                // method writes to it; if resolution fails, logging works without it.
                var copilotOutputWindow = MefBootstrapper.Resolve<ICopilotOutputWindow>();
                if (copilotOutputWindow != null)
                {
                    Logger.SetOutputWindow(copilotOutputWindow);
                }
            }
            catch (Exception)
            {
                // Output window not available, that's OK - it will be initialized later
            }

            // Subscribe to core startup events (lightweight operations)
            var dte = await GetServiceAsync(typeof(DTE)) as DTE;
            if (dte != null)
            {
                // The event objects are kept in fields: once collected, their events stop firing.
                _dteEvents = dte.Events;
                _solutionEvents = _dteEvents.SolutionEvents;
                _solutionEvents.Opened += OnSolutionOpened;
                _solutionEvents.BeforeClosing += OnSolutionClosed;

                _documentEvents = _dteEvents.get_DocumentEvents();
                _documentEvents.DocumentOpened += OnDocumentOpened;
            }

            // Listen for exceptions
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // Inline Completions
            await RegisterInlineCompletionsListenerAsync();

            // Initialize UI commands; flagged before the awaits so that a solution opened meanwhile
            // does not register them again
            if (!_isCommandsInitialized)
            {
                _isCommandsInitialized = true;
                await OpenChat.InitializeAsync(this);
                await ToolbarButtonCommand.InitializeAsync(this);
                await KeyboardShortcutCommands.InitializeAsync(this);
            }

            // Register menu text updates (must be done in InitializeAsync for Microsoft Store extensions)
            try
            {
                // Menu text updates depend only on the command service, so they are registered
                // before the shell wait rather than with the deferred menu managers.
                if (GetService(typeof(IMenuCommandService)) is IMenuCommandService mcs)
                {
                    ExtensionGlobalInfoManager.Instance.RegisterMenuTextUpdates(mcs);
                    Logger.Info(typeof(PriteDorPackage), "Menu text updates registered successfully");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(PriteDorPackage), $"Failed to register menu text updates: {ex.Message}");
            }

            // Wait for VS Shell and IDE to be fully ready before initializing extension core.
            // For Microsoft Store (AppX) packages, AsyncPackage.InitializeAsync is called very early
            // and the MEF container may not be ready. We must wait for the shell to fully initialize.
            await WaitForShellReadyAsync(cancellationToken);

            // Runs after the shell wait even when no solution or document is open, so the Opened
            // and DocumentOpened handlers mostly see the initialized flag already set.
            await InitializeExtensionCoreAsync();

            // Unsubscribe from deferred initialization triggers
            await UnsubscribeDeferredInitHandlers();
        }

        /// <summary>
        /// Initialize deferred components of the Extension core
        /// Triggered on first solution/document open
        /// </summary>
        private async Task InitializeExtensionCoreAsync()
        {
            // Switch to UI thread for service access
            await JoinableTaskFactory.SwitchToMainThreadAsync();

            // Prevent duplicate initialization
            if (_isExtensionInitialized)
            {
                Logger.Info(typeof(PriteDorPackage), "Extension already initialized, skipping");
                return;
            }

            try
            {
                var dte = await GetServiceAsync(typeof(DTE)) as DTE;
                // Checked again: a solution opened during the await may have initialized already
                if (dte == null || _isExtensionInitialized)
                {
                    return;
                }

                // Computed but not read below; initialization continues whether or not a solution
                // is open.
                bool isSolutionExists = dte.Solution != null && dte.Solution.IsOpen && !string.IsNullOrEmpty(dte.Solution.FullName);

                // Initialize ExtensionEntry (heavy operation, only initialize on first solution open)
                ExtensionEntry.InitEntry(this);

                // Initialize menu managers
                if (GetService(typeof(IMenuCommandService)) is OleMenuCommandService mcs)
                {
                    try
                    {
                        MefBootstrapper.Resolve<CodeWinContextMenuManager>().Init(mcs);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(typeof(PriteDorPackage), $"CodeWinContextMenuManager init failed: {ex.Message}");
                    }
                    try
                    {
                        MefBootstrapper.Resolve<ToolWindowTopMenuManager>().Init(mcs);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(typeof(PriteDorPackage), $"ToolWindowTopMenuManager init failed: {ex.Message}");
                    }
                    try
                    {
                        MefBootstrapper.Resolve<ExtensionContextMenuManager>().Init(mcs);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(typeof(PriteDorPackage), $"ExtensionContextMenuManager init failed: {ex.Message}");
                    }
                    try
                    {
                        MefBootstrapper.Resolve<ExplorerContextMenuManager>().Init(mcs);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(typeof(PriteDorPackage), $"ExplorerContextMenuManager init failed: {ex.Message}");
                    }
                }

                // Flag as initialized
                _isExtensionInitialized = true;

                Logger.Info(typeof(PriteDorPackage), "Extension core initialization completed successfully");
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(PriteDorPackage), $"Extension initialization failed: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理未捕获的异常，在异常发生时删除 fusion server 配置
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Cleanup runs only when the exception object is a managed Exception; other thrown
            // objects leave the fusion server state in place.
            if (e.ExceptionObject is Exception exception)
            {
                SolutionFusionManager.DeleteFusionServer();
            }
        }

        /// <summary>
        /// 在第一次文档或窗口激活时触发 Extension 核心模块初始化
        /// </summary>
        private async void OnWindowActivated(Window gotFocus, Window lostFocus)
        {
            // Switch to UI thread
            await JoinableTaskFactory.SwitchToMainThreadAsync();

            // If already initialized, just return
            if (_isExtensionInitialized)
            {
                return;
            }

            try
            {
                // Only document windows, or windows that carry a document, start initialization;
                // tool window activations are ignored.
                if (gotFocus != null && (gotFocus.Type == vsWindowType.vsWindowTypeDocument || gotFocus.Document != null))
                {
                    // Initialize core
                    await InitializeExtensionCoreAsync();

                    // Unsubscribe
                    await UnsubscribeDeferredInitHandlers();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(PriteDorPackage), $"Deferred initialization on WindowActivated failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Execute method before package disposal - cleanup all resources
        /// </summary>
        /// <param name="disposing">True if explicitly calling Dispose, false if called from finalizer</param>
        protected override void Dispose(bool disposing)
        {
            // Checked only on explicit dispose; from a finalizer the thread cannot be chosen.
            if (disposing)
            {
                ThreadHelper.ThrowIfNotOnUIThread("Dispose");
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// 处理解决方案打开事件 - 添加异步初始化
        /// Uses deferred loading: initializes Extension core on solution open
        /// </summary>
        private async void OnSolutionOpened()
        {
            // Switch to UI thread (required for service access)
            await JoinableTaskFactory.SwitchToMainThreadAsync();

            // Clear WorkspaceManager cache BEFORE UI creation
            WorkspaceManager.ClearCache();

            // After core initialization, a newly opened solution only needs the explorer context
            // menu rebuilt, since its contents depend on the solution; the other menus and
            // commands are kept.
            if (_isExtensionInitialized)
            {
                Logger.Info(typeof(PriteDorPackage), "Extension already initialized, only init ExplorerContextMenu and show tool window");

                // Only initialize context menu
                if (GetService(typeof(IMenuCommandService)) is OleMenuCommandService mcs)
                {
                    try
                    {
                        MefBootstrapper.Resolve<ExplorerContextMenuManager>().Init(mcs);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(typeof(PriteDorPackage), $"ExplorerContextMenuManager init failed: {ex.Message}");
                    }
                }
                return;
            }

            // Execute full initialization for first solution open; flagged before the awaits below
            // so that the core initializer does not run it again meanwhile
            _isExtensionInitialized = true;
            var menuCommandService = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;

            // Initialize ExtensionEntry (heavy operation)
                ExtensionEntry.InitEntry(this);

            // Initialize menu managers
            if (menuCommandService != null)
            {
                try
                {
                    MefBootstrapper.Resolve<CodeWinContextMenuManager>().Init(menuCommandService);
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(PriteDorPackage), $"CodeWinContextMenuManager init failed: {ex.Message}");
                }
                try
                {
                    MefBootstrapper.Resolve<ToolWindowTopMenuManager>().Init(menuCommandService);
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(PriteDorPackage), $"ToolWindowTopMenuManager init failed: {ex.Message}");
                }
                try
                {
                    MefBootstrapper.Resolve<ExplorerContextMenuManager>().Init(menuCommandService);
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(PriteDorPackage), $"ExplorerContextMenuManager init failed: {ex.Message}");
                }
                try
                {
                    MefBootstrapper.Resolve<ExtensionContextMenuManager>().Init(menuCommandService);
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(PriteDorPackage), $"ExtensionContextMenuManager init failed: {ex.Message}");
                }
            }

            // Initialize UI commands
            if (!_isCommandsInitialized)
            {
                _isCommandsInitialized = true;
                await OpenChat.InitializeAsync(this);
                await ToolbarButtonCommand.InitializeAsync(this);
                await KeyboardShortcutCommands.InitializeAsync(this);
            }
        }

        /// <summary>
        /// 处理解决方案关闭事件
        /// </summary>
        private void OnSolutionClosed()
        {
            // DTE solution events are raised on the UI thread; the check turns any other caller
            // into an exception instead of unsafe COM access.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnSolutionClosed));

            // Clear WorkspaceManager cache first
            WorkspaceManager.ClearCache();

            // Close ToolWindow to prevent memory leak (even if not initialized, close command will handle this)
            PriteDorToolWindow.CloseToolWindow();

            // Delete fusion server when solution closed
            SolutionFusionManager.DeleteFusionServer();
        }

        /// <summary>
        /// 处理文档打开事件 - 添加异步初始化
        /// Uses deferred loading: file open may also trigger initialization
        /// </summary>
        private async void OnDocumentOpened(Document document)
        {
            // Switch to UI thread (required for service access)
            await JoinableTaskFactory.SwitchToMainThreadAsync();

            // If already initialized, just return
            if (_isExtensionInitialized)
            {
                return;
            }

            try
            {
                // Check if this is a real document (not ToolWindow)
                if (document != null)
                {
                    // File open: trigger initialization
                    await InitializeExtensionCoreAsync();

                    // Unsubscribe
                    await UnsubscribeDeferredInitHandlers();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(PriteDorPackage), $"Deferred initialization on DocumentOpened failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Unsubscribe deferred initialization event handlers
        /// </summary>
        private async Task UnsubscribeDeferredInitHandlers()
        {
            // Get DTE service to remove temporary handlers
            var dte = await GetServiceAsync(typeof(DTE)) as DTE;
            if (dte != null)
            {
                // Remove window activation handler
                try
                {
                    // Removing a handler that was never added, as with WindowActivated here, has
                    // no effect; the catch keeps a failing COM event source from breaking
                    // initialization.
                    dte.Events.get_WindowEvents().WindowActivated -= OnWindowActivated;
                }
                catch { }

                // Remove document open handler
                try
                {
                    // Each removal has its own try so a failure on one source still lets the other
                    // be removed.
                    dte.Events.get_DocumentEvents().DocumentOpened -= OnDocumentOpened;
                }
                catch { }
            }
        }
        
        private async Task WaitForShellReadyAsync(CancellationToken cancellationToken)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            try
            {
                var shell = await GetServiceAsync(typeof(SVsShell)) as IVsShell;
                if (shell != null)
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        object pvar;
                        // VSSPROPID_Zombie is true while the shell is still starting up; the loop
                        // exits only once the property reads back as a bool false, so a failed
                        // call or a non-bool value means another 200 ms poll.
                        if (ErrorHandler.Succeeded(shell.GetProperty((int)__VSSPROPID.VSSPROPID_Zombie, out pvar)))
                        {
                            if (pvar is bool isZombie && !isZombie)
                            {
                                break;
                            }
                        }
                        // Task.Delay throws OperationCanceledException on cancellation, which the
                        // catch below logs as a failure and then returns, so a cancelled load
                        // still falls through to InitializeExtensionCoreAsync.
                        await Task.Delay(200, cancellationToken);
                    }
                }

                // Wait for DTE to be created and main window to be visible/loaded
                var dte = await GetServiceAsync(typeof(DTE)) as DTE;
                if (dte != null)
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // MainWindow can throw while the IDE is still building its window, so
                            // errors are swallowed and the poll retries every 200 ms until it is
                            // visible or the token is cancelled.
                            if (dte.MainWindow != null && dte.MainWindow.Visible)
                            {
                                break;
                            }
                        }
                        catch { }
                        
                        await Task.Delay(200, cancellationToken);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(PriteDorPackage), $"WaitForShellReadyAsync failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Register inline completions listener to integrate with VS text editors.
        /// </summary>
        private async Task RegisterInlineCompletionsListenerAsync()
        {
            try
            {
                // Without the component model nothing can be wired, so suggestions stay off
                // without an error being logged.
                if (await GetServiceAsync(typeof(SComponentModel)) is not IComponentModel compModel)
                {
                    return;
                }

                var textDocumentFactoryService = compModel.GetService<Microsoft.VisualStudio.Text.ITextDocumentFactoryService>();
                var editorFactoryService = compModel.GetService<Microsoft.VisualStudio.Text.Editor.ITextEditorFactoryService>();
                var suggestionService = compModel.GetService<SuggestionServiceBase>();
                var joinableTaskContext = compModel.GetService<Microsoft.VisualStudio.Threading.JoinableTaskContext>();
                var extHostLanguageFeatures = MefBootstrapper.Resolve<ExtHostLanguageFeatures>();
                var logger = MefBootstrapper.Resolve<ICopilotOutputWindow>();

                // Any missing service leaves inline suggestions off for the session; no retry is
                // made.
                if (editorFactoryService == null || textDocumentFactoryService == null || extHostLanguageFeatures == null || logger == null || suggestionService == null || joinableTaskContext == null)
                {
                    return;
                }

                // One listener is shared by every editor view; the lambda below keeps it alive for
                // as long as the editor factory holds the handler.
                var listener = new InlineCompletionsListener(textDocumentFactoryService, extHostLanguageFeatures, logger, suggestionService, joinableTaskContext);
                
                // Hook into editor factory to listen to editor creation
                editorFactoryService.TextViewCreated += (sender, e) =>
                {
                    try
                    {
                        // Only WPF text views are passed on; other view types get no inline
                        // suggestions.
                        if (e.TextView is Microsoft.VisualStudio.Text.Editor.IWpfTextView wpfTextView)
                        {
                            listener.TextViewCreated(wpfTextView);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Caught here so a failure in one view never propagates into the editor's
                        // view creation.
                        Logger.Error(typeof(PriteDorPackage), $"TextViewCreated failed: {ex.Message}");
                    }
                };
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(PriteDorPackage), $"InlineCompletionsListener registration failed: {ex.Message}");
            }
        }
    }
}
