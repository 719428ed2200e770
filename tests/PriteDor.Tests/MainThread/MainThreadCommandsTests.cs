/*
 * Checks that MainThreadCommands still answers $executeCommand with false when running the command
 * throws, and that it sends exactly one reply.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.MainThread.Command;
using Xunit;

namespace PriteDor.Tests.MainThread
{
    public class MainThreadCommandsTests
    {
        [Fact]
        public void CommandThatFailsStillAnswersFalse()
        {
            // Off Visual Studio's UI thread the command throws before its own reply.
            var replies = new List<JToken>();
            // The arguments are the command name followed by an empty JArray.
            new MainThreadCommands().HandleRequest("$executeCommand", new JArray("workbench.action.closeAllEditors", new JArray()), replies.Add);

            Assert.Equal(new JToken[] { false }, replies, JToken.EqualityComparer);
        }
    }
}
