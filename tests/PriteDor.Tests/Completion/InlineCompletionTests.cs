using System;
using PriteDor.Extension.InlineCompletion.Core;
using PriteDor.Extension.InlineCompletion.Provider;
using Xunit;

namespace PriteDor.Tests.Completion
{
    public class InlineCompletionTests
    {
        [Theory]
        [InlineData("    fo", "    foo();", "o();")]
        [InlineData("foo();", "foo();\nbar();", "\r\nbar();")]
        [InlineData("foo();", "\nbar();", "\r\nbar();")]
        public void InsertTextDropsWhatTheCurrentLineAlreadyHas(string currentLine, string insertText, string expected)
        {
            Assert.Equal(expected, InlineCompletionItemProvider.ProcessInsertText(insertText, currentLine, 4));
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
