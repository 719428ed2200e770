using System;
using System.Diagnostics;

namespace PriteDor.Extension.Logging
{
    /// <summary>
    /// Static log entry point. Messages go to the output window once one is set, and to the trace
    /// listeners before that.
    /// </summary>
    public static class Logger
    {
        private static ICopilotOutputWindow s_outputWindow;

        public static void SetOutputWindow(ICopilotOutputWindow outputWindow)
        {
            s_outputWindow = outputWindow;
        }

        public static void Info(Type source, string message) => Write(source, message, LogLevel.Info);

        public static void Warn(Type source, string message) => Write(source, message, LogLevel.Warning);

        public static void Error(Type source, string message) => Write(source, message, LogLevel.Error);

        private static void Write(Type source, string message, LogLevel level)
        {
            var category = source?.Name ?? string.Empty;
            var outputWindow = s_outputWindow;
            if (outputWindow == null)
            {
                Trace.WriteLine($"[{level}] [{category}] {message}");
                return;
            }
            _ = outputWindow.LogMessageAsync(message, true, category, level);
        }
    }
}
