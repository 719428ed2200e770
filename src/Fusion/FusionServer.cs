/*
 * Runs one external helper process for all FusionServer instances and talks to it over its
 * redirected standard streams. Each frame is one JSON line, and its payload is base64 of camelCase
 * JSON. The first constructor starts the helper on the UI thread, and later constructors reuse it.
 * Init starts the writer loop that drains the frames SendMessage queued. ReadOutputAsync hands
 * decoded payloads from stdout to RpcProtocol. An exit restarts the helper a limited number of
 * times while an instance lives, and the last Dispose kills the helper's process tree.
 */
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Net.Http;
using PriteDor.Extension;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.ExtHost.DocumentSandEditors;
using PriteDor.Extension.ExtHost.LanguageFeatures;
using PriteDor.Extension.Listener;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Mef;
using PriteDor.Extension.MyProject;
using PriteDor.Extension.RPCProtocol;
using PriteDor.Extension.Status;
using PriteDor.Extension.Utilities;
using PriteDor.Extension.Views.ToolWindow;
using PriteDor.Extension.Views.WebView;
using Timer = System.Windows.Forms.Timer;
using Process = System.Diagnostics.Process;
using PriteDor.Extension.MainThread.Terminal;
using EnvDTE;
using PriteDor.Extension.MainThread;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using System.Collections.Concurrent;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Channels;
using PriteDor.Extension.ExtHost.EditorTabs;

namespace PriteDor.Extension.Fusion
{
    /// <summary>
    /// Exported through MEF, a new instance per resolve; each instance counts itself in
    /// _instanceCount while all instances share one helper process through the static fields
    /// guarded by _processLock.
    /// </summary>
    [Export(typeof(IFusionServer))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FusionServer : IFusionServer, IDisposable
    {
        /// <summary>
        /// The live helper, seen by every instance. InitProcess sets it; an exit and the last
        /// Dispose clear it.
        /// </summary>
        private static Process _sharedProcess;
        /// <summary>
        /// This instance's handle, used for the exit log. After a restart run by another instance
        /// it can still point at the exited process, which is why Dispose prefers _sharedProcess.
        /// </summary>
        private Process Process;
        private readonly IStatusManager StatusManager;
        private readonly ICopilotOutputWindow OutputWindow;
        /// <summary>
        /// True from the first start until the helper exits or the last instance is disposed. While
        /// it is true, constructors reuse _sharedProcess instead of starting a helper.
        /// </summary>
        private static bool _processStarted = false;
        /// <summary>
        /// Kept as an int so Dispose can set it with Interlocked.Exchange; 1 means exit handling
        /// has run, or Dispose stopped the process.
        /// </summary>
        private int m_hasExited;
        /// <summary>
        /// Set by the first Init, which starts the writer loop and the listeners.
        /// </summary>
        private int m_initialized;
        /// <summary>
        /// Counts the restarts this instance has run. OnProcessExited compares it with
        /// MaxRestartCount, and nothing in this class lowers it, so once it reaches three a later
        /// exit is final.
        /// </summary>
        private int _restartCount = 0;
        private const int MaxRestartCount = 3;
        private bool _disposed;
        private readonly IContextHelper _contextHelper;

        public IRPCProtocol RpcProtocol { get; set; }
        public PriteDorToolWindow ToolWindow { get; set; }

        public WebviewBrowser WebviewBrowser { get; set; }

        public ExtHostEditors extHostEditors { get; set; }
        public ExtHostDocuments extHostDocuments { get; set; }

        public ExtHostLanguageFeatures extHostLanguageFeatures { get; set; }
        private ExtHostDocumentsAndEditors extHostDocumentsAndEditors { get; set; }
        /// <summary>
        /// The helper input this instance writes to. While it is null, SendMessage logs a warning
        /// and drops the message.
        /// </summary>
        private StreamWriter m_processStandardInput = null;

        private static readonly object _processLock = new object();
        private static int _instanceCount = 0;

        internal bool HasExited
        {
            get => m_hasExited == 1;
            // Used under _processLock; Dispose writes the field directly with
            // Interlocked.Exchange.
            set => m_hasExited = value ? 1 : 0;
        }

        public ConcurrentDictionary<int, TerminalToolWindow> terminalToolWindows { get; set; } = new ConcurrentDictionary<int, TerminalToolWindow>();
        /// <summary>
        /// Lets only one frame be written at a time, so two lines never interleave on the pipe.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Unbounded and never completed in this class. SendMessage therefore never blocks or fails
        /// to queue, and frames leave in the order they were queued.
        /// </summary>
        private readonly Channel<JObject> _rpcQueue = Channel.CreateUnbounded<JObject>();

        [ImportingConstructor]
        internal FusionServer(
            IRPCProtocol rpcProtocol,
            IStatusManager statusManager,
            ICopilotOutputWindow outputWindow,
            IContextHelper contextHelper
            )
        {
            // Must run on the UI thread: the constructor blocks on InitProcess through
            // JoinableTaskFactory.Run, and GetEnvs reads the DTE.
            ThreadHelper.ThrowIfNotOnUIThread(".ctor");
            RpcProtocol = rpcProtocol;
            StatusManager = statusManager;
            OutputWindow = outputWindow;
            _contextHelper = contextHelper;
            // The instance count and the start decision share one lock, so two constructors cannot
            // both start a helper.
            lock (_processLock)
            {
                _instanceCount++;
                // The first instance starts the helper and waits for it; later instances copy the
                // shared process and its input. If the helper is marked started but none is known,
                // this instance keeps no process or input, and its SendMessage calls only log.
                if (!_processStarted)
                {
                    _processStarted = true;
                    
                    try
                    {
                        ThreadHelper.JoinableTaskFactory.Run(async () =>
                        {
                            await InitProcess();
                        });
                    }
                    catch
                    {
                        // No process started and this instance is not built: the next instance
                        // tries again.
                        _processStarted = false;
                        _instanceCount--;
                        throw;
                    }
                }
                else if (_sharedProcess != null)
                {
                    // 如果进程已启动，则复用显式进程
                    Process = _sharedProcess;
                    m_processStandardInput = _sharedProcess.StandardInput;
                }
            }

            // Each instance gets its own editor, document and language-feature hosts; the webview
            // browser comes from WebviewBrowserManager.
            this.WebviewBrowser = WebviewBrowserManager.GetWebviewBrowser();

            this.extHostEditors = new ExtHostEditors();

            this.extHostDocuments = new ExtHostDocuments();

            this.extHostLanguageFeatures = new ExtHostLanguageFeatures(outputWindow,_contextHelper);

            // The protocol receives this instance only after the hosts above exist. Without a
            // protocol the instance is still built, but comparing a read line's method against
            // RpcProtocol.method then throws, and the error is logged.
            if (RpcProtocol != null)
            {
                RpcProtocol.InitEntry(this);
            }
            else
            {
                Logger.Warn(typeof(FusionServer), "RpcProtocol is null, cannot initialize");
            }

        }

        /// <summary>
        /// Starts the helper and wires up its exit, stderr and stdout handling; it also runs on
        /// restart, on the UI thread.
        /// </summary>
        private async Task InitProcess()
        {
            // Every path below is built from the directory that holds this extension's assembly.
            var process = new Process();
            var currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var config = new JObject();
            var argsString = GenerateArgs(config, currentDirectory);
            var startFile = GetStartFile(config, currentDirectory);

            process.StartInfo.FileName = startFile;
            process.StartInfo.Arguments = argsString;
            // Redirecting the three streams requires UseShellExecute to be false, and
            // CreateNoWindow keeps a console window from appearing.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.CreateNoWindow = true;

            // StartInfo.Environment starts as a copy of this process's environment, so each entry
            // from GetEnvs is added to it or replaces a variable of the same name.
            var envs = GetEnvs(config);
            foreach (var e in envs)
            {
                process.StartInfo.Environment[e.Key] = e.Value;
            }

            // Start runs on the thread pool so the UI thread is not held while the file loads. If
            // Start throws, the exception reaches the caller: the constructor's catch or the
            // restart's logger.
            bool started = await Task.Run(() => process.Start());
            StatusManager.StartServer(started);
            

            // Dispose and OnProcessExited take the same lock, so they see the new process already
            // published and registered.
            lock (_processLock)
            {
                Process = process;
                _sharedProcess = process;
                ProcessManager.RegisterProcess(process.Id);
            }


            // Exited and Disposed both lead to OnProcessExited, and its HasExited check lets only
            // the first of them run the exit handling.
            process.Exited += OnProcessExited;
            process.Disposed += OnProcessExited;
            process.ErrorDataReceived += OnStdErr;
            // Exited is raised only while EnableRaisingEvents is true. After BeginErrorReadLine,
            // stderr lines arrive through OnStdErr.
            process.EnableRaisingEvents = true;
            process.BeginErrorReadLine();
            // Not awaited: the read loop runs in the background until the helper's stdout ends.
            ReadOutputAsync(process.StandardOutput);

            // This instance's writer loop uses this stream from its next frame on, which is how it
            // moves to a restarted helper.
            m_processStandardInput = process.StandardInput;
        }

        private string GetStartFile(JObject config, string currentDirectory)
        {
            return Path.Combine(currentDirectory, "Resources", "fusion-win-x64.exe");
        }

        /// <summary>
        /// Builds one command-line string. Each argument that carries a path is quoted whole, so a
        /// directory with spaces stays one argument, for example
        /// "--file=C:\Ext\Resources\vsix\extension\server.js".
        /// </summary>
        private string GenerateArgs(JObject config, string currentDirectory)
        {
            var args = new List<string>() { };
            var appRoot = Path.Combine(currentDirectory, "Resources", "devtools", "win", "x64");
            var filePath = Path.Combine(currentDirectory, "Resources", "vsix", "extension", "server.js");
            args.Add($"\"--file={filePath}\"");
            args.Add($"--max-old-space-size=4096");
            args.Add($"--logLevel=2");
            args.Add($"\"--appRoot={appRoot}\"");
            args.Add($"--locale={GetLocalLanguage.GetSystemLanguage()}");
            return string.Join(" ", args);
        }

        /// <summary>
        /// Needs the UI thread for the DTE. The helper receives these values as environment
        /// variables: ACC_PRODUCT_CONFIG becomes {"platform":"VisualStudio"}, and the plugin
        /// version is the product version of this assembly's file.
        /// </summary>
        private Dictionary<string, string> GetEnvs(JObject config)
        {
            var platform = "VisualStudio";
            var dte = (DTE2)Package.GetGlobalService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE));
            var envs = new Dictionary<string, string>()
            {
                {"NODE_SKIP_PLATFORM_CHECK","1" }
            };
            var accProductConfig = new Dictionary<string, string>()
            {
                { "platform", platform }
            };
            envs["CLIENT_INFO_PLATFORM"] = platform;
            envs["CLIENT_INFO_IDE_TYPE"] = platform;
            envs["ACC_PRODUCT_CONFIG"] = ConvertDictionaryToJsonString(accProductConfig);
            envs["CLIENT_INFO_PLATFORM_VERSION"] = dte.Version;
            envs["CLIENT_INFO_PLUGIN_VERSION"] = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            return envs;
        }

        /// <summary>
        /// Fire-and-forget from Init. It pushes the active document and its window into focus
        /// tracking once, and the empty catch swallows every failure, so nothing escapes from this
        /// async void method.
        /// </summary>
        private async void RpcChannelReady()
        {
            await ThreadHelper.JoinableTaskFactory.RunAsync(async delegate
            {
                try
                {
                    EnvDTE80.DTE2 dte = (EnvDTE80.DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE));
                    EnvDTE.Document doc = dte?.ActiveDocument;
                    if (doc == null)
                        return;
                    // FullName is read first, so a document that cannot report its path ends in
                    // the catch before any update happens.
                    _ = doc.FullName;
                    UpdateFocusEditorAndDocument(dte, doc.ActiveWindow, doc.FullName);
                }
                catch (Exception)
                {
                }

            });
        }

        /// <summary>
        /// The order matters. The writer loop starts only here, so any message queued before this
        /// call stays in the channel until Init runs. The writer loop and the listeners start on
        /// the first call only, so a later call neither reorders frames nor doubles events.
        /// </summary>
        public void Init()
        {
            // Both run on every call: the focus is pushed again, and the tool window is looked up
            // again if it is still missing.
            RpcChannelReady();
            InitToolWindow();
            if (Interlocked.Exchange(ref m_initialized, 1) == 0)
            {
                _ = Task.Run(BackgroundRpcWriterLoopAsync);
                new FusionEditorListener(this);
                new FusionFileSystemListener();
            }
        }

        private void InitToolWindow()
        {
            // The tool window is created only when a valid workspace is open and none was found
            // before; otherwise ToolWindow stays null and a later Init tries again.
            var info = WorkspaceManager.GetWorkspaceInfo(false);
            if (this.ToolWindow == null)
            {
                if (info != null && info.IsValid())
                {
                    ThreadHelper.ThrowIfNotOnUIThread(nameof(InitToolWindow));
                    this.ToolWindow = PriteDorPackage.Instance.FindToolWindow(typeof(PriteDorToolWindow), 0, true) as PriteDorToolWindow;
                }
            }
        }

        private void InitExtHostDocumentsAndEditors()
        {
            // Built on first use and then kept; it shares extHostDocuments with the rest of this
            // instance.
            if (this.extHostDocumentsAndEditors == null)
            {
                this.extHostDocumentsAndEditors =new ExtHostDocumentsAndEditors(this.extHostDocuments);
            }
        }

        public void UpdateFocusEditorAndDocument(EnvDTE80.DTE2 dte, EnvDTE.Window window, string filePath)
        {
            // A window without a document ends here. Every other failure is swallowed, so focus
            // tracking never throws into its caller.
            try
            {
                Document doc = window?.Document;
                if (doc == null)
                {
                    return;
                }

                InitExtHostDocumentsAndEditors();

                try
                {
                    // The view is null for a non-text document and is passed on as null.
                    IWpfTextView textView = GetTextView(doc);
                    this.extHostDocumentsAndEditors.UpdateFocusedDocument(doc, dte, textView);
                    this.extHostDocumentsAndEditors.UpdateEditor(window, filePath, dte);
                }
                catch (System.Exception)
                {
                }
            }
            catch (COMException)
            {
            }
        }

        /// <summary>
        /// Returns the text manager's active view rather than a view found from doc; doc only has
        /// to be a text document. Null comes back when any step finds nothing, when
        /// EditorWindowValidator rejects the view, or when a call throws, including a call made off
        /// the UI thread.
        /// </summary>
        private IWpfTextView GetTextView(Document doc)
        {
            if (doc == null)
                return null;

            try
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(GetTextView));
                var textDocument = doc.Object("") as TextDocument;
                if (textDocument == null)
                    return default(IWpfTextView);

                var textManager = (IVsTextManager)Package.GetGlobalService(typeof(SVsTextManager));
                if (textManager == null)
                {
                    return null;
                }

                IVsTextView vsTextView;

                textManager.GetActiveView(1, null, out vsTextView);
                if (vsTextView == null)
                {
                    return null;
                }

                // The IVsTextView is turned into its WPF editor view through the editor adapters
                // service from the component model.
                var editorAdaptersFactory = ((IComponentModel)Package.GetGlobalService(typeof(SComponentModel))).GetService<IVsEditorAdaptersFactoryService>();
                var wpfTextView = editorAdaptersFactory.GetWpfTextView(vsTextView);

                if (wpfTextView != null && EditorWindowValidator.IsValidCodeEditor(wpfTextView))
                {
                    return wpfTextView;
                }

                return null;
            }
            catch (COMException)
            {
                return null;
            }
            catch
            {
                return default(IWpfTextView);
            }
        }

        /// <summary>
        /// Only queues the frame and returns; the write happens later on the writer loop, and only
        /// after Init has started it. Example frame:
        /// {"jsonrpc":"2.0","method":"m","id":"7","payload":"&lt;base64 of the message's camelCase
        /// JSON&gt;"}. A null id is written as JSON null.
        /// </summary>
        public void SendMessage(string method, object message, String id)
        {
            if (m_processStandardInput == null)
            {
                Logger.Warn(typeof(FusionServer), $"Cannot send RPC message: standard input stream not initialized");
                return;
            }

            var frame = new JObject()
            {
                ["jsonrpc"] = "2.0",
                ["method"] = method,
                ["id"] = id,
                ["payload"] = FusionJson.EncodeToBase64String(message)
            };
            _rpcQueue.Writer.TryWrite(frame);
        }

        /// <summary>
        /// One loop per instance, started by the first Init. It drains every queued frame and then
        /// waits. WaitToReadAsync returns false only once the channel is completed, which nothing
        /// here does, so the loop keeps running.
        /// </summary>
        private async Task BackgroundRpcWriterLoopAsync()
        {
            // 无限循环，独立线程中不间断地消费队列
            while (true)
            {
                while (_rpcQueue.Reader.TryRead(out var frame))
                {
                    // 强制压缩成单行字符串，杜绝 RPC 通信混线
                    string compactJson = JsonConvert.SerializeObject(frame);
                    
                    await _writeLock.WaitAsync();
                    try
                    {
                        // Each frame goes to whatever stream m_processStandardInput holds at that
                        // moment.
                        await m_processStandardInput.WriteAsync(compactJson + "\n");
                    }
                    catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                    {
                        // The helper exited or its pipe broke: only this frame is lost, and the
                        // loop goes on with the input of the restarted helper.
                        Logger.Warn(typeof(FusionServer), $"Failed to send RPC message: {ex.Message}");
                    }
                    finally
                    {
                        _writeLock.Release();
                    }
                }

                // 队列空时挂起，零 CPU 占用
                if (!await _rpcQueue.Reader.WaitToReadAsync()) break;
            }
        }

        /// <summary>
        /// Reads one line per message. Only lines that look like a JSON object and whose method
        /// matches RpcProtocol.method are passed on; every other line is dropped, and a parse or
        /// handling error is logged.
        /// </summary>
        private async Task ReadOutputAsync(StreamReader reader)
        {
            while (true)
            {
                // A null line means stdout reached its end, so the loop stops. A restarted helper
                // gets its own loop from InitProcess.
                var line = await reader.ReadLineAsync();
                if (line == null)
                    break;

                try
                {
                    // A cheap shape check before parsing. For example, "  {"method":"x"}" passes,
                    // while "{}" (length 2), blank lines and plain log text are skipped.
                    if (line != null && !string.IsNullOrWhiteSpace(line) && line.TrimStart().StartsWith("{") && line.Length > 2 && line.TrimStart().EndsWith("}"))
                    {
                        FusionJson json = new FusionJson(line);
                        // Only frames whose method equals the protocol's own method string are
                        // handled.
                        if (json.method == (RpcProtocol.method))
                        {

                            // The payload is null when it is missing or cannot be decoded, and it
                            // is passed on as null.
                            RpcProtocol.HandleMessage(json.GetDecodePayload());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(typeof(FusionServer), $"Failed to handle a message from the Fusion Server: {ex}");
                }

            }
        }

        /// <summary>
        /// Only the last live instance tears down the shared process, the RPC protocol and the
        /// terminals; setting HasExited stops OnProcessExited from restarting the killed process.
        /// </summary>
        public void Dispose()
        {
            // A per-instance guard, so a second Dispose of the same instance does not lower the
            // shared count again.
            if (_disposed)
                return;
            _disposed = true;

            lock (_processLock)
            {
                _instanceCount--;

                // Earlier instances only drop out of the count, and the helper stays up for the
                // others.
                if (_instanceCount <= 0)
                {
                    // Marked as exited first, so the kill below starts no restart; the rest is torn
                    // down even when the process had already exited for good.
                    Interlocked.Exchange(ref m_hasExited, 1);
                    try
                    {
                        ExtHostEditorTabs.Instance?.Clear();
                        RpcProtocol?.Dispose();
                        MefBootstrapper.Resolve<TerminalService>()?.Dispose();

                        // After a restart the live process is the shared one, not the one this
                        // instance was built with.
                        Process = _sharedProcess ?? Process;
                        if (Process != null)
                        {
                            // Kills the whole process tree and removes the id from ProcessManager,
                            // undoing the registration in InitProcess.
                            ProcessManager.KillProcessTree(Process.Id);
                            ProcessManager.UnregisterProcess(Process.Id);
                        }
                        Process?.Dispose();
                        m_processStandardInput?.Dispose();
                        _writeLock?.Dispose(); 
                        
                        // 重置全局引用
                        _sharedProcess = null;
                        // With _processStarted false, the next constructor starts a new helper
                        // instead of reusing one.
                        _processStarted = false;
                        _instanceCount = 0;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(typeof(FusionServer), $"Failed to kill the Fusion Server with exception: {ex}");
                    }
                }
            }
        }

        private void OnProcessExited(object sender, EventArgs e)
        {
            // 确保只执行一次退出处理
            lock (_processLock)
            {
                // A repeated event for the same exit, such as Disposed after Exited, stops here.
                if (HasExited)
                    return;

                Logger.Info(typeof(FusionServer), $"Fusion Server exited at {Process?.ExitTime}. Code: {Process?.ExitCode}");
                HasExited = true;
                
                _sharedProcess = null;
                _processStarted = false;

                // 如果重启次数小于最大值，尝试重启
                if (_restartCount < MaxRestartCount && _instanceCount > 0)
                {
                    // Example: with an instance alive, the first three exits restart the helper as
                    // attempts 1, 2 and 3; a fourth exit finds _restartCount at 3 and only logs
                    // the limit.
                    _restartCount++;
                    // Cleared again at once, so the exit of the restarted helper is handled as
                    // well.
                    HasExited = false;
                    // Not awaited, because the lock is held; InitProcess runs on the UI thread, which
                    // GetEnvs needs, assigns the new process when it finishes, and a failure is logged.
                    _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        try
                        {
                            await InitProcess();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(typeof(FusionServer), $"Failed to restart the Fusion Server with exception: {ex}");
                        }
                    });
                    Logger.Info(typeof(FusionServer), $"Fusion Server restarting... (Attempt {_restartCount})");
                }
                else
                {
                    Logger.Warn(typeof(FusionServer), "Fusion Server restart limit reached, will not restart.");
                }
            }
        }

        /// <summary>
        /// Serializes with System.Text.Json, and on any failure logs and returns "{}".
        /// </summary>
        public string ConvertDictionaryToJsonString(Dictionary<string, string> dictionary)
        {
            try
            {
                return System.Text.Json.JsonSerializer.Serialize(dictionary);
            }
            catch (Exception ex)
            {
                Logger.Info(typeof(FusionServer), "[ConvertDictionaryToJsonString] JSON 转换失败: " + ex.Message);
                return "{}";
            }
        }

        /// <summary>
        /// Each stderr line is logged as a warning; a null Data marks the end of the stream.
        /// </summary>
        private void OnStdErr(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                Logger.Warn(typeof(FusionServer), $"Error null received.");
                return;
            }
            Logger.Warn(typeof(FusionServer), e.Data);
        }
    }
}
