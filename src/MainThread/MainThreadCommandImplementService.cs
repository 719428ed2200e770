/*
 * Opens Visual Studio comparison windows for diff requests. The content of each side comes from a
 * URI object through GetContentFromUri. It is written to a new temp file with a GUID in its name,
 * and the pair of temp files is handed to the difference service. "$openDiffEditor" shows one
 * comparison from a JSON triple of left URI, right URI and title. "$openChangesView" opens one
 * comparison per file entry under a shared title. Both reply true on success and false on missing
 * arguments or on any caught exception.
 */
using EnvDTE80;
using Microsoft;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PriteDor.Extension.Logging;
// Aliases for ambiguous VS services 
using SVsShell = Microsoft.VisualStudio.Shell.Interop.SVsShell;
using IVsShell = Microsoft.VisualStudio.Shell.Interop.IVsShell;
using DTE = EnvDTE.DTE;

namespace PriteDor.Extension.MainThread
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    internal class MainThreadCommandImplementService : MainThreadProxy, IMainThreadProxy
    {
        /// <summary>
        /// These request names are matched exactly in HandleRequest; any other name is ignored and
        /// gets no reply.
        /// </summary>
        private const string OPEN_DIFF_EDITOR = "$openDiffEditor";
        private const string OPEN_CHANGES_VIEW = "$openChangesView";

        public void HandleRequest(string method, JArray args, System.Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case OPEN_DIFF_EDITOR:
                    this.OpenDiffEditor(args, sendResponseCallback);
                    break;
                case OPEN_CHANGES_VIEW:
                    this.OpenChangesView(args, sendResponseCallback);
                    break;
            }
        }

        private void OpenDiffEditor(JArray args, Action<JToken> sendResponseCallback)
        {
            // This check sits outside the try, so a call made off the UI thread throws to the
            // caller instead of replying false.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenDiffEditor));

            try
            {
                // At least two arguments are required, although only args[0] is read afterwards.
                if (args.Count < 2)
                {
                    sendResponseCallback?.Invoke(false);
                    return;
                }

                // The first argument holds JSON array text that is parsed again, for example
                // [{left uri},{right uri},"Title"]; entries past the third are ignored.
                var argsArr = JArray.Parse(args[0].ToString());
                if (argsArr.Count < 3)
                {
                    sendResponseCallback?.Invoke(false);
                    return;
                }

                // An entry that is not an object makes these casts throw; the catch below then
                // turns that into a false reply.
                var uriLeft = (JObject)argsArr[0];
                var uriRight = (JObject)argsArr[1];

                var title = argsArr[2].ToString();

                var content1 = GetContentFromUri(uriLeft);
                var content2 = GetContentFromUri(uriRight);
                string tempPath = Path.GetTempPath();
                // GUID names keep repeated requests from overwriting each other's files; this
                // method never deletes the files.
                string tempFile1 = Path.Combine(tempPath, "left_" + Guid.NewGuid().ToString() + ".tmp");
                string tempFile2 = Path.Combine(tempPath, "right_" + Guid.NewGuid().ToString() + ".tmp");

                File.WriteAllText(tempFile1, content1);
                File.WriteAllText(tempFile2, content2);

                // If the difference service is unavailable, the reply is false, but both temp
                // files have already been written and stay on disk.
                var diffService = ServiceProvider.GlobalProvider.GetService(typeof(SVsDifferenceService)) as IVsDifferenceService;
                if (diffService == null)
                {
                    sendResponseCallback?.Invoke(false);
                    return;
                }

                // The left pane is labelled "Original" and the right "Modified", and the tooltip
                // is the title followed by " Tooltip".
                var diffFrame = diffService.OpenComparisonWindow2(tempFile1, tempFile2, title, $"{title} Tooltip", "Original", "Modified", null, null, 50);
                // A null frame is skipped silently and the reply is still true.
                diffFrame?.Show();

                sendResponseCallback?.Invoke(true);


            }
            catch (Exception ex)
            {
                Logger.Warn(typeof(MainThreadCommandImplementService), "OPEN DIFF EDITOR ERROR " + ex.Message);
                sendResponseCallback?.Invoke(false);
            }
        }

        /// <summary>
        /// A file URI whose path exists is read from disk; anything else falls back to the query
        /// field as Base64 UTF-8 text, and an empty string is returned when neither works or there
        /// is no URI (an added or deleted file).
        /// </summary>
        private string GetContentFromUri(JObject uriObj)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetContentFromUri));
            // The scheme is compared case-insensitively. A null uriObj yields a null scheme and a
            // null query, so it ends up returning the empty string.
            var scheme = uriObj?["scheme"]?.ToString();
            if (scheme?.ToLower() == "file")
            {
                var path = uriObj["path"]?.ToString();
                // A file URI whose path is empty or missing on disk falls through to the query
                // decoding below. A read error from ReadAllText is not caught here and reaches the
                // caller's catch.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
            }

            try
            {
                var base64Content = uriObj?["query"]?.ToString();
                if (!string.IsNullOrEmpty(base64Content))
                {
                    // Text that is not valid Base64 throws a FormatException, which is swallowed
                    // so the empty string is returned.
                    var bytes = Convert.FromBase64String(base64Content);
                    return Encoding.UTF8.GetString(bytes);
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Because this is async void, every result has to go through the callback. The try covers
        /// the work after the thread switch.
        /// </summary>
        private async void OpenChangesView(JArray args, Action<JToken> sendResponseCallback)
        {
            // The switch to the main thread is needed because GetContentFromUri asserts that it
            // runs on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            try
            {
                if (args.Count < 2)
                {
                    sendResponseCallback?.Invoke(false);
                    return;
                }

                // args[0] is JSON array text of file entries and args[1] is the title shared by
                // every window.
                var files = JArray.Parse(args[0].ToString());
                var title = args[1].ToString();

                List<Task> tasks = new List<Task>();
                foreach (var item in files)
                {
                    // Entries that are not arrays of at least three items are skipped without
                    // error; index 0 of an entry is never read.
                    if (item is JArray fileArr && fileArr.Count >= 3)
                    {
                        // Index 2 is the modified side and index 1 the original. A non-object
                        // entry becomes null and yields empty content for that side.
                        var srcUri = fileArr[2] as JObject;
                        var orgUri = fileArr[1] as JObject;

                        var contentLeft = GetContentFromUri(orgUri);
                        var contentRight = GetContentFromUri(srcUri);
                        var tempPath = Path.GetTempPath();
                        string leftFile = Path.Combine(tempPath, "left_" + Guid.NewGuid().ToString() + ".tmp");
                        string rightFile = Path.Combine(tempPath, "right_" + Guid.NewGuid().ToString() + ".tmp");
                       
                        File.WriteAllText(leftFile, contentLeft);
                        File.WriteAllText(rightFile, contentRight);
                        
                        // Each comparison is opened from a thread-pool task that switches back to
                        // the main thread. If the difference service is missing, that file is
                        // skipped silently.
                        tasks.Add(Task.Run(async () =>
                        {
                            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                            var diffService = ServiceProvider.GlobalProvider.GetService(typeof(SVsDifferenceService)) as IVsDifferenceService;
                            if (diffService != null)
                            {
                                diffService.OpenComparisonWindow2(leftFile, rightFile, title, $"{title} Tooltip", "Original", "Modified", null, null, 50);
                            }

                        }));
                    }
                }

                // An exception from any task is rethrown here and becomes a false reply. When no
                // entry qualifies, the list is empty and the reply is still true.
                await Task.WhenAll(tasks);

                sendResponseCallback?.Invoke(true);

            }
            catch (Exception)
            {
                sendResponseCallback?.Invoke(false);
            }
        }

    }
}
