/*
 * Holds the extension's single display status and raises StatusChange whenever it is set. The
 * server start result, authentication flag and status are kept in static fields, so every
 * StatusManager instance reads and writes the same values. The events belong to the instance that
 * raises them. Each public method works out a STATUS from those fields and passes it to
 * UpdateStatus.
 */
using System;

using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell.Interop;


using System.ComponentModel.Composition;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Web;

namespace PriteDor.Extension.Status
{
    [Export(typeof(IStatusManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class StatusManager : IStatusManager
    {
        public enum STATUS
        {
            NOT_SIGNED = 0,
            ERROR = 1,
            SIGNED = 2,
            SIGNED_DEACTIVE = 3,
            LOADING = 4,
            STOP_LOADING = 5, 
            UPDATE = 6,
        }

        public event EventHandler<STATUS> StatusChange;
        public event EventHandler<Boolean> AuthChange;


        private static STATUS s_status;
        private static bool s_serverInitFinish;
        private static bool s_serverStatus;
        private static bool s_authStatus;

        public STATUS GetStatus() => s_status;

        public void StartServer(bool success)
        {
            s_serverInitFinish = true;
            s_serverStatus = success;

            // A successful start leaves the status unchanged; only a failure forces ERROR.
            if (!s_serverStatus)
                UpdateStatus(STATUS.ERROR);
        }

        public void SetActivated(bool activated)
        {
            // Ignored entirely until s_authStatus is true. A failed server start then outranks the
            // activation flag.
            if (!s_authStatus)
                return;
            if (s_serverInitFinish && !s_serverStatus)
            {
                UpdateStatus(STATUS.ERROR);
                return;
            }
            UpdateStatus(activated ? STATUS.SIGNED : STATUS.SIGNED_DEACTIVE);
        }

        public void Loading(bool loading)
        {
            // Stopping reports STOP_LOADING rather than restoring whatever status preceded
            // LOADING.
            UpdateStatus(loading ? STATUS.LOADING : STATUS.STOP_LOADING);
        }

        private void UpdateStatus(STATUS status)
        {
            s_status = status;
            // The field is set before the event fires, so handlers calling GetStatus see the new
            // value.
            StatusChange?.Invoke(this, status);
        }

        public void RefreshDocumentDidOpen()
        {
            // Checks run in priority order: server not finished gives LOADING, a failed start
            // gives ERROR, authenticated gives SIGNED, and anything else gives NOT_SIGNED.
            if (!s_serverInitFinish)
            {
                UpdateStatus(STATUS.LOADING);
                return;
            }

            if (!s_serverStatus)
            {
                UpdateStatus(STATUS.ERROR);
                return;
            }

            if (s_authStatus)
            {
                UpdateStatus(STATUS.SIGNED);
    
                return;
            }

            UpdateStatus(STATUS.NOT_SIGNED);
        }

    }
}
