/*
 * Tells the main process the color theme changed by sending the theme type string over RPC,
 * without waiting for a reply.
 */
using Newtonsoft.Json.Linq;
using System.Xml.XPath;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.ExtHost.Theming
{
    public class ExtHostTheming
    {
        public static void OnColorThemeChange(string themeType)
        {
            JArray arguments = new JArray(
                themeType
            );
            RPCControllerHelper.GetRPCController().SendRequest("ExtHostTheming", "$onColorThemeChange", arguments, null);
        }
    }
}
