using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace PriteDor.Extension.Utilities
{
    /// <summary>
    /// Fusion 文本工具类
    /// </summary>
    public static class FusionTextUtils
    {
        /// <summary>
        /// 添加插件名称前缀
        /// </summary>
        /// <param name="text">原始文本</param>
        /// <param name="connector">连接符，为 null 时使用 '.'</param>
        /// <returns></returns>
        private static readonly string pluginName = "codingcopilot";
        /// <summary>
        /// A null connector defaults to "."; e.g. ("error", "-") gives "codingcopilot-error".
        /// </summary>
        public static string WithPluginNamePrefix(string text, string connector)
        {
            connector = connector ?? ".";
            return $"{pluginName}{connector}{text}";
        }

        /// <summary>
        /// 将图标名称转换为 VSCode 图标格式
        /// </summary>
        /// <param name="iconName">图标名称</param>
        /// <returns></returns>
        public static string ToVSCodeIcon(string iconName)
        {
            // Wraps the name in codicon syntax, e.g. "logo" becomes "$(logo)".
            return $"$({iconName})";
        }

        // Common Fusion icons (格式：$(codingcopilot-*))
        public static readonly string ERROR_ICON = ToVSCodeIcon(WithPluginNamePrefix("error","-"));   // $(codingcopilot-error)
        public static readonly string ACTIVE_ICON = ToVSCodeIcon(WithPluginNamePrefix("logo","-"));   // $(codingcopilot-logo)
        public static readonly string LOADING_ICON = ToVSCodeIcon("loading~spin");// $(loading~spin)
        public static readonly string DISABLE_ICON = ToVSCodeIcon(WithPluginNamePrefix("disable", "-")); // $(codingcopilot-disable)
        public static readonly string WARNING_ICON = ToVSCodeIcon(WithPluginNamePrefix("warning", "-")); // $(codingcopilot-warning)

        /// <summary>
        /// 封装原本的getStateInfo函数
        /// 解析可能包含多个图标和非图标文本的字符串，返回图标名称集合和剩余文本
        /// </summary>
        /// <param name="text">输入字符串，可能包含多个图标表达式与自由文本</param>
        /// <returns>Tuple(图标名称列表，剩余文本)</returns>
        /// <example>
        /// 输入: "$(icon1)$(icon2)$(icon3) Hello World"
        /// 输出: (["icon1","icon2","icon3"], "Hello World")
        /// </example>
        public static Tuple<List<string>, string> ExtractIconAndText(string text)
        {
            var foundIcons = new List<string>();
            // 多次匹配 $(icon) 形式图标
            var regex = new Regex(@"\$\(([A-Za-z0-9-]+(?:~[A-Za-z0-9-]+)?)\)", RegexOptions.CultureInvariant);
            var matches = regex.Matches(text);
            int lastEnd = 0;
            foreach (Match m in matches)
            {
                foundIcons.Add(m.Groups[1].Value);
                // Only the end of the last match counts; text between icons is dropped, so "$(a) x
                // $(b) y" gives ["a","b"] and "y".
                lastEnd = m.Index + m.Length;
            }

            // 最后一个图标之后的部分 Trim 后作为文本
            var rest = text.Substring(lastEnd).Trim();
            return Tuple.Create(foundIcons, rest);
        }

        /// <summary>
        /// 判断文本中是否包含指定图标
        /// </summary>
        public static bool ContainsIcon(string text, string icon)
        {
            // A plain substring test, so it also matches an icon embedded in a longer token.
            return text != null && text.Contains(icon);
        }
    }
}
