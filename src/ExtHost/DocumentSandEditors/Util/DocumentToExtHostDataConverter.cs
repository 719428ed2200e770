using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Task = System.Threading.Tasks.Task;
using PriteDor.Extension.ExtHost.DocumentSandEditors.Data;

namespace PriteDor.Extension.ExtHost.DocumentSandEditors.Util
{
    /// <summary>
    /// Converter for Document to ExtHostDocumentData
    /// </summary>
    public static class DocumentToExtHostDataConverter
    {
        /// <summary>
        /// Convert EnvDTE.Document to ModelAddedData for extension host
        /// </summary>
        /// <param name="document">EnvDTE Document object</param>
        /// <param name="textView">Optional WPF text view for real-time dirty state detection</param>
        /// <returns>ModelAddedData with document information</returns>
        public static ModelAddedData Convert(EnvDTE.Document document, IWpfTextView textView = null)
        {
            if (document == null)
                return null;
            try
            {
                // A document with no path is skipped, because both the URI and the version need a
                // file.
                var filePath = document.FullName;
                if (string.IsNullOrEmpty(filePath))
                    return null;

                // Ensure URI is generated as valid, exclude special characters, and fully qualified (must start with file:///)
                // Use the Uri class directly  
                var uri = new Uri(filePath).ToString();

                var fullText = GetDocumentText(document, textView);
                var eol = GetDocumentLineEnding(document, fullText);

                // Every line break ends a line, as in the editor, even when the endings are mixed;
                // CRLF comes first so that it counts as one break
                string[] lineTerminators = new[] { "\r\n", "\n", "\r" };
                // StringSplitOptions.None keeps empty entries, so a trailing newline yields a
                // final empty line and empty text yields one empty line.
                var lines = fullText.Split(lineTerminators, StringSplitOptions.None);

                // Get versionId from ITextSnapshot if textView is available, otherwise use file timestamp
                long versionId;
                // With a live view the version is the snapshot's version number. Without one it is
                // the file's last write time in Unix milliseconds, so the two kinds of value are
                // not comparable.
                if (textView != null)
                {
                    versionId = textView.TextSnapshot.Version.VersionNumber;
                }
                else
                {
                    // This reads the file on disk. A missing file throws here, and the catch below
                    // then makes the whole result null.
                    versionId = new DateTimeOffset(new System.IO.FileInfo(filePath).LastWriteTimeUtc).ToUnixTimeMilliseconds();
                }

                var languageId = GetLanguageIdFromFileName(filePath);
                var isDirty = !document.Saved;
                // When no encoding is found, "UTF-8" is used.
                var encoding = GetDocumentEncoding(document) ?? "UTF-8";

                return new ModelAddedData
                {
                    Uri = uri,
                    VersionId = versionId,
                    Lines = lines,
                    EOL = eol,
                    LanguageId = languageId,
                    IsDirty = isDirty,
                    Encoding = encoding
                };
            }
            catch (Exception ex)
            {
                // Any failure gives null rather than partial data, so callers must handle null.
                return null;
            }
        }

        /// <summary>
        /// Get language ID from file path using file extension
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <returns>Language identifier</returns>
        private static string GetLanguageIdFromFileName(string filePath)
        {
            // The comparison is case-insensitive, and a path with no extension maps to
            // "plaintext".
            var extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();

            switch (extension)
            {
                case ".cs":
                    return "csharp";
                case ".vb":
                    return "vb";
                case ".cpp":
                case ".h":
                    return "cpp";
                case ".xaml":
                case ".xml":
                    return "xml";
                case ".json":
                    return "json";
                case ".js":
                    return "javascript";
                case ".ts":
                    return "typescript";
                case ".html":
                    return "html";
                case ".css":
                    return "css";
                default:
                    return "plaintext";
            }
        }

        /// <summary>
        /// Get file encoding from file path
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <returns>File encoding name</returns>
        internal static string GetFileEncoding(string filePath)
        {
            // StreamReader assumes UTF-8 unless a byte order mark says otherwise, so files without
            // a mark report UTF-8.
            using (var reader = new System.IO.StreamReader(filePath))
            {
                // The encoding is detected from the byte order mark on the first read
                reader.Peek();
                // WebName gives the lower-case name, for example "utf-8", while the other paths
                // here return "UTF-8".
                return reader.CurrentEncoding.WebName;
            }
        }

        /// <summary>
        /// Get document line ending using VS DTE APIs
        /// </summary>
        /// <param name="document">EnvDTE Document object</param>
        /// <param name="fullText">The full text content of the document</param>
        /// <returns>Line ending characters</returns>
        private static string GetDocumentLineEnding(EnvDTE.Document document, string fullText)
        {
            try
            {
                // This method must run on the UI thread. Off it, the throw is caught and CRLF is
                // returned.
                ThreadHelper.ThrowIfNotOnUIThread("GetDocumentLineEnding");

                // First try to determine line ending from the actual text content
                if (!string.IsNullOrEmpty(fullText))
                {
                    // CRLF is checked first because every CRLF also holds "\n" and "\r". The first
                    // kind that matches wins, so mixed endings report CRLF.
                    if (fullText.Contains("\r\n"))
                        return "\r\n";
                    if (fullText.Contains("\n"))
                        return "\n";
                    if (fullText.Contains("\r"))
                        return "\r";
                }

                // Default to Windows line ending
                return "\r\n";
            }
            catch
            {
                return "\r\n";
            }
        }

        /// <summary>
        /// Get document encoding using VS DTE APIs
        /// </summary>
        /// <param name="document">EnvDTE Document object</param>
        /// <returns>Document encoding string</returns>
        private static string GetDocumentEncoding(EnvDTE.Document document)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread("GetDocumentEncoding");

                // The encoding comes from the file's byte order mark
                if (!string.IsNullOrEmpty(document?.FullName))
                {
                    // If the file cannot be opened, the outer catch returns "UTF-8".
                    return GetFileEncoding(document.FullName);
                }

                return "UTF-8";
            }
            catch
            {
                return "UTF-8";
            }
        }

        /// <summary>
        /// Convert an editor window to TextEditorAddData for extension host
        /// </summary>
        /// <param name="fileEditor">Editor window object</param>
        /// <param name="document">EnvDTE Document object</param>
        /// <returns>TextEditorAddData with editor information</returns>
        public static TextEditorAddData Convert(object fileEditor, EnvDTE.Document document)
        {
            if (fileEditor == null || document == null)
                return null;

            try
            {
                var addData = new TextEditorAddData();

                // Calculate unique ID for the editor
                addData.Id = GetEditorId(fileEditor, document);

                // Set editor position as left (VS default)
                addData.EditorPosition = "left";

                // Get document URI
                var documentUri = GetFileUri(document);
                if (documentUri != null)
                {
                    addData.DocumentUri = documentUri.ToString();
                }

                // Get actual selections and editor settings from the editor
                if (fileEditor is EnvDTE.Window window && window.Object is EnvDTE.TextWindow textWindow)
                {
                    var textDocument = document.Object("") as EnvDTE.TextDocument;

                    if (textDocument != null)
                    {
                        var textSelection = textDocument.Selection;

                        // Get editor settings from VS
                        var editorSettings = GetEditorSettings(textWindow, document);
                        addData.Options = editorSettings;

                        // Get actual selection information
                        if (textSelection != null)
                        {
                            // Line and LineCharOffset are 1-based; LineCharOffset counts a tab as
                            // one character, as the host's columns do.
                            var anchorPoint = textSelection.AnchorPoint.CreateEditPoint();

                            int anchorLine = anchorPoint.Line;
                            int anchorColumn = anchorPoint.LineCharOffset;

                            var activePoint = textSelection.ActivePoint.CreateEditPoint();

                            int activeLine = activePoint.Line;
                            int activeColumn = activePoint.LineCharOffset;

                            // Only one selection, from anchor to active point, is reported.
                            addData.Selections = new[] {
                                new TextEditorAddData.Selection(anchorLine, anchorColumn, activeLine, activeColumn)
                            };
                        }
                        else
                        {
                            addData.Selections = Array.Empty<TextEditorAddData.Selection>();
                        }

                        // Get visible range
                        addData.VisibleRanges = GetVisibleRanges(textWindow, document);
                    }
                    else
                    {
                        // Use defaults if document object is not available
                        addData.Options = new TextEditorAddData.ResolvedTextEditorConfiguration(4, 4, 4, false, 1, true);
                        addData.Selections = Array.Empty<TextEditorAddData.Selection>();
                        addData.VisibleRanges = Array.Empty<Extension.MainThread.Editors.Model.Range>();
                    }
                }
                else
                {
                    // Use defaults if not a TextWindow
                    addData.Options = new TextEditorAddData.ResolvedTextEditorConfiguration(4, 4, 4, false, 1, true);
                    addData.Selections = Array.Empty<TextEditorAddData.Selection>();
                    addData.VisibleRanges = Array.Empty<Extension.MainThread.Editors.Model.Range>();
                }

                return addData;
            }
            catch (Exception)
            {
                // Any failure gives null.
                return null;
            }
        }

        /// <summary>
        /// Convert TextContentChangedEventArgs to ModelChangedEvent for DocumentsAndEditorsDelta
        /// </summary>
        /// <param name="e">TextContentChangedEventArgs containing the text change information</param>
        /// <returns>ModelChangedEvent with complete change information</returns>
        public static ModelChangedEvent Convert(TextContentChangedEventArgs e)
        {


            var modelChangedEvent = new ModelChangedEvent();

            // Convert text changes to ModelContentChange list
            var modelContentChanges = new List<ModelContentChange>();

            // Every change is measured against e.Before. They are sent last-first, so the host,
            // which applies them one after another, never shifts a change it has yet to apply.
            foreach (var change in e.Changes.Reverse())
            {
                var modelContentChange = new ModelContentChange();

                // Set the basic change information
                modelContentChange.Text = change.NewText;
                // RangeOffset, RangeLength and Range all use old positions, so each change is
                // located in the text as it was before the edit.
                modelContentChange.RangeOffset = change.OldPosition;
                modelContentChange.RangeLength = change.OldLength;

                // Calculate the range information for this change (using old positions)
                modelContentChange.Range = GetOldSpanRange(e.Before, change.OldSpan);

                modelContentChanges.Add(modelContentChange);
            }

            modelChangedEvent.Changes = modelContentChanges;

            // Get text buffer line ending from e.After (the snapshot after the change)
            modelChangedEvent.Eol = GetTextBufferLineEnding(e.After);

            // Get version ID from the snapshot after the change
            modelChangedEvent.VersionId = e.AfterVersion.VersionNumber;

            // Set undo/redo state
            modelChangedEvent.IsRedoing = e.EditTag != null && e.EditTag.ToString().Contains("Redo");
            modelChangedEvent.IsUndoing = e.EditTag != null && e.EditTag.ToString().Contains("Undo");

            return modelChangedEvent;
        }

        /// <summary>
        /// Convert TextContentChangedEventArgs to ModelChangedEvent using firstBeforeSnapshot for accurate change detection
        /// </summary>
        /// <param name="e">TextContentChangedEventArgs containing the text change information</param>
        /// <param name="firstBeforeSnapshot">The first before snapshot to use for accurate change detection</param>
        /// <returns>ModelChangedEvent with complete change information</returns>
        public static ModelChangedEvent ConvertWithSnapshot(
            TextContentChangedEventArgs e,
            ITextSnapshot firstBeforeSnapshot)
        {

            var modelChangedEvent = new ModelChangedEvent();

            // Convert text changes to ModelContentChange list using firstBeforeSnapshot
            var modelContentChanges = new List<ModelContentChange>();

            try
            {
                // Use firstBeforeSnapshot to get accurate change information
                var afterSnapshot = e.After;

                // Get text content from firstBeforeSnapshot and afterSnapshot
                var beforeText = firstBeforeSnapshot.GetText();
                var afterText = afterSnapshot.GetText();

                // Calculate common prefix length
                var commonPrefixLength = 0;
                var minLength = Math.Min(beforeText.Length, afterText.Length);

                // Prefix and suffix are found against the first before-snapshot rather than
                // e.Before, so several edits since that snapshot collapse into one change. For
                // example, "abcXdef" to "abcYZdef" gives prefix 3, suffix 3, and the change is
                // offset 3, length 1, text "YZ".
                while (commonPrefixLength < minLength && beforeText[commonPrefixLength] == afterText[commonPrefixLength])
                {
                    commonPrefixLength++;
                }

                // Calculate common suffix length
                var commonSuffixLength = 0;
                var beforeEnd = beforeText.Length - 1;
                var afterEnd = afterText.Length - 1;

                // The suffix is capped at minLength minus the prefix so the two can never overlap.
                // Without the cap, "aa" to "aaa" would count prefix 2 plus suffix 2 and give a
                // negative old length.
                while (commonSuffixLength < minLength - commonPrefixLength &&
                       beforeText[beforeEnd - commonSuffixLength] == afterText[afterEnd - commonSuffixLength])
                {
                    commonSuffixLength++;
                }

                // Calculate the actual changed region
                var oldStart = commonPrefixLength;
                // The old length can be zero, which means a pure insertion. The new length can
                // also be zero, which means a pure deletion, and then the text sent is empty.
                var oldLength = beforeText.Length - commonSuffixLength - oldStart;

                var newStart = commonPrefixLength;
                var newLength = afterText.Length - commonSuffixLength - newStart;

                // Extract the new text
                var newText = newLength > 0 ? afterText.Substring(newStart, newLength) : "";

                // Create the change
                var modelContentChange = new ModelContentChange();
                modelContentChange.Text = newText;
                modelContentChange.RangeOffset = oldStart;
                modelContentChange.RangeLength = oldLength;

                // Calculate range using firstBeforeSnapshot
                var oldSpan = new Span(oldStart, oldLength);
                // The range is measured in firstBeforeSnapshot because the offset and length
                // describe that text, not e.Before.
                modelContentChange.Range = GetOldSpanRange(firstBeforeSnapshot, oldSpan);

                modelContentChanges.Add(modelContentChange);
            }
            catch (Exception)
            {
                // Fallback to original changes if our improved detection fails, last-first as in
                // Convert
                foreach (var change in e.Changes.Reverse())
                {
                    var modelContentChange = new ModelContentChange();

                    // Set the basic change information
                    modelContentChange.Text = change.NewText;
                    modelContentChange.RangeOffset = change.OldPosition;
                    modelContentChange.RangeLength = change.OldLength;

                    // Calculate the range information for this change (using old positions)
                    modelContentChange.Range = GetOldSpanRange(e.Before, change.OldSpan);

                    modelContentChanges.Add(modelContentChange);
                }
            }

            modelChangedEvent.Changes = modelContentChanges;

            // Get text buffer line ending from e.After (the snapshot after the change)
            modelChangedEvent.Eol = GetTextBufferLineEnding(e.After);

            // Get version ID from the snapshot after the change
            modelChangedEvent.VersionId = e.AfterVersion.VersionNumber;

            // Set undo/redo state
            modelChangedEvent.IsRedoing = e.EditTag != null && e.EditTag.ToString().Contains("Redo");
            modelChangedEvent.IsUndoing = e.EditTag != null && e.EditTag.ToString().Contains("Undo");

            return modelChangedEvent;
        }

        /// <summary>
        /// Convert old span to range information (1-based)
        /// </summary>
        /// <param name="beforeSnapshot">The before snapshot</param>
        /// <param name="oldSpan">The old span</param>
        /// <returns>Range object</returns>
        public static Extension.MainThread.Editors.Model.Range GetOldSpanRange(ITextSnapshot beforeSnapshot, Span oldSpan)
        {
            // Positions are 0-based character offsets into the snapshot. Lines and columns here
            // are made 1-based. For example, offset 12 on a line starting at 10 gives column 3.
            var startLine = beforeSnapshot.GetLineFromPosition(oldSpan.Start);
            // oldSpan.End is exclusive, so for an empty span the end point equals the start point.
            var endLine = beforeSnapshot.GetLineFromPosition(oldSpan.End);

            var startLineNumber = startLine.LineNumber + 1;  // Convert to 1-based
            var startColumn = (oldSpan.Start - startLine.Start.Position) + 1;  // Convert to 1-based
            var endLineNumber = endLine.LineNumber + 1;  // Convert to 1-based
            var endColumn = (oldSpan.End - endLine.Start.Position) + 1;  // Convert to 1-based

            return new Extension.MainThread.Editors.Model.Range(startLineNumber, startColumn, endLineNumber, endColumn);
        }

        /// <summary>
        /// Get file URI from EnvDTE Document according to RFC 3986 (file scheme)
        /// </summary>
        /// <param name="document">EnvDTE Document object</param>
        /// <returns>URI object</returns>
        public static Uri GetFileUri(EnvDTE.Document document)
        {
            if (document == null || string.IsNullOrEmpty(document.FullName))
            {
                return null;
            }

            try
            {
                string normalizedPath = document.FullName;

                // Relative paths are resolved against the process's current directory.
                if (!System.IO.Path.IsPathRooted(normalizedPath))
                {
                    normalizedPath = System.IO.Path.GetFullPath(normalizedPath);
                }

                // The same form as ModelAddedData.Uri, so the editor names its document; a network
                // share path keeps its server as the host
                return new Uri(normalizedPath, UriKind.Absolute);

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get editor settings from VS text window
        /// </summary>
        /// <param name="textWindow">VS text window</param>
        /// <param name="document">Document object</param>
        /// <returns>Resolved text editor configuration</returns>
        private static TextEditorAddData.ResolvedTextEditorConfiguration GetEditorSettings(EnvDTE.TextWindow textWindow, EnvDTE.Document document)
        {
            // This check sits outside the try, so calling off the UI thread throws to the caller.
            ThreadHelper.ThrowIfNotOnUIThread("GetEditorSettings");

            int tabSize = 4;
            int indentSize = 4;
            bool insertSpaces = false;
            bool showLineNumbers = false;

            try
            {
                // Determine the language-specific settings to read
                var languageName = "All Languages";
                try
                {
                    var filePath = document?.FullName ?? string.Empty;
                    var extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
                    switch (extension)
                    {
                        case ".cs":
                            languageName = "CSharp";
                            break;
                        case ".vb":
                            languageName = "Basic";
                            break;
                        case ".cpp":
                        case ".h":
                            languageName = "C/C++";
                            break;
                        case ".js":
                        case ".ts":
                        case ".json":
                            languageName = "JavaScript/TypeScript";
                            break;
                        case ".xml":
                            languageName = "XML";
                            break;
                        case ".xaml":
                            languageName = "XAML";
                            break;
                        case ".html":
                            languageName = "HTML";
                            break;
                        case ".css":
                            languageName = "CSS";
                            break;
                        default:
                            languageName = "All Languages";
                            break;
                    }
                }
                catch { }

                // Get editor properties from VS settings
                var dte = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE));

                // Prefer language-specific settings from VS Options, fallback to All Languages if not retrievable
                EnvDTE.Properties editorProperties = null;
                try
                {
                    editorProperties = dte?.get_Properties("TextEditor", languageName);
                }
                catch
                {
                    editorProperties = null;
                }

                // The "All Languages" settings are read only when the language-specific page was
                // not found.
                if (editorProperties == null && languageName != "All Languages")
                {
                    try { editorProperties = dte?.get_Properties("TextEditor", "All Languages"); }
                    catch { editorProperties = null; }
                }

                if (editorProperties != null)
                {
                    // Get tab size (TabSize property)
                    try
                    {
                        // Each property is read in its own try. A missing or wrong-typed value
                        // keeps only that one default.
                        tabSize = (int)(editorProperties.Item("TabSize")?.Value ?? tabSize);
                    }
                    catch { }

                    // Get indent size (IndentSize property)
                    try
                    {
                        indentSize = (int)(editorProperties.Item("IndentSize")?.Value ?? indentSize);
                    }
                    catch { }

                    // Get line number display (DisplayLineNumbers property)
                    try
                    {
                        showLineNumbers = (bool)(editorProperties.Item("DisplayLineNumbers")?.Value ?? showLineNumbers);
                    }
                    catch { }

                    // Get convert tabs to spaces (InsertTabs property - reversed logic)
                    try
                    {
                        // A missing InsertTabs value counts as true, so insertSpaces stays false.
                        var insertTabsValue = (bool)(editorProperties.Item("InsertTabs")?.Value ?? true);
                        insertSpaces = !insertTabsValue; // InsertTabs actually means tabs are inserted, we need spaces
                    }
                    catch { }
                }
            }
            catch
            {
                // Keep default values if VS settings retrieval fails
            }

            return new TextEditorAddData.ResolvedTextEditorConfiguration(
                tabSize: tabSize,
                indentSize: indentSize,
                originalIndentSize: indentSize,  // Same as IndentSize
                insertSpaces: insertSpaces,
                cursorStyle: 1,  // 1 = TextEditorCursorStyle.Line (default in VSCode)
                lineNumbers: showLineNumbers
            );
        }

        /// <summary>
        /// Get visible ranges from the VS text window's own active pane
        /// </summary>
        /// <param name="textWindow">VS text window</param>
        /// <param name="document">Document object</param>
        /// <returns>Array of visible ranges</returns>
        private static Extension.MainThread.Editors.Model.Range[] GetVisibleRanges(EnvDTE.TextWindow textWindow, EnvDTE.Document document)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread("GetVisibleRanges");

                if (textWindow == null || document == null)
                {
                    // Fallback to everything visible
                    return new[] { new Extension.MainThread.Editors.Model.Range(1, 1, 100, 1000) };
                }

                // Try to get a text document for counting
                var textDocument = document.Object("") as EnvDTE.TextDocument;

                if (textDocument == null)
                {
                    return new[] { new Extension.MainThread.Editors.Model.Range(1, 1, 100, 1000) };
                }

                // Calculate total available lines (DisplayLine values are 1-based)
                var lastLine = Math.Max(textDocument.EndPoint.Line, 1);
                var firstLine = 1;

                // Get the maximum valid line number (1-based)
                var maxLine = Math.Max(lastLine, firstLine);

                // Get the maximum column number for the last line (1-based)
                var lastLineMaxColumn = 1;

                if (maxLine > 0)
                {
                    var lastLinePoint = textDocument.EndPoint.CreateEditPoint();
                    lastLinePoint.StartOfLine();
                    lastLinePoint.EndOfLine();
                    // LineCharOffset is 1-based and points just past the last character at the end
                    // of the line, which is the end column the host expects.
                    lastLineMaxColumn = lastLinePoint.LineCharOffset;
                }

                // Default visible range: show based on actual window if available
                var visibleStartLine = 1;
                var visibleEndLine = maxLine;

                // Try to get real scroll information from this window's own pane; the active view
                // may show another document
                var activePane = textWindow.ActivePane;
                if (activePane != null)
                {
                    // StartPoint is the first visible character, so topLine is the 0-based first
                    // visible line; Height is the number of visible rows.
                    var topLine = activePane.StartPoint.Line - 1;
                    var visRows = activePane.Height;

                    if (topLine >= 0)
                    {
                        // topLine is 0-based, convert to 1-based
                        visibleStartLine = topLine + 1;
                        // visRows is number of visible rows; endLine = top + visRows - 1
                        visibleEndLine = Math.Min(topLine + Math.Max(visRows, 1) - 1 + 1 /* inclusive */, maxLine);
                    }
                }

                // Bound checks
                if (visibleStartLine <= 0) visibleStartLine = 1;
                if (visibleEndLine <= 0) visibleEndLine = maxLine;

                // Ensure start <= end
                if (visibleStartLine > visibleEndLine)
                {
                    visibleEndLine = Math.Min(visibleStartLine, maxLine);
                }

                // Column range: VS does not expose per-visible-column start easily; use 1..lastLineMaxColumn
                var visibleStartColumn = 1;
                // Columns are not clipped to the view width, except on the last line, below.
                var visibleEndColumn = 1000; // Default to large width to avoid half-truncated lines

                // If visible end reaches the last line, cap the column to the last line's max column
                if (visibleEndLine >= maxLine)
                {
                    // The column is capped only when the range reaches the end of the document.
                    visibleEndColumn = Math.Min(visibleEndColumn, lastLineMaxColumn);
                }

                return new[] { new Extension.MainThread.Editors.Model.Range(Math.Max(visibleStartLine, firstLine), Math.Max(visibleStartColumn, 1), Math.Min(visibleEndLine, maxLine), visibleEndColumn) };
            }
            catch
            {
                return new[] { new Extension.MainThread.Editors.Model.Range(1, 1, 100, 1000) };
            }
        }

        /// <summary>
        /// Get editor ID for the given editor and file path
        /// </summary>
        /// <param name="editor">Editor object</param>
        /// <param name="document">Document object</param>
        /// <returns>Editor ID string</returns>
        public static string GetEditorId(object editor, EnvDTE.Document document)
        {
            if (editor == null || document == null)
                return string.Empty;

            // Use the document's hash code as the editor identifier
            return "document_" + document.GetHashCode().ToString();
        }

        #region Private Methods

        /// <summary>
        /// Get document text from EnvDTE.Document using EditPoint for full range
        /// </summary>
        /// <param name="document">EnvDTE.Document object</param>
        /// <param name="textView">Optional WPF text view for real-time text</param>
        /// <returns>Full document text</returns>
        private static string GetDocumentText(EnvDTE.Document document, IWpfTextView textView = null)
        {
            try
            {
                // Prefer WPF text view if available (includes unsaved changes)
                if (textView != null)
                {
                    // The view snapshot includes unsaved edits. The paths below it read EnvDTE or
                    // the saved file instead.
                    return textView.TextSnapshot.GetText();
                }

                // Fallback to EnvDTE with proper EditPoint usage
                ThreadHelper.ThrowIfNotOnUIThread("GetDocumentText");

                // Try to get text document first for better control
                var textDocument = document?.Object("") as EnvDTE.TextDocument;
                if (textDocument != null)
                {
                    try
                    {
                        // Use EditPoint to get full document text
                        var startPoint = textDocument.StartPoint.CreateEditPoint();
                        var endPoint = textDocument.EndPoint;
                        // EditPoint.GetText returns the text from the start point to the end
                        // point.
                        return startPoint.GetText(endPoint);
                    }
                    catch
                    {
                        // Continue to fallback methods
                    }
                }

                // File reading fallback
                using (var reader = new System.IO.StreamReader(document.FullName))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                // Any failure gives empty text, which Convert turns into a single empty line.
                return string.Empty;
            }
        }

        /// <summary>
        /// Get the text buffer line ending from ITextSnapshot
        /// </summary>
        /// <param name="textSnapshot">ITextSnapshot containing the text information</param>
        /// <returns>The line ending characters used in the text buffer</returns>
        private static string GetTextBufferLineEnding(ITextSnapshot textSnapshot)
        {
            try
            {
                // Get the full text from the snapshot to determine line endings
                var fullText = textSnapshot.GetText();

                // Detect line ending from text content
                if (!string.IsNullOrEmpty(fullText))
                {
                    if (fullText.Contains("\r\n"))
                        return "\r\n";
                    if (fullText.Contains("\n"))
                        return "\n";
                    if (fullText.Contains("\r"))
                        return "\r";
                }

                // Default to Windows line ending if no line endings found
                return "\r\n";
            }
            catch
            {
                return "\r\n";
            }
        }
        #endregion
    }
}
