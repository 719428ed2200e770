/*
 * Serves named source-control requests, and each path through a handler ends in a reply through
 * the supplied callback. HandleRequest dispatches each method name to a handler. Menu registration
 * and commit-message caching run synchronously on the calling thread. The other two handlers run
 * on the thread pool. One resolves the active project's path, probes it for a git repository and
 * writes "git" or an empty string under the shared context key "scmProvider". The other builds a
 * diff text of uncommitted changes, capped by a rough token budget. SCMMenuContext is the
 * deserialized shape of one menu entry and lazily turns its when clause into a ContextExpression.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using EnvDTE;
using LibGit2Sharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Bean;
using PriteDor.Extension.Git;
using PriteDor.Extension.Logging;
using PriteDor.Extension.MyProject;

namespace PriteDor.Extension.MainThread
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    internal class MainThreadSCM : MainThreadProxy, IMainThreadProxy
    {
        private const string SET_SCM_PROVIDER = "$setScmProvider";
        private const string SET_INPUT_BOX_VALUE = "$setInputBoxValue";
        private const string REGISTER_SCM = "$registerSCM";
        private const string GET_DIFF_CONTENTS = "$getDiffContents";
        private const string SET_COMMIT_MSG = "$setCommitMsg";
        /// <summary>
        /// Holds the last non-empty value sent by either input-box method; an empty value leaves
        /// the previous one in place.
        /// </summary>
        private string _cacheCommitMessage = null;
        /// <summary>
        /// Static, so all instances share the registered menus, and each successful registration
        /// replaces the whole list.
        /// </summary>
        private static List<SCMMenuContext> _scmMenuContexts = null;
        private readonly IExtensionProject _project;
        private readonly IContextHelper _contextHelper;

        [ImportingConstructor]
        public MainThreadSCM(IExtensionProject project, IContextHelper contextHelper)
        {
            _project = project;
            _contextHelper = contextHelper;
        }

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case REGISTER_SCM:
                    RegisterSCM(args, sendResponseCallback);
                    break;
                // The discarded task gets a continuation on the default scheduler that acts only
                // on a fault: it logs, clears scmProvider and replies null, so the caller still
                // gets an answer.
                case SET_SCM_PROVIDER:
                    _ = SetScmProviderAsync(args, sendResponseCallback).ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            Logger.Error(typeof(MainThreadSCM),
                                string.Format("SetScmProvider unhandled exception: {0}", t.Exception));
                            _contextHelper.Context["scmProvider"] = "";
                            sendResponseCallback(null);
                        }
                    }, TaskScheduler.Default);
                    break;
                // Both method names share one handler, so they update the same cached message.
                case SET_INPUT_BOX_VALUE:
                case SET_COMMIT_MSG:
                    SetInputBoxValue(args, sendResponseCallback);
                    break;
                // On a fault, this continuation replies with an empty string, which matches the
                // reply for "no changes".
                case GET_DIFF_CONTENTS:
                    _ = GetDiffContentsAsync(args, sendResponseCallback).ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            Logger.Error(typeof(MainThreadSCM),
                                string.Format("GetDiffContents unhandled exception: {0}", t.Exception));
                            sendResponseCallback("");
                        }
                    }, TaskScheduler.Default);
                    break;
                default:
                    // Ignore unsupported methods
                    sendResponseCallback(null);
                    break;
            }
        }

        private async Task SetScmProviderAsync(JArray args, Action<JToken> sendResponseCallback)
        {
            try
            {
                // Task.Run moves the path lookup and repository probe off the calling thread. The
                // reply is sent only after it finishes, so scmProvider is already set when the
                // caller hears back. Because of ConfigureAwait(false), the callback may run on a
                // pool thread.
                await Task.Run(async () =>
                {
                    var projectPath = await _project.GetActiveProjectPathAsync();
                    if (string.IsNullOrEmpty(projectPath))
                    {
                        Logger.Info(typeof(MainThreadSCM), "Active project path is null or empty");
                        _contextHelper.Context["scmProvider"] = "";
                        return;
                    }

                    // Check if this is a git repository
                    if (GitUtil.GetRepositoryManager(projectPath) != null)
                    {
                        _contextHelper.Context["scmProvider"] = "git";
                        Logger.Info(typeof(MainThreadSCM), "Set SCM provider to git");
                    }
                    else
                    {
                        _contextHelper.Context["scmProvider"] = "";
                        Logger.Info(typeof(MainThreadSCM), "No SCM provider found");
                    }
                }).ConfigureAwait(false);

                sendResponseCallback(null);
            }
            catch (Exception e)
            {
                Logger.Warn(typeof(MainThreadSCM), "Set SCM provider error: " + e.Message);
                _contextHelper.Context["scmProvider"] = "";
                sendResponseCallback(null);
            }
        }

        /// <summary>
        /// Expects an array of arrays of menu objects. For [[{…},{…}], "x"], the string is skipped
        /// and two menus are registered; non-array elements and non-object inner items are dropped
        /// without error.
        /// </summary>
        private void RegisterSCM(JArray menus, Action<JToken> sendResponseCallback)
        {
            try
            {
                if (menus == null || !menus.Any())
                {
                    Logger.Info(typeof(MainThreadSCM), "Register SCM menus: menus is null or empty");
                    // An empty request replies false and leaves the current list untouched.
                    sendResponseCallback(false);
                    return;
                }

                // The list is built completely before it is assigned. If any ToObject call throws,
                // the catch replies false and the previously registered menus stay.
                _scmMenuContexts = menus.OfType<JArray>()
                    .SelectMany(array => array)
                    .OfType<JObject>()
                    .Select(menu => menu.ToObject<SCMMenuContext>())
                    .ToList();

                Logger.Info(typeof(MainThreadSCM),
                    string.Format("Registered {0} SCM menus", _scmMenuContexts.Count));
                sendResponseCallback(true);
            }
            catch (Exception e)
            {
                Logger.Warn(typeof(MainThreadSCM), "Register SCM menus failed: " + e.Message);
                sendResponseCallback(false);
            }
        }

        private void SetInputBoxValue(JArray args, Action<JToken> sendResponseCallback)
        {
            try
            {
                if (args == null || args.Count == 0)
                {
                    Logger.Warn(typeof(MainThreadSCM), "SetInputBoxValue: args is null or empty");
                    sendResponseCallback(null);
                    return;
                }

                // Only the first argument is read, in its string form.
                string value = args[0]?.ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    _cacheCommitMessage = value;
                    // The log shows at most the first 50 characters and appends "..." even to
                    // shorter messages.
                    Logger.Info(typeof(MainThreadSCM),
                        "Cached commit message: " + value.Substring(0, Math.Min(50, value.Length)) + "...");
                }

                sendResponseCallback(null);
            }
            catch (Exception e)
            {
                Logger.Warn(typeof(MainThreadSCM), "SetInputBoxValue error: " + e.Message);
                sendResponseCallback(null);
            }
        }

        private async Task GetDiffContentsAsync(JArray args, Action<JToken> sendResponseCallback)
        {
            try
            {
                // Returns the diff text from the pool thread. A missing project path or repository
                // yields an empty string, not an error.
                var changes = await Task.Run(async () =>
                {
                    var projectPath = await _project.GetActiveProjectPathAsync();
                    if (string.IsNullOrEmpty(projectPath))
                    {
                        Logger.Info(typeof(MainThreadSCM), "GetDiffContents: Active project path is null or empty");
                        return "";
                    }

                    var manager = GitUtil.GetRepositoryManager(projectPath);
                    if (manager == null)
                    {
                        Logger.Info(typeof(MainThreadSCM), "GetDiffContents: No git repository found");
                        return "";
                    }

                    // 8000 is the token budget handed to GetGitDiff; as traced there, the text can
                    // run slightly past it.
                    return GetGitDiff(manager.RepositoryPath, 8000);
                }).ConfigureAwait(false);

                Logger.Info(typeof(MainThreadSCM),
                    $"GetDiffContents: Retrieved diff with length {changes?.Length ?? 0}");
                sendResponseCallback(changes ?? "");
            }
            catch (Exception e)
            {
                Logger.Warn(typeof(MainThreadSCM), "GetDiffContents error: " + e.Message);
                sendResponseCallback("");
            }
        }

        /// <summary>
        /// Builds one text block from the changes in the index and working directory relative to
        /// HEAD, one file at a time. Each included file adds a "--- a/" and "+++ b/" pair counted
        /// as 20 tokens, its patch lines and a blank separator. Any failure, such as a path that is
        /// not a repository, is logged and returns an empty string.
        /// </summary>
        private string GetGitDiff(string repositoryPath, int maxTokens)
        {
            try
            {
                // The repository handle is disposed when the block ends, including on the early
                // return.
                using (var repo = new LibGit2Sharp.Repository(repositoryPath))
                {
                    var diffs = new List<string>();
                    var totalTokens = 0;
                    var compareOptions = new CompareOptions
                    {
                        ContextLines = 3, // Line context
                        InterhunkLines = 1
                    };

                    // Get diff between HEAD and index plus working directory
                    var changes = repo.Diff.Compare<
                        TreeChanges>(repo.Head.Tip?.Tree, DiffTargets.Index | DiffTargets.WorkingDirectory);
                    if (changes == null || !changes.Any())
                    {
                        Logger.Info(typeof(MainThreadSCM), "GetGitDiff: No changes detected");
                        return "";
                    }

                    foreach (var change in changes)
                    {
                        // Checked before each file starts, so no new header pair is added once the
                        // budget is used up; a header can still push the total up to 20 past it.
                        if (totalTokens >= maxTokens)
                        {
                            Logger.Info(typeof(MainThreadSCM),
                                $"GetGitDiff: Reached max token limit {maxTokens}");
                            break;
                        }

                        // Each file gets its own Compare call, filtered to change.Path with the
                        // same targets as the list, so the patch matches that entry. Head.Tip is
                        // null when there are no commits, and the null-conditional passes null
                        // instead of throwing.
                        var patch = repo.Diff.Compare<Patch>(
                            repo.Head.Tip?.Tree,
                            DiffTargets.Index | DiffTargets.WorkingDirectory,
                            new[] { change.Path },
                            null,
                            compareOptions
                        );

                        if (patch != null)
                        {
                            diffs.Add($"--- a/{change.Path}");
                            diffs.Add($"+++ b/{change.Path}");
                            totalTokens += 20; // Approximate tokens for headers

                            // Add patch content
                            if (!string.IsNullOrEmpty(patch.Content))
                            {
                                // "\r\n" is listed first so a CRLF ending splits once instead of
                                // leaving an extra empty line. The lines are later joined with
                                // "\n", so every ending comes out as LF.
                                var lines = patch.Content.Split(new[] { "\r\n",
                                    "\r", "\n" }, StringSplitOptions.None);
                                foreach (var line in lines)
                                {
                                    // The budget is checked before each line, so the last added
                                    // line can overshoot it by its own estimate.
                                    if (totalTokens >= maxTokens)
                                        break;

                                    diffs.Add(line);
                                    // A 10-character line adds 10 / 4 = 2 tokens, while a line of
                                    // 0 to 7 characters adds 1.
                                    totalTokens += Math.Max(1, line.Length / 4); // Rough token estimation
                                }
                            }

                            diffs.Add(""); // Empty line between files
                        }
                    }

                    var result = string.Join("\n", diffs);
                    Logger.Info(typeof(MainThreadSCM),
                        $"GetGitDiff: Generated diff with {diffs.Count} lines, ~{totalTokens} tokens");
                    return result;
                }
            }
            catch (Exception e)
            {
                Logger.Warn(typeof(MainThreadSCM), "GetGitDiff error: " + e.Message);
                return "";
            }
        }

        private new JArray SerializeToJArray(object obj)
        {
            return JArray.Parse(JsonConvert.SerializeObject(obj));
        }
    }

    /// <summary>
    /// Represents menu configuration extracted from package.json (menus.scm/title section).
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SCMMenuContext : BaseBean
    {
        /// <summary>
        /// Raw icon string as deserialized. Equals and GetHashCode use this value, not the
        /// converted Icon.
        /// </summary>
        private string _icon;
        /// <summary>
        /// Cached result of GetRealRule; it is not part of the JSON.
        /// </summary>
        [JsonIgnore] private ContextExpression _realRule;

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }
        
        [JsonProperty("command")]
        public string Command { get; set; }
        
        [JsonProperty("when")]
        public JObject When { get; set; }
        
        [JsonProperty("icon")]
        public string Icon
        {
            get
            {
                // vscode context variable to enumvalue convert
                if (_icon == null)
                    return null;
                // Converts a $(name) reference. "$(git-commit)" is 13 characters, so Substring(2,
                // 10) gives "git-commit", and the result is the fixed prefix plus "GIT_COMMIT".
                // Any other string comes back unchanged.
                if (_icon.StartsWith("$(") && _icon.EndsWith(")"))
                {
                    string iconName = _icon.Substring(2, _icon.Length - 3);
                    iconName = iconName.Replace('-', '_');
                    return "COPILOT_" + iconName.ToUpper();
                }

                return _icon;
            }

            set => _icon = value;
        }
        /// <summary>
        /// Not serialized; it is copied into the rule when GetRealRule first parses When.
        /// </summary>
        [JsonIgnore]
        public Solution Project { get; set; }

        /// <summary>
        /// Parses When on first use and caches the result, with Project attached at that moment, so
        /// a later change to Project does not reach the cached rule. With When null, the result is
        /// null. A parse failure returns null and leaves the cache empty, so the next call tries
        /// again.
        /// </summary>
        public ContextExpression GetRealRule()
        {
            if (_realRule == null && When != null)
            {
                try
                {
                    _realRule = When.ToObject<ContextExpression>();
                    _realRule.project = Project;
                }
                catch (Exception)
                {
                    //Failed to parse rule expression
                    _realRule = null;
                }
            }

            return _realRule;
        }

        public override bool Equals(object obj)
        {
            // Because the exact types are compared, a derived-class instance is not equal to a
            // base instance.
            if (obj == null || GetType() != obj.GetType())
                return false;
            var other = (SCMMenuContext)obj;
            return Title == other.Title &&
                   Group == other.Group &&
                   this.Command == other.Command &&
                   JToken.DeepEquals(When, other.When)
                   && _icon == other._icon;
        }

        /// <summary>
        /// Combines the same five values that Equals compares, so equal menus hash alike; Project
        /// is left out of both. The arithmetic wraps on overflow in the default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 17;
            result = result * 23 + (Title != null ? Title.GetHashCode() : 0);
            result = result * 23 + (Group != null ? Group.GetHashCode() : 0);
            result = result * 23 + (this.Command != null ? this.Command.GetHashCode() : 0);
            // When is hashed by value, as Equals compares it.
            result = result * 23 + (When != null ? JToken.EqualityComparer.GetHashCode(When) : 0);
            result = result * 23 + (_icon != null ? _icon.GetHashCode() : 0);
            return result;
        }
    }

    public class CustomPopupAction
    {
        
    }
}
