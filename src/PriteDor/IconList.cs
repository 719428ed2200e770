/*
 * Maps fixed icon keys to relative SVG paths, each with a dark and a light variant, and exposes
 * them through the single shared instance's read-only indexer.
 */
using System.Collections.Generic;

namespace PriteDor
{
    public class IconList
    {
        /// <summary>
        /// Keys are compared with the default case-sensitive comparer, so a key that differs only
        /// in case is not found. Values are relative paths with backslash separators.
        /// </summary>
        private static readonly Dictionary<string, string> _iconMap = new Dictionary<string, string>()
        {
            { "COPILOT_CODINGCOPILOT_NEW_CHAT_DARK", "icons\\chat\\new_chat_dark.svg" },
            { "COPILOT_CODINGCOPILOT_HISTORY_DARK", "icons\\copilot_history_dark.svg" },
            { "COPILOT_CODINGCOPILOT_MCP_DARK", "icons\\mcp\\mcp_market_dark.svg" },
            { "COPILOT_SETTINGS_GEAR_DARK", "icons\\statusbar\\popup\\settings_dark.svg" },
            { "COPILOT_CODINGCOPILOT_MORE_DARK", "icons\\statusbar\\popup\\more_stroke_dark.svg" },
            { "COPILOT_CODINGCOPILOT_RULES_DARK", "icons\\statusbar\\popup\\rules_dark.svg" },
            { "COPILOT_CODINGCOPILOT_NEW_CHAT_LIGHT", "icons\\chat\\new_chat.svg" },
            { "COPILOT_CODINGCOPILOT_HISTORY_LIGHT", "icons\\copilot_history.svg" },
            { "COPILOT_CODINGCOPILOT_MCP_LIGHT", "icons\\mcp\\mcp_market.svg" },
            { "COPILOT_SETTINGS_GEAR_LIGHT", "icons\\statusbar\\popup\\settings.svg" },
            { "COPILOT_CODINGCOPILOT_MORE_LIGHT", "icons\\statusbar\\popup\\more_stroke.svg" },
            { "COPILOT_CODINGCOPILOT_RULES_LIGHT", "icons\\statusbar\\popup\\rules_light.svg" },
        };

        public static IconList Instance { get; } = new IconList();
        /// <summary>
        /// The private constructor leaves Instance as the only way to reach the indexer.
        /// </summary>
        private IconList() { }

        /// <summary>
        /// Returns null for an unknown key instead of throwing, but a null key still throws
        /// ArgumentNullException from TryGetValue.
        /// </summary>
        public string this[string key] => _iconMap.TryGetValue(key, out var val) ? val : null;
    }
}
