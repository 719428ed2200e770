using System;
using System.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PriteDor.Extension.ExtHost.EditorTabs;
using PriteDor.Extension.ExtHost.TextEditors.Data;
using PriteDor.Extension.Fusion;
using PriteDor.Extension.Logging;
using Task = System.Threading.Tasks.Task;

namespace PriteDor.Extension.Listener
{
    /// <summary>
    /// Follows Visual Studio's editors (views created and closed, focus, caret and selection,
    /// scrolling, text changes, saves and closes) and hands them to the fusion server's ext-host
    /// objects. It subscribes once per Visual Studio session; each later instance, made when the
    /// host is ready again, only points the events at its server.
    /// </summary>
    public class FusionEditorListener
    {
        // 静态引用使监听器及其 DTE 事件源保持存活：事件源被回收后订阅随之失效
        private static FusionEditorListener s_instance;
        /// <summary>
        /// Replaced by every new instance, so the single subscription always sends to the newest
        /// server.
        /// </summary>
        private static FusionServer s_server;

        private DTE2 _dte;
        private WindowEvents _windowEvents;
        private DocumentEvents _documentEvents;
        private ITextDocumentFactoryService _textDocumentFactoryService;

        public FusionEditorListener(FusionServer server)
        {
            // Set before the check, so a later instance that returns early still redirects events
            // to its server.
            s_server = server;
            // Only the first instance subscribes; otherwise every DTE and editor event would reach
            // several listeners and send each change more than once.
            if (Interlocked.CompareExchange(ref s_instance, this, null) != null)
            {
                return;
            }
            // Not awaited: subscribing happens later on the UI thread. Editors opened before that
            // are picked up at the end of StartAsync.
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(StartAsync);
        }

        /// <summary>
        /// Null once the server is disposed, so events after that (for example the documents
        /// closing with the solution) send nothing.
        /// </summary>
        private static FusionServer Server => s_server != null && !s_server.HasExited ? s_server : null;

        private async Task StartAsync()
        {
            // DTE and the component model are used on the UI thread only.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            try
            {
                _dte = (DTE2)Package.GetGlobalService(typeof(SDTE));
                _windowEvents = _dte.Events.get_WindowEvents();
                _windowEvents.WindowActivated += OnWindowActivated;
                _documentEvents = _dte.Events.get_DocumentEvents();
                _documentEvents.DocumentOpened += OnDocumentOpened;
                _documentEvents.DocumentSaved += OnDocumentSaved;
                _documentEvents.DocumentClosing += OnDocumentClosing;

                var componentModel = (IComponentModel)Package.GetGlobalService(typeof(SComponentModel));
                _textDocumentFactoryService = componentModel.GetService<ITextDocumentFactoryService>();
                componentModel.GetService<ITextEditorFactoryService>().TextViewCreated += OnTextViewCreated;

                // 监听开始前已打开的编辑器
                foreach (Document document in _dte.Documents)
                {
                    var textView = EditorTextViewHelper.GetTextViewFromDocument(document);
                    if (textView != null)
                    {
                        HookTextView(textView);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here leaves the listener unsubscribed for the rest of the session,
                // because s_instance is already taken and no later instance starts again.
                Logger.Error(typeof(FusionEditorListener), $"Editor listener start failed: {ex.Message}");
            }
        }

        private void OnTextViewCreated(object sender, TextViewCreatedEventArgs e)
        {
            Handle(nameof(OnTextViewCreated), () =>
            {
                // Views that are not WPF views are ignored.
                if (e.TextView is IWpfTextView textView)
                {
                    HookTextView(textView);
                }
            });
        }

        /// <summary>
        /// Follows a code editor backed by a file; a buffer shown in several views sends its
        /// changes once.
        /// </summary>
        private void HookTextView(IWpfTextView textView)
        {
            // Views rejected here, and buffers without a file document, get no handlers at all.
            if (!EditorWindowValidator.IsValidCodeEditor(textView) || !_textDocumentFactoryService.TryGetTextDocument(textView.TextBuffer, out var textDocument))
            {
                return;
            }

            textView.Selection.SelectionChanged += OnSelectionChanged;
            textView.Caret.PositionChanged += OnCaretPositionChanged;
            textView.LayoutChanged += OnLayoutChanged;
            textView.Closed += OnTextViewClosed;
            // The buffer property marks that Changed is already hooked, so a second view on the
            // same buffer only adds its view handlers.
            if (!textView.TextBuffer.Properties.ContainsProperty(typeof(FusionEditorListener)))
            {
                // Stores the document so OnTextBufferChanged can read its path and dirty state.
                textView.TextBuffer.Properties.AddProperty(typeof(FusionEditorListener), textDocument);
                textView.TextBuffer.Changed += OnTextBufferChanged;
            }
        }

        /// <summary>
        /// Only view handlers are removed; the buffer's Changed handler and property stay, so a
        /// buffer shown again in a new view is not hooked twice.
        /// </summary>
        private void OnTextViewClosed(object sender, EventArgs e)
        {
            var textView = (IWpfTextView)sender;
            textView.Selection.SelectionChanged -= OnSelectionChanged;
            textView.Caret.PositionChanged -= OnCaretPositionChanged;
            textView.LayoutChanged -= OnLayoutChanged;
            textView.Closed -= OnTextViewClosed;
        }

        private void OnTextBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            Handle(nameof(OnTextBufferChanged), () =>
            {
                // The property is present on every buffer this handler is attached to, since
                // HookTextView adds both together.
                var textDocument = ((ITextBuffer)sender).Properties.GetProperty<ITextDocument>(typeof(FusionEditorListener));
                Server?.extHostDocuments.AcceptModelChanged(textDocument.FilePath, e, textDocument.IsDirty);
            });
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            // A caret move and a selection change each send an update, so one keystroke can send
            // two.
            SelectionChanged((sender as ITextSelection)?.TextView as IWpfTextView);
        }

        private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            SelectionChanged(e.TextView as IWpfTextView);
        }

        private void SelectionChanged(IWpfTextView textView)
        {
            Handle(nameof(SelectionChanged), () =>
            {
                // 按下鼠标左键时的选区变化来自鼠标，其余来自键盘
                var kind = System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed
                    ? TextEditorSelectionChangeKind.Mouse
                    : TextEditorSelectionChangeKind.Keyboard;
                Server?.extHostEditors.SelectionModelChanged(textView, kind);
            });
        }

        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // 只在滚动时发送可视区域
            if (!e.VerticalTranslation)
            {
                return;
            }

            Handle(nameof(OnLayoutChanged), () =>
            {
                var textView = (IWpfTextView)sender;
                Server?.extHostEditors.EditorPropertiesChanged(textView, EditorPropertiesChangeData.ToEditorVisibleRangesChangeData(textView));
            });
        }

        private void OnWindowActivated(Window gotFocus, Window lostFocus)
        {
            Handle(nameof(OnWindowActivated), () =>
            {
                var document = gotFocus?.Document;
                // Read once so the check and the calls below use the same server.
                var server = Server;
                // Windows without a document, such as tool windows, change nothing.
                if (document == null || server == null)
                {
                    return;
                }

                server.UpdateFocusEditorAndDocument(_dte, gotFocus, document.FullName);
                ExtHostEditorTabs.Instance.ActivateTab(document);
            });
        }

        private void OnDocumentOpened(Document document)
        {
            Handle(nameof(OnDocumentOpened), () =>
            {
                // The tab goes through the shared ExtHostEditorTabs, so this check is the only
                // link to a running server.
                if (Server != null)
                {
                    ExtHostEditorTabs.Instance.OpenTab(document);
                }
            });
        }

        private void OnDocumentSaved(Document document)
        {
            Handle(nameof(OnDocumentSaved), () => Server?.extHostDocuments.AcceptModelSaved(document.FullName));
        }

        private void OnDocumentClosing(Document document)
        {
            Handle(nameof(OnDocumentClosing), () =>
            {
                var server = Server;
                if (server == null)
                {
                    return;
                }

                server.extHostDocuments.AcceptModelClosed(document.FullName);
                ExtHostEditorTabs.Instance.CloseTab(document);
            });
        }

        /// <summary>
        /// A failure is logged and never reaches the editor or the IDE that raised the event.
        /// </summary>
        private static void Handle(string name, Action action)
        {
            try
            {
                // Not rethrown, so one failing event does not stop later ones.
                action();
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(FusionEditorListener), $"{name} failed: {ex.Message}");
            }
        }
    }
}
