/*
 * Checks that an explorer menu entry given no When value yields null from GetRealRule.
 */
using PriteDor.Extension.MainThread;
using Xunit;

namespace PriteDor.Tests.MainThread
{
    public class ExplorerMenuContextTests
    {
        [Fact]
        public void EntryWithoutWhenHasNoRule()
        {
            Assert.Null(new ExplorerMenuContext { Title = "Explain", Command = "chat.explain" }.GetRealRule());
        }
    }
}
