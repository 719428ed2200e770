/*
 * Collects stateless static helpers for small conversions and environment lookups: text forms of
 * values, the assembly's folder, the Visual Studio UI language, list tails, the process id and
 * shell-opening a URL. No method shares state with another. Only GetVsLocale has a calling rule:
 * it must run on the UI thread.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Process = System.Diagnostics.Process;

namespace PriteDor.Extension.Utilities
{
    public class CommonUtilities
    {
        /// <summary>
        /// 将布尔值转换为小写字符串
        /// </summary>
        public static string Bool2String(bool val)
        {
            // bool.ToString gives "True" or "False", so lowering it yields "true" or "false", the
            // spelling JSON and script code expect.
            return val.ToString().ToLower();
        }

        /// <summary>
        /// 将路径转换为统一资源定位符（URL）
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string Path2Uri(string path)
        {
            // 检查路径是否为有效的绝对URI
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri))
            {
                return uri.ToString();
            }
            // A relative or malformed path gives an empty string rather than null, so callers can
            // test the result with string.IsNullOrEmpty.
            return "";
        }

        /// <summary>
        /// 获取当前程序集的文件夹路径
        /// </summary>
        public static string GetAssemblyFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// 获取当前VS界面语言
        /// </summary>
        public static string GetVsLocale()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // DTE is a COM automation object, which is why the UI-thread check above must pass
            // before this lookup.
            var dte2 = (DTE2)Package.GetGlobalService(typeof(DTE));
            if (dte2 == null)
            {
                return "en"; // 默认使用英文
            }
            
            var cultureInfo = new CultureInfo(dte2.LocaleID);
            // LocaleID is a Windows LCID. For example, 2052 becomes "zh-CN" and is returned as is,
            // while 1033 becomes "en-US", which contains "en-" and collapses to "en".
            return cultureInfo != null && !string.IsNullOrEmpty(cultureInfo.Name) && !cultureInfo.Name.Contains("en-")
                ? cultureInfo.Name 
                : "en";
        }

        public static string GenerateUuid()
        {
            // The "N" format gives 32 hex digits with no hyphens or braces.
            return Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// 获取数组后N个item
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static List<T> GetLastNItems<T>(List<T> list, int count)
        {
            if(count > list.Count)
            {
                // When count is larger than the list, the same list instance comes back, not a
                // copy.
                return list;
            }
            // For a list of 5 items and a count of 2, this skips 3 and returns the last two items
            // in a new list.
            return list.Skip(list.Count - count).ToList();
        }

        public static int GetCurrentProcessId()
        {
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                return currentProcess?.Id ?? 0;
            }
            catch
            {
                // 0 is the sentinel for "unknown" on both the null and the exception path.
                return 0;
            }
        }

        /// <summary>
        /// 打开URL（使用系统默认浏览器打开）
        /// </summary>
        /// <param name="url">要打开的URL</param>
        public static void OpenUrl(string url)
        {
            // UseShellExecute lets the operating system hand the URL to its registered default
            // handler instead of treating it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
                Verb = "open"
            });
        }

    }
}
