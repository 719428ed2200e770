/*
 * Shows a modal Visual Studio message box for a $showMessage request and replies with the handle
 * of the choice the user picked. The fourth argument lists the caller's choices, and their count
 * picks the buttons: two gives OK/Cancel, three gives Yes/No/Cancel, and any other count gives a
 * single OK. The button the user pressed is mapped back to a choice by its position. When no
 * choice matches, or anything fails, the reply is null.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriteDor.Extension.MainThread.Message
{
    /// <summary>
    /// MainThreadMessageService - 对应TypeScript版本的MainThreadMessageService
    /// 处理消息框相关的操作
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    class MainThreadMessageService : MainThreadProxy, IMainThreadProxy
    {
        // Method name constants - must match TypeScript MainThreadMessageServiceMethods
        private const string SHOW_MESSAGE = "$showMessage";
        
        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            if (method == SHOW_MESSAGE)
            {
                ShowMessage(args, sendResponseCallback);
            }
            else
            {
                throw new NotSupportedException($"Method {method} is not supported.");
            }
        }
        
        // $showMessage(severity: number, message: string, commands: MainThreadMessageOptions | undefined, options: INotificationOptions | undefined | null): INotificationHandle;
        private void ShowMessage(JArray args, Action<JToken> sendResponseCallback)
        {
            // Fewer than four arguments get an immediate null reply, because the choices sit at
            // index 3.
            if (args == null || args.Count < 4)
            {
                sendResponseCallback(null);
                return;
            }
            
            // Any exception from here on is turned into a null reply, including the UI-thread
            // check throwing when this runs off the UI thread.
            try
            {
                string message = args[1].ToString();
                // If args[3] is not a JSON array, the cast yields null and Select throws, which
                // ends in the catch's null reply.
                var handleItems = (args[3] as JArray).Select(item => item.ToObject<MessageHandlerItem>()).ToList();
                
                // 现在已经在主线程，可以直接调用UI方法
                ThreadHelper.ThrowIfNotOnUIThread("ShowMessage");

                var buttonType = OLEMSGBUTTON.OLEMSGBUTTON_OK;
                if (handleItems.Count == 2)
                {
                    buttonType = OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL;
                }
                else if (handleItems.Count == 3)
                {
                    buttonType = OLEMSGBUTTON.OLEMSGBUTTON_YESNOCANCEL;
                }

                var result = VsShellUtilities.ShowMessageBox(
                    ServiceProvider.GlobalProvider,
                    string.Empty,
                    message,
                    OLEMSGICON.OLEMSGICON_INFO,
                    buttonType,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST
                );

                // generate options for response

                var result_value = -99;
                if (handleItems.Count > 0)
                {
                    // ShowMessageBox returns Win32 button ids, which equal the DialogResult values
                    // compared here (OK 1, Cancel 2, Yes 6, No 7). For example, with three
                    // choices, pressing No returns 7, so the reply is handleItems[1].Handle.
                    switch (result)
                    {
                        case (int)DialogResult.OK:
                            result_value = handleItems[0].Handle;
                            break;
                            
                        case (int)DialogResult.Cancel:
                            // Cancel is the second choice in an OK/Cancel box and the third in a
                            // Yes/No/Cancel box. In any other layout it matches no choice.
                            if (buttonType == OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL && handleItems.Count > 1)
                            {
                                result_value = handleItems[1].Handle;
                            }
                            else if (buttonType == OLEMSGBUTTON.OLEMSGBUTTON_YESNOCANCEL && handleItems.Count > 2)
                            {
                                result_value = handleItems[2].Handle;
                            }
                            break;
                            
                        case (int)DialogResult.Yes:
                            result_value = handleItems[0].Handle;
                            break;
                            
                        case (int)DialogResult.No:
                            if (handleItems.Count > 1)
                            {
                                result_value = handleItems[1].Handle;
                            }
                            break;
                            
                        // Any other returned value falls back to the first choice.
                        default:
                            result_value = handleItems[0].Handle;
                            break;
                    }
                }

                // -99 means no choice matched, as with an empty choice list, and is sent as null.
                if (result_value != -99)
                {
                    sendResponseCallback(result_value);
                }
                else
                {
                    sendResponseCallback(null);
                }
            }
            catch (Exception)
            {
                sendResponseCallback(null);
            }
        }
    }

}
