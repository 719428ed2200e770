using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace PriteDor
{
    // SKELETON: issue 3 fills this in.
    internal sealed class ToolbarButtonCommand
    {
        public static Task InitializeAsync(AsyncPackage package) => throw new NotImplementedException();
    }
}
