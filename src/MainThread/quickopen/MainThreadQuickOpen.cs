using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.UI.SelectModal;

namespace PriteDor.Extension.MainThread.quickopen
{
    /// <summary>
    /// Shows the host's quick picks in the select modal and reports the pick back through
    /// ExtHostQuickOpen.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    internal class MainThreadQuickOpen : MainThreadProxy, IMainThreadProxy
    {
        private const string CREATE_OR_UPDATE = "$createOrUpdate";
        private const string DISPOSE = "$dispose";

        /// <summary>
        /// The host sends each quick pick's state in parts (items, title, visible), so the parts
        /// are kept per session id until the pick is visible and has items.
        /// </summary>
        private readonly ConcurrentDictionary<int, QuickPickSession> _sessions = new ConcurrentDictionary<int, QuickPickSession>();

        private class QuickPickSession
        {
            public List<QuickPickItem> Items;
            public string Title;
            public bool Visible;
            public bool Shown;
        }

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case CREATE_OR_UPDATE:
                    CreateOrUpdate(args[0] as JObject);
                    sendResponseCallback(null);
                    break;
                case DISPOSE:
                    _sessions.TryRemove(args[0].Value<int>(), out _);
                    sendResponseCallback(null);
                    break;
            }
        }

        /// <summary>
        /// args[0] is {id, type, title, placeholder, items, visible, ...}; only the fields present
        /// change the session. Separators are not items and are left out, and the title falls
        /// back to the placeholder.
        /// </summary>
        private void CreateOrUpdate(JObject param)
        {
            var sessionId = param["id"].Value<int>();
            var session = _sessions.GetOrAdd(sessionId, _ => new QuickPickSession());
            if (param["items"] is JArray items)
            {
                session.Items = items.Where(i => i["type"]?.ToString() != "separator").Select(i => i.ToObject<QuickPickItem>()).ToList();
            }
            session.Title = param.Value<string>("title") ?? param.Value<string>("placeholder") ?? session.Title;
            if (param["visible"] != null)
            {
                session.Visible = param["visible"].Value<bool>();
            }

            if (session.Visible && !session.Shown && session.Items?.Count > 0)
            {
                session.Shown = true;
                Task.Run(() => ShowQuickPickAsync(sessionId, session));
            }
        }

        /// <summary>
        /// The modal closes on a pick, so a pick is reported as selected and accepted; closing it
        /// without a pick hides the quick pick.
        /// </summary>
        private async Task ShowQuickPickAsync(int sessionId, QuickPickSession session)
        {
            QuickPickItem picked = null;
            await SelectModal.ShowAsync(session.Items, string.IsNullOrEmpty(session.Title) ? "请选择" : session.Title, item => picked = item);
            session.Visible = false;
            session.Shown = false;

            if (picked != null)
            {
                ExtHostQuickOpen.OnDidChangeSelection(sessionId, new List<int> { picked.Handle });
                ExtHostQuickOpen.OnDidAccept(sessionId);
            }
            else
            {
                ExtHostQuickOpen.OnDidHide(sessionId, null);
            }
        }
    }
}
