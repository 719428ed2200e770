/*
 * Registers seven shortcut commands with IDs 0x1100 to 0x1106 (4352 to 4358) in the command set
 * GUID that OpenChat uses for 0x0100. InitializeAsync must run first, on the UI thread, to fetch
 * the command service and store the single instance. The completion handler finds the focused
 * editor view and fires an action stored in its property bag. The other handlers check keybinding
 * when-rules through CheckCommandWhenCondition, show the tool window, and pass a named command to
 * the extension host. They log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.InlineCompletion.Models;
using PriteDor.Extension.Keybinding;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Mef;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.Views.ToolWindow;

namespace PriteDor
{
    /// <summary>
    /// Command handler for CodeBuddy keyboard shortcuts
    /// </summary>
    internal sealed class KeyboardShortcutCommands
    {
        /// <summary>
        /// Keyboard shortcut command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("5eda21d5-6747-4b1a-88eb-31c4c52b0fad");

        /// <summary>
        /// VS Package that provides this command
        /// </summary>
        private readonly AsyncPackage package;

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyboardShortcutCommands"/> class.
        /// </summary>
        /// <param name="package">Owner package</param>
        /// <param name="commandService">Command service to add command to</param>
        private KeyboardShortcutCommands(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            // InitializeAsync passes in the result of an as-cast, so a missing command service, or
            // one that is not an OleMenuCommandService, ends in ArgumentNullException and Instance
            // stays unset.
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            // Add commands
            AddCommand(commandService, 0x1100, ExecuteTriggerCompletion);
            // The shell finds a command by its GUID and ID pair, and AddCommand throws if that
            // pair is already registered, so these IDs must differ from each other and from
            // OpenChat's 0x0100.
            AddCommand(commandService, 0x1101, ExecuteSwitchToAsk);
            AddCommand(commandService, 0x1102, ExecuteSwitchToCraft);
            AddCommand(commandService, 0x1103, ExecuteReviewCode);
            AddCommand(commandService, 0x1104, ExecuteExplainCode);
            AddCommand(commandService, 0x1105, ExecuteGenerateTest);
            AddCommand(commandService, 0x1106, ExecuteFixCode);
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static KeyboardShortcutCommands Instance
        {
            // Null until InitializeAsync completes; only that method assigns it, through the
            // private setter.
            get;
            private set;
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package</param>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Switch to the main thread - this is required for command service
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

            // The service is fetched after the switch to the main thread, and anything that is not
            // an OleMenuCommandService becomes null here.
            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            Instance = new KeyboardShortcutCommands(package, commandService);
        }

        /// <summary>
        /// Adds a command handler
        /// </summary>
        private void AddCommand(OleMenuCommandService commandService, int commandId, EventHandler handler)
        {
            // Each command is keyed by the shared CommandSet GUID plus its numeric ID. A
            // MenuCommand starts enabled and visible and nothing here changes that, so its handler
            // runs whenever the shell invokes it.
            var menuCommandID = new CommandID(CommandSet, commandId);
            var menuItem = new MenuCommand(handler, menuCommandID);
            commandService.AddCommand(menuItem);
        }

        /// <summary>
        /// Checks the when condition for a command based on keybinding rules
        /// </summary>
        /// <param name="command">Command ID to check</param>
        /// <returns>True if condition is satisfied; false otherwise</returns>
        private bool CheckCommandWhenCondition(string command)
        {
            // Fails open: a missing service, no rules, or any exception all return true. Execution
            // is blocked only when rules exist and every one of them has a when condition that
            // evaluates false.
            try
            {
                // The service is resolved on every call, and a null result allows the command
                // after logging a warning.
                var bindingService = MefBootstrapper.Resolve<KeyBindingCommandService>();
                if (bindingService == null)
                {
                    Logger.Warn(typeof(KeyboardShortcutCommands), $"KeyBindingCommandService not available for command: {command}");
                    return true; // If service not available, allow execution
                }

                var rules = bindingService.GetRulesForCommand(command);
                if (rules == null || rules.Count == 0)
                {
                    // No rules defined, allow execution
                    return true;
                }

                // Check if any rule with 'when' condition is satisfied
                foreach (var rule in rules)
                {
                    // A null real rule counts as having no when condition and allows execution at
                    // once. With rules [A: when false, B: no condition], A is logged and skipped
                    // and B returns true. With [A: false, B: false] the loop ends and false is
                    // returned.
                    var realRule = rule.GetRealRule();
                    if (realRule != null && !realRule.Evaluate())
                    {
                        // Logs the rule's Key, so the log shows which binding was rejected before
                        // the next rule is tried.
                        Logger.Info(typeof(KeyboardShortcutCommands), $"Command '{command}' when condition not satisfied for key: {rule.Key}");
                        continue;
                    }
                    // If a rule has no when condition or when condition is satisfied, allow execution
                    return true;
                }

                // All rules with when conditions failed
                Logger.Info(typeof(KeyboardShortcutCommands), $"All when conditions failed for command: {command}");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(KeyboardShortcutCommands), $"Error checking when condition for command '{command}': {ex.Message}");
                // Errors are logged with the message only and the command is allowed, the same as
                // when the service is missing.
                return true; // If error occurs, allow execution
            }
        }

        /// <summary>
        /// Executes a command with when-condition check and argument support
        /// </summary>
        private bool ExecuteCommandWithCheck(string command, List<object> args, string actionName)
        {
            ThreadHelper.ThrowIfNotOnUIThread($"ExecuteCommandWithCheck");

            try
            {
                if (!CheckCommandWhenCondition(command))
                {
                    Logger.Info(typeof(KeyboardShortcutCommands), $"{actionName}: Command '{command}' when condition not satisfied, skipping execution");
                    return false;
                }

                // Execute command with arguments if provided
                if (args != null && args.Count > 0)
                {
                    ExtHostCommands.executeCommand(command, args);
                }
                else
                {
                    ExtHostCommands.executeCommand(command, null);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(KeyboardShortcutCommands), $"{actionName}: Failed to execute command '{command}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Executes the trigger completion command
        /// </summary>
        private void ExecuteTriggerCompletion(object sender, EventArgs e)
        {
            // This check sits outside the try, so a call from a background thread throws to the
            // caller instead of being logged below.
            ThreadHelper.ThrowIfNotOnUIThread($"ExecuteTriggerCompletion");

            try
            {
                // Trigger inline completion manually
                ThreadHelper.JoinableTaskFactory.Run(async () =>
                {
                    // JoinableTaskFactory.Run blocks the UI thread until the delegate finishes,
                    // and an exception from inside it is rethrown from Run into the catch below.
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                    // Each lookup that yields null ends the handler silently, with no log and
                    // nothing triggered.
                    var componentModel = await package.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
                    if (componentModel != null)
                    {
                        // Get the current text view and trigger completion
                        var editorAdaptersFactory = componentModel.GetService<IVsEditorAdaptersFactoryService>();
                        var textManager = await package.GetServiceAsync(typeof(Microsoft.VisualStudio.TextManager.Interop.SVsTextManager)) 
                            as Microsoft.VisualStudio.TextManager.Interop.IVsTextManager;
                        
                        if (textManager != null && editorAdaptersFactory != null)
                        {
                            // The first argument 1 asks only for a view that has focus, and the
                            // null buffer accepts any buffer, so with no focused editor vsTextView
                            // stays null.
                            textManager.GetActiveView(1, null, out var vsTextView);
                            if (vsTextView != null)
                            {
                                // Converts the IVsTextView to an IWpfTextView, whose property bag
                                // is searched next.
                                var textView = editorAdaptersFactory.GetWpfTextView(vsTextView);
                                if (textView != null)
                                {
                                    // Trigger completion request
                                    if (textView.Properties.TryGetProperty<Action<CompletionScenario>>(
                                        "ExplicitInvocation.EnqueueProposal", out var action))
                                    {
                                        // Requests a proposal with the ExplicitInvocation
                                        // scenario, reached only when the view's property bag
                                        // holds an Action<CompletionScenario> under that key.
                                        // Unlike the other handlers, this one never consults
                                        // keybinding when-rules.
                                        action(CompletionScenario.ExplicitInvocation);
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the shortcut does nothing visible on
                // failure.
                Logger.Error(typeof(KeyboardShortcutCommands), $"Failed to trigger completion: {ex.Message}");
            }
        }

        /// <summary>
        /// Executes the switch to ask mode command
        /// </summary>
        private void ExecuteSwitchToAsk(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread($"ExecuteSwitchToAsk");

            try
            {
                // The when-check uses the same command name that is executed below, so rules bound
                // to switchChatModeV2 decide whether Ask mode opens. On false, neither the window
                // nor the command runs.
                if (!CheckCommandWhenCondition("tencentcloud.codingcopilot.chat.switchChatModeV2"))
                {
                    Logger.Info(typeof(KeyboardShortcutCommands), "SwitchToAsk: Command 'tencentcloud.codingcopilot.chat.switchChatModeV2' when condition not satisfied, skipping execution");
                    return;
                }

                // The tool window is shown first, then the mode command is sent to the extension
                // host.
                PriteDorToolWindow.ShowToolWindow();
                // The mode is passed as a single argument: the string ask wrapped in a
                // LiteralJObject.
                var args = new List<object> { new PriteDor.Extension.MainThread.LiteralJObject<string>("ask") };
                ExtHostCommands.executeCommand("tencentcloud.codingcopilot.chat.switchChatModeV2", args);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(KeyboardShortcutCommands), $"Failed to switch to ask mode: {ex.Message}");
            }
        }

        /// <summary>
        /// Executes the switch to craft mode command
        /// </summary>
        private void ExecuteSwitchToCraft(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread($"ExecuteSwitchToCraft");

            try
            {
                // Craft mode checks and executes switchChatMode, not the V2 name used for Ask, so
                // rules for the two shortcuts are looked up under different command names.
                if (!CheckCommandWhenCondition("tencentcloud.codingcopilot.chat.switchChatMode"))
                {
                    Logger.Info(typeof(KeyboardShortcutCommands), "SwitchToCraft: Command 'tencentcloud.codingcopilot.chat.switchChatMode' when condition not satisfied, skipping execution");
                    return;
                }

                PriteDorToolWindow.ShowToolWindow();
                // Same single-argument shape as Ask, carrying craft instead.
                var args = new List<object> { new PriteDor.Extension.MainThread.LiteralJObject<string>("craft") };
                ExtHostCommands.executeCommand("tencentcloud.codingcopilot.chat.switchChatMode", args);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(KeyboardShortcutCommands), $"Failed to switch to craft mode: {ex.Message}");
            }
        }

        /// <summary>
        /// Executes the review code command
        /// </summary>
        private void ExecuteReviewCode(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread($"ExecuteReviewCode");

            try
            {
                // Review, Explain, Generate Test and Fix share this shape: when-check, show the
                // window, then execute the named command with null arguments.
                if (!CheckCommandWhenCondition("tencentcloud.codingcopilot.chat.reviewCode"))
                {
                    Logger.Info(typeof(KeyboardShortcutCommands), "ReviewCode: Command 'tencentcloud.codingcopilot.chat.reviewCode' when condition not satisfied, skipping execution");
                    return;
                }

                PriteDorToolWindow.ShowToolWindow();
                ExtHostCommands.executeCommand("tencentcloud.codingcopilot.chat.reviewCode", null);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(KeyboardShortcutCommands), $"Failed to review code: {ex.Message}");
            }
        }

        /// <summary>
        /// Executes the explain code command
        /// </summary>
        private void ExecuteExplainCode(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread($"ExecuteExplainCode");

            try
            {
                // Checks explainCode rules; a false result is logged and the window is left as it
                // is.
                if (!CheckCommandWhenCondition("tencentcloud.codingcopilot.chat.explainCode"))
                {
                    Logger.Info(typeof(KeyboardShortcutCommands), "ExplainCode: Command 'tencentcloud.codingcopilot.chat.explainCode' when condition not satisfied, skipping execution");
                    return;
                }

                PriteDorToolWindow.ShowToolWindow();
                ExtHostCommands.executeCommand("tencentcloud.codingcopilot.chat.explainCode", null);
            }
            catch (Exception ex)
            {
                // Exceptions from showing the window or from the extension host call are logged
                // and swallowed.
                Logger.Error(typeof(KeyboardShortcutCommands), $"Failed to explain code: {ex.Message}");
            }
        }

        /// <summary>
        /// Executes the generate test command
        /// </summary>
        private void ExecuteGenerateTest(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread($"ExecuteGenerateTest");

            try
            {
                // The command name is generateTests, plural, for both the when-check and the call.
                if (!CheckCommandWhenCondition("tencentcloud.codingcopilot.chat.generateTests"))
                {
                    Logger.Info(typeof(KeyboardShortcutCommands), "GenerateTest: Command 'tencentcloud.codingcopilot.chat.generateTests' when condition not satisfied, skipping execution");
                    return;
                }

                PriteDorToolWindow.ShowToolWindow();
                ExtHostCommands.executeCommand("tencentcloud.codingcopilot.chat.generateTests", null);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(KeyboardShortcutCommands), $"Failed to generate test: {ex.Message}");
            }
        }

        /// <summary>
        /// Executes the fix code command
        /// </summary>
        private void ExecuteFixCode(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread($"ExecuteFixCode");

            try
            {
                // fixCode rules gate this shortcut in the same way as in the other chat handlers.
                if (!CheckCommandWhenCondition("tencentcloud.codingcopilot.chat.fixCode"))
                {
                    Logger.Info(typeof(KeyboardShortcutCommands), "FixCode: Command 'tencentcloud.codingcopilot.chat.fixCode' when condition not satisfied, skipping execution");
                    return;
                }

                PriteDorToolWindow.ShowToolWindow();
                // If this call throws after the window has been shown, the window stays open and
                // only the error is logged.
                ExtHostCommands.executeCommand("tencentcloud.codingcopilot.chat.fixCode", null);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(KeyboardShortcutCommands), $"Failed to fix code: {ex.Message}");
            }
        }
    }
}
