using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using PriteDor.Extension.Views.ToolWindow;

namespace PriteDor
{
    /// <summary>
    /// Command handler for the button on the package's toolbar: opens the chat
    /// </summary>
    internal sealed class ToolbarButtonCommand
    {
        /// <summary>
        /// Command ID of the toolbar button
        /// </summary>
        public const int CommandId = 0x0100; // 256

        /// <summary>
        /// Command menu group (command set GUID)
        /// </summary>
        public static readonly Guid CommandSet = new Guid("8FFC1F5E-07B5-4D27-ABB6-0A221A1373C3");

        /// <summary>
        /// VS Package that provides this command
        /// </summary>
        private readonly AsyncPackage package;

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolbarButtonCommand"/> class.
        /// </summary>
        /// <param name="package">Owner package</param>
        /// <param name="commandService">Command service to add command to</param>
        private ToolbarButtonCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            // An OleMenuCommand, so that ExtensionGlobalInfoManager.RegisterMenuTextUpdates, which
            // runs later under the same ID ("MyToolbar"), can set the button's text.
            var menuCommandID = new CommandID(CommandSet, CommandId);
            var menuItem = new OleMenuCommand(this.Execute, menuCommandID);
            commandService.AddCommand(menuItem);
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static ToolbarButtonCommand Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package</param>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Switch to the main thread - this is required by OleMenuCommandService
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            Instance = new ToolbarButtonCommand(package, commandService);
        }

        /// <summary>
        /// This function is the callback used to execute the command when the toolbar button is clicked.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event args</param>
        private void Execute(object sender, EventArgs e)
        {
            PriteDorToolWindow.ShowToolWindow();
        }
    }
}
