namespace PriteDor.Extension.Utilities
{
    public static class LanguageUtils
    {
        /// <summary>
        /// The file extension, without its dot, for a language id; empty when none is known.
        /// The reverse of the converter's file-extension-to-language map.
        /// </summary>
        public static string GetLanguageSuffix(string language)
        {
            switch (language?.ToLowerInvariant())
            {
                case "csharp":
                    return "cs";
                case "vb":
                    return "vb";
                case "cpp":
                    return "cpp";
                case "xml":
                    return "xml";
                case "json":
                    return "json";
                case "javascript":
                    return "js";
                case "typescript":
                    return "ts";
                case "html":
                    return "html";
                case "css":
                    return "css";
                case "plaintext":
                    return "txt";
                default:
                    return string.Empty;
            }
        }
    }
}
