/*
 * Plain data holders for the $initializeWorkspace request: a folder's URI string, display name and
 * index, and the list that wraps them. ExtHostWorkspace serializes them with JToken.FromObject, so
 * the lower-case property names become the JSON keys.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using PriteDor.Extension.ExtHost.DocumentSandEditors.Util;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.ExtHost
{
    public class WorkspaceFolder
    {
        public string uri { get; set; }
        public string name { get; set; }
        public int index { get; set; }

        public WorkspaceFolder(string uri, string name, int index)
        {
            this.uri = uri;
            this.name = name;
            this.index = index;
        }
    }

    public class WorkspaceFolderData
    {
        public List<WorkspaceFolder> folders { get; }

        public WorkspaceFolderData(List<WorkspaceFolder> folders)
        {
            // The list is kept as given, not copied.
            this.folders = folders;
        }
    }
}
