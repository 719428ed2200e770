using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.Views.ToolWindow;

namespace PriteDor
{
    /// <summary>
    /// Command handler for opening the chat
    /// </summary>
    internal sealed class OpenChat
    {
        /// <summary>
        /// Command ID for opening chat
        /// </summary>
        public const int CommandId = 0x0100; // 256

        /// <summary>
        /// Command menu group (command set GUID)
        /// </summary>
        public static readonly Guid CommandSet = new Guid("5eda21d5-6747-4b1a-88eb-31c4c52b0fad");

        /// <summary>
        /// VS Package that provides this command
        /// </summary>
        private readonly AsyncPackage package;

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenChat"/> class.
        /// </summary>
        /// <param name="package">Owner package</param>
        /// <param name="commandService">Command service to add command to</param>
        private OpenChat(AsyncPackage package, OleMenuCommandService commandService)
        {
            // Both arguments are required; a null command service means the menu service was not
            // an OleMenuCommandService.
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            // CommandSet and CommandId together must match the command declared for the menu item,
            // or Execute is never called.
            var menuCommandID = new CommandID(CommandSet, CommandId);
            var menuItem = new MenuCommand(this.Execute, menuCommandID);
            commandService.AddCommand(menuItem);
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static OpenChat Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the service provider from the owner package.
        /// </summary>
        private Microsoft.VisualStudio.Shell.IAsyncServiceProvider ServiceProvider => package;

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package</param>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Switch to the main thread - this is required by OleMenuCommandService
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

            // The "as" cast yields null if the service is of another type, and the constructor
            // then throws.
            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            // Set only after registration succeeds, so Instance stays null if InitializeAsync
            // fails.
            Instance = new OpenChat(package, commandService);
        }

        /// <summary>
        /// This function is the callback used to execute the command when the menu item is clicked.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event args</param>
        private void Execute(object sender, EventArgs e)
        {
            // Only opens the chat window; no when-condition is checked here, unlike the keyboard
            // shortcut commands.
            PriteDorToolWindow.ShowToolWindow();
        }
    }
}
