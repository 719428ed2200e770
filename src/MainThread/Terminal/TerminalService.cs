using System;
using System.ComponentModel.Composition;

namespace PriteDor.Extension.MainThread.Terminal
{
    // SKELETON: issue 6 fills this in.
    [Export(typeof(TerminalService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class TerminalService : IDisposable
    {
        public int CreateTerminal() => throw new NotImplementedException();

        public int GetLatestTerminalId() => throw new NotImplementedException();

        public void Show(int id) => throw new NotImplementedException();

        public void SendTextToTerminal(int id, string text) => throw new NotImplementedException();

        public void ExecuteCommand(int id, string commandLine) => throw new NotImplementedException();

        public void Dispose()
        {
        }
    }
}
