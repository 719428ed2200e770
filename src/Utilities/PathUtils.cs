using System;
using System.IO;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace PriteDor.Extension.Utilities
{
    public static class PathUtils
    {
        /// <summary>
        /// Turns a file URI ("file:///c%3A/a%20b/x.cs"), a URI path ("/C:/x") or a plain path into
        /// one local path: unescaped, drive letter upper-cased, Windows separators.
        /// </summary>
        public static string HandlePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            var result = path;
            if (result.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring("file:".Length).TrimStart('/');
                if (!IsDrivePath(Uri.UnescapeDataString(result)))
                {
                    result = "/" + result;
                }
            }
            result = Uri.UnescapeDataString(result);

            if (result.Length > 2 && result[0] == '/' && IsDrivePath(result.Substring(1)))
            {
                result = result.Substring(1);
            }

            if (IsDrivePath(result))
            {
                result = char.ToUpperInvariant(result[0]) + result.Substring(1).Replace('/', '\\');
            }
            return result;
        }

        /// <summary>
        /// Brings the document at the path to the front, opening it when it is not open yet.
        /// </summary>
        public static Document ActivateDocument(DTE dte, string path)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ActivateDocument));
            var localPath = HandlePath(path);
            foreach (Document document in dte.Documents)
            {
                if (string.Equals(document.FullName, localPath, StringComparison.OrdinalIgnoreCase))
                {
                    document.Activate();
                    return document;
                }
            }
            dte.ItemOperations.OpenFile(localPath);
            return dte.ActiveDocument;
        }

        public static string ConvertToUnixPath(string path)
        {
            return path?.Replace('\\', '/');
        }

        private static bool IsDrivePath(string path)
        {
            return path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':';
        }
    }
}
