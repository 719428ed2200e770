using System;
using PriteDor.Extension.InlineCompletion.Core;
using PriteDor.Extension.InlineCompletion.Provider;
using Xunit;

namespace PriteDor.Tests.Completion
{
    public class InlineCompletionTests
    {
        [Theory]
        [InlineData("    fo", 6, "    foo();", "o();")]
        [InlineData("foo();", 6, "foo();\nbar();", "\r\nbar();")]
        [InlineData("foo();", 6, "\nbar();", "\r\nbar();")]
        [InlineData("    foo(x)", 8, "foo(x, y)", "x, y)")]
        [InlineData("    ", 4, "foo();", "foo();")]
        public void InsertTextDropsWhatTheCurrentLineAlreadyHas(string currentLine, int caret, string insertText, string expected)
        {
            Assert.Equal(expected, InlineCompletionItemProvider.ProcessInsertText(insertText, currentLine, caret, 4));
        }

        [Fact]
        public void RequestIsStaleWhileADocumentChangeIsSentAndOnceOneWasSentAfterIt()
        {
            var sync = CompletionSyncManager.Instance;
            var earlier = DateTime.Now.AddSeconds(-1);

            sync.BeginDocumentChange();
            var whileSending = sync.IsCompletionRequestValid(DateTime.Now);
            sync.EndDocumentChange();

            Assert.False(whileSending);
            Assert.False(sync.IsCompletionRequestValid(earlier));
            Assert.True(sync.IsCompletionRequestValid(DateTime.Now));
        }
    }
}
