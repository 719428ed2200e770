using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.VisualStudio.Text;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.ExtHost.DocumentSandEditors.Data;
using PriteDor.Extension.ExtHost.DocumentSandEditors.Util;
using PriteDor.Extension.MainThread;
using Xunit;

namespace PriteDor.Tests.Documents
{
    public class DocumentsToHostTests
    {
        // "\tint x;" then "ab cd": x is at offset 5, the space of line 2 at offset 10.
        [Theory]
        [InlineData(1, 1, 1, 2, 1, 2)]
        [InlineData(5, 5, 1, 6, 1, 6)]
        [InlineData(10, 5, 2, 3, 1, 6)]
        public void SelectionReachesTheHostAsAnchorThenCaretInCharacterColumns(int anchor, int active, int startLine, int startColumn, int endLine, int endColumn)
        {
            var snapshot = new TestSnapshot("\tint x;\nab cd");

            // The range starts at the anchor and ends at the caret even when the anchor lies after
            // the caret, as in the third row.
            var range = ExtHostEditors.GetSelectionRange(snapshot, new TestSelection(snapshot, anchor, active));

            Assert.Equal((startLine, startColumn, endLine, endColumn), range);
        }

        // Two carets type X before "a" and before "b" of "a b"; the host applies the changes one
        // after another by their ranges. The second row goes through ConvertWithSnapshot's fallback.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ChangesOfOneEventGiveTheNewTextWhenAppliedInTheOrderSent(bool throughSnapshotFallback)
        {
            var before = new TestSnapshot("a b", 1, new TestChange(0, 0, "", "X"), new TestChange(2, 3, "", "X"));
            // The event's changes are read from the before snapshot's version, so the two
            // TestChanges sit on the snapshot numbered 1.
            var e = new TextContentChangedEventArgs(before, new TestSnapshot("Xa Xb", 2), EditOptions.None, null);

            var modelChangedEvent = throughSnapshotFallback
                ? DocumentToExtHostDataConverter.ConvertWithSnapshot(e, null)
                : DocumentToExtHostDataConverter.Convert(e);

            // Each range is applied to the text left by the change before it, so ranges and send
            // order must agree or an X lands one place off.
            var text = "a b";
            foreach (var change in modelChangedEvent.Changes)
            {
                // Columns are 1-based and "a b" is one line, so only columns matter; end minus
                // start is the replaced length, 0 for these inserts.
                var start = change.Range.startColumn - 1;
                text = text.Remove(start, change.Range.endColumn - 1 - start).Insert(start, change.Text);
            }
            Assert.Equal("Xa Xb", text);
        }

        // A folder named "C# Notes" and a file name with a space: the URI names that same file, in
        // the form the host knows the document by.
        [Fact]
        public void FileUriOfAPathWithHashAndSpaceNamesThatFile()
        {
            // Unescaped, '#' would start a URI fragment and ' ' is not allowed in a URI, so
            // LocalPath gives the full path back only if both are escaped.
            var path = @"C:\Projects\C# Notes\my file.cs";

            var uri = VirtualFileUriBean.From(path).Uri;

            Assert.Equal(path, new Uri(uri).LocalPath);
            // The URI must match ToUri exactly, or events for this file would name a document the
            // host does not hold.
            Assert.Equal(ExtHostDocuments.ToUri(path), uri);
        }

        [Fact]
        public void Utf16FileWithByteOrderMarkIsReportedAsUtf16()
        {
            var path = Path.GetTempFileName();
            try
            {
                // Little-endian with a byte order mark, which WriteAllText writes first; the text
                // itself holds only ASCII characters.
                File.WriteAllText(path, "int x;", new UnicodeEncoding(false, true));

                Assert.Equal("utf-16", DocumentToExtHostDataConverter.GetFileEncoding(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void DocumentTheHostHoldsGetsItsChangesUntilItIsClosed()
        {
            using (var rpcController = new RecordingHost())
            {
                var path = Path.Combine(Path.GetTempPath(), "a.cs");
                // Documents are registered by URI but the Accept calls take the file path, so the
                // two must map to the same document.
                var uri = new Uri(path).ToString();
                var documents = new ExtHostDocuments();
                var before = new TestSnapshot("a", 1, new TestChange(1, 1, "", "b"));
                var e = new TextContentChangedEventArgs(before, new TestSnapshot("ab", 2), EditOptions.None, null);
                documents.AddDocument(uri);
                documents.AddEditor(uri, "document_7");

                documents.AcceptModelChanged(path, e, true);
                documents.AcceptModelClosed(path);
                // After the close the same change sends nothing: the list below holds one
                // $acceptModelChanged, then the removal.
                documents.AcceptModelChanged(path, e, true);

                Assert.Equal(new[] { "ExtHostDocuments.$acceptModelChanged", "ExtHostDocumentsAndEditors.$acceptDocumentsAndEditorsDelta" }, rpcController.Sent.ConvertAll(r => r.name));
                Assert.Equal(uri, (string)rpcController.Sent[0].args[0]);
                Assert.Equal("b", (string)rpcController.Sent[0].args[1]["changes"][0]["text"]);
                // Closing removes the document and its editor in one delta.
                Assert.True(JToken.DeepEquals(JObject.Parse($"{{\"removedDocuments\":[\"{uri}\"],\"removedEditors\":[\"document_7\"]}}"), rpcController.Sent[1].args[0]));
            }
        }
    }
}
