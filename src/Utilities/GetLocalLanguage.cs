/*
 * Maps the thread's current UI culture to one of three language codes and uses that code to choose
 * localized default text for two menu keys. The culture is re-read on every call, so nothing is
 * cached.
 */
using System;
using System.Globalization;

namespace PriteDor.Extension.Utilities
{
    public class GetLocalLanguage
    {
        public static string GetSystemLanguage()
        {
            var cultureInfo = CultureInfo.CurrentUICulture;
            string languageCode = cultureInfo.Name;

            // 将语言代码映射到支持的语言
            if (languageCode.Contains("zh-Hans") || languageCode.StartsWith("zh-CN"))
            {
                return "zh-cn";
            }
            else if (languageCode.Contains("zh-Hant") || languageCode.StartsWith("zh-TW") || languageCode.StartsWith("zh-HK"))
            {
                return "zh-tw";
            }

            return "en";
        }
        public static string GetMenuDefaultText(string key)
        {
            // Each call recomputes the language, so a culture change on the calling thread takes
            // effect on the next call.
            string systemLanguage = GetSystemLanguage();
            string resultText;
            switch (key)
            {
                case "openChat":
                    switch (systemLanguage)
                    {
                        case "zh-cn":
                            resultText = "打开对话"; // 简体中文
                            break;
                        case "zh-tw":
                            resultText = "打開對話"; // 繁体中文
                            break;
                        default:
                            resultText = "Open Chat"; // 英文
                            break;
                    }
                    break;
                case "newChat":
                    switch (systemLanguage)
                    {
                        case "zh-cn":
                            resultText = "新建对话"; // 简体中文
                            break;
                        case "zh-tw":
                            resultText = "新建對話"; // 繁体中文
                            break;
                        default:
                            resultText = "New Chat"; // 英文
                            break;
                    }
                    break;
                // An unknown key yields an empty string, not null, whatever the language.
                default:
                    resultText = string.Empty;
                    break;
            }
            return resultText;
        }
    }
}
