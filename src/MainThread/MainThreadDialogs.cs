/*
 * Shows native open and save dialogs for "$showOpenDialog" and "$showSaveDialog", and replies with
 * path objects or with JSON null. Options come from the first argument object. Its "filters"
 * object becomes a dialog filter string through BuildFilterString. Its "defaultUri" is cleaned by
 * NormalizePath and split into a starting folder and a file name by DeriveInitialFromDefaultUri.
 * An open request that allows folders but not files uses a folder browser; every other open
 * request uses a file dialog. Cancellation, an empty selection and any exception all reply null.
 */
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Forms;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace PriteDor.Extension.MainThread
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    internal class MainThreadDialogs : MainThreadProxy, IMainThreadProxy
    {
        private const string SHOW_SAVE_DIALOG = "$showSaveDialog";
        private const string SHOW_OPEN_DIALOG = "$showOpenDialog";

        /// <summary>
        /// Unrecognized method names fall through the switch with no reply.
        /// </summary>
        public void HandleRequest(string method, JArray args, System.Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case SHOW_SAVE_DIALOG:
                    this.ShowSaveDialog(args, sendResponseCallback);
                    break;
                case SHOW_OPEN_DIALOG:
                    this.ShowOpenDialog(args, sendResponseCallback);
                    break;
            }
        }

        private static string NormalizePath(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return raw;
            }

            string p = raw.Trim();

            // Only one matching pair of surrounding double or single quotes is removed.
            if ((p.StartsWith("\"") && p.EndsWith("\"")) ||
                (p.StartsWith("'") && p.EndsWith("'")))
            {
                p = p.Substring(1, p.Length - 2);
            }

            if (p.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                p = p.Substring("file://".Length);
            }

            p = p.Replace('/', '\\');

            // Removes the separator left in front of a drive letter, turning "\C:\x" into "C:\x".
            if ((p.StartsWith("/") || p.StartsWith("\\")) && p.Length >= 3 && char.IsLetter(p[1]) && p[2] == ':')
            {
                p = p.Substring(1);
            }

            // A path starting with two backslashes is kept as UNC when it is a "\\?\" path or
            // contains at least three backslashes. Otherwise the leading backslashes collapse to
            // one, so "\\folder" becomes "\folder".
            if (p.StartsWith("\\\\"))
            {
                bool isVerbatimUnc = p.StartsWith(@"\\?\");
                bool isUnc = isVerbatimUnc || p.Count(c => c == '\\') >= 3;

                if (!isVerbatimUnc && !isUnc)
                {
                    while (p.StartsWith("\\\\"))
                        p = p.Substring(1);
                }
            }

            return p;
        }
        /// <summary>
        /// Builds a "name|patterns" filter string. For example, {"Images":["png",".JPG"]} gives
        /// "Images|*.png;*.jpg|All Files|*.*". A null or empty object, or one with no usable
        /// patterns, gives just "All Files|*.*".
        /// </summary>
        private static string BuildFilterString(JObject filtersObj)
        {
            if (filtersObj == null || !filtersObj.Properties().Any())
            {
                return "All Files|*.*";
            }

            var segments = new List<string>();
            foreach (var prop in filtersObj.Properties())
            {
                // A blank filter name is replaced by "Files". A property whose value is not an
                // array adds no patterns and is dropped.
                var name = string.IsNullOrWhiteSpace(prop.Name) ? "Files" : prop.Name;
                var patterns = new List<string>();
                if (prop.Value is JArray arr)
                {
                    foreach (var tok in arr)
                    {
                        var pat = (tok?.ToString() ?? string.Empty).Trim();
                        if (string.IsNullOrEmpty(pat))
                        {
                            continue;
                        }

                        // One leading dot is stripped, so ".txt" and "txt" both become "*.txt". A
                        // lone "." ends up empty and is skipped by the check below.
                        if (pat.StartsWith("."))
                        {
                            pat = pat.Substring(1);
                        }

                        if (!string.IsNullOrEmpty(pat))
                        {
                            patterns.Add("*." + pat.ToLowerInvariant());
                        }
                    }
                }

                if (patterns.Count > 0)
                {
                    segments.Add($"{name}|{string.Join(";", patterns)}");
                }
            }

            if (segments.Count == 0)
            {
                return "All Files|*.*";
            }

            // Every non-empty result ends with an "All Files" entry, so the user can still pick
            // any file type.
            segments.Add("All Files|*.*");
            return string.Join("|", segments);
        }

        /// <summary>
        /// Both outputs stay null when there are no options, no defaultUri, or only a blank path.
        /// defaultUri may be an object whose "path" field is used, or a token whose string form is
        /// used.
        /// </summary>
        private static void DeriveInitialFromDefaultUri(JObject options, out string initialDir, out string defaultFileName)
        {
            initialDir = null;
            defaultFileName = null;

            if (options == null)
            {
                return;
            }

            var du = options["defaultUri"];
            if (du == null)
            {
                return;
            }

            string raw = null;
            if (du is JObject duObj)
            {
                raw = duObj.Value<string>("path");
            }
            else
            {
                raw = du.ToString();
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            var normalized = NormalizePath(raw);

            try
            {
                // An existing file gives its folder and its name, and an existing directory gives
                // the folder only. A path that does not exist is split as text, so
                // "C:\out\report.txt" gives "C:\out" and "report.txt". Exceptions from malformed
                // paths are swallowed.
                var info = new FileInfo(normalized);
                if (info.Exists)
                {
                    initialDir = info.DirectoryName;
                    defaultFileName = info.Name;
                }
                else if (Directory.Exists(normalized))
                {
                    initialDir = normalized;
                }
                else
                {
                    initialDir = Path.GetDirectoryName(normalized);
                    defaultFileName = Path.GetFileName(normalized);
                }
            }
            catch
            {
            }
        }

        private void ShowOpenDialog(JArray args, System.Action<JToken> sendResponseCallback)
        {
            try
            {
                // A missing or non-object first argument falls back to empty options, so every
                // default applies.
                var options = (args != null && args.Count > 0 && args[0] is JObject o)
                    ? o
                    : new JObject();

                // The defaults are: files selectable, folders not, single selection, and the label
                // "Open". A value of the wrong type makes Value throw, which is caught and
                // answered with null.
                bool canSelectFiles = options.Value<bool?>("canSelectFiles") ?? true;
                bool canSelectFolders = options.Value<bool?>("canSelectFolders") ?? false;
                bool canSelectMany = options.Value<bool?>("canSelectMany") ?? false;
                string openLabel = options.Value<string>("openLabel") ?? "Open";

                var filterStr = BuildFilterString(options["filters"] as JObject);

                DeriveInitialFromDefaultUri(options, out var initialDir, out var defaultFileName);

                // The folder browser is used only when folders are allowed and files are not. It
                // ignores canSelectMany and defaultFileName and returns a single folder. When both
                // files and folders are allowed, the file dialog is used.
                if (canSelectFolders && !canSelectFiles)
                {
                    using (var folderDlg = new FolderBrowserDialog())
                    {
                        folderDlg.Description = openLabel;

                        // The starting folder is applied only when it exists on disk.
                        if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
                        {
                            folderDlg.SelectedPath = initialDir;
                        }

                        if (folderDlg.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(folderDlg.SelectedPath))
                        {
                            // The folder result carries "fsPath" and "path" but no "external" key,
                            // unlike the file results.
                            var uri = new JObject
                            {
                                ["fsPath"] = folderDlg.SelectedPath,
                                ["path"] = folderDlg.SelectedPath,
                            };
                            var arr = new JArray { uri };
                            sendResponseCallback(arr);
                        }
                        else
                        {
                            sendResponseCallback(JValue.CreateNull());
                        }
                    }
                }
                else
                {
                    // The WPF dialog's ShowDialog returns a nullable bool, so only true counts as
                    // a confirmed choice.
                    var dlg = new OpenFileDialog
                    {
                        Title = openLabel,
                        Filter = filterStr,
                        Multiselect = canSelectMany,
                        CheckFileExists = true,
                        CheckPathExists = true
                    };

                    if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
                    {
                        dlg.InitialDirectory = initialDir;
                    }

                    if (!string.IsNullOrEmpty(defaultFileName))
                    {
                        dlg.FileName = defaultFileName;
                    }

                    var result = dlg.ShowDialog();
                    if (result == true)
                    {
                        var names = dlg.FileNames ?? Array.Empty<string>();
                        if (names.Length == 0)
                        {
                            sendResponseCallback(JValue.CreateNull());
                            return;
                        }

                        var arr = new JArray();
                        foreach (var fn in names)
                        {
                            // Each chosen name is expanded to a full path and stored under
                            // "fsPath", "path" and "external".
                            var full = Path.GetFullPath(fn);
                            arr.Add(new JObject
                            {
                                ["fsPath"] = full,
                                ["path"] = full,
                                ["external"] = full
                            });
                        }

                        sendResponseCallback(arr);
                    }
                    else
                    {
                        sendResponseCallback(JValue.CreateNull());
                    }
                }
            }
            catch (Exception)
            {
                sendResponseCallback(JValue.CreateNull());
            }
        }

        private void ShowSaveDialog(JArray args, System.Action<JToken> sendResponseCallback)
        {
            try
            {
                var options = (args != null && args.Count > 0 && args[0] is JObject o)
                              ? o
                              : new JObject();

                // The save label defaults to "Save"; the "filters" and "defaultUri" options are
                // read the same way as for the open dialog.
                string saveLabel = options.Value<string>("saveLabel") ?? "Save";

                var filterStr = BuildFilterString(options["filters"] as JObject);

                DeriveInitialFromDefaultUri(options, out var initialDir, out var defaultFileName);
                // "untitled" is used when defaultUri yields no file name, so the dialog never
                // opens with an empty name box.
                if (string.IsNullOrEmpty(defaultFileName))
                {
                    defaultFileName = "untitled";
                }

                var dlg = new SaveFileDialog
                {
                    Title = saveLabel,
                    Filter = filterStr,
                    AddExtension = false,
                    OverwritePrompt = true,
                    CheckPathExists = true
                };

                if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
                {
                    dlg.InitialDirectory = initialDir;
                }

                if (!string.IsNullOrEmpty(defaultFileName))
                {
                    dlg.FileName = defaultFileName;
                }

                var ok = dlg.ShowDialog();
                if (ok == true)
                {
                    // The returned name is expanded to a full path before it is reported.
                    var fullPath = Path.GetFullPath(dlg.FileName);

                    // The save result adds "scheme":"file" to the three path keys that the open
                    // results carry.
                    var uri = new JObject
                    {
                        ["fsPath"] = fullPath,
                        ["path"] = fullPath,
                        ["external"] = fullPath,
                        ["scheme"] = "file"
                    };

                    sendResponseCallback(uri);
                }
                else
                {
                    sendResponseCallback(JValue.CreateNull());
                }
            }
            catch (Exception)
            {
                sendResponseCallback(JValue.CreateNull());
            }
        }
    }
}
