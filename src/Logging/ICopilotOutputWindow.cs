using System.Threading.Tasks;

namespace PriteDor.Extension.Logging
{
    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// The extension's pane in Visual Studio's Output window.
    /// </summary>
    public interface ICopilotOutputWindow
    {
        Task LogMessageAsync(string message, bool appendNewLine, string category, LogLevel level);
    }
}
