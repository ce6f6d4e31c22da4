/*
 * A message server for one clipboard connection, sitting between the remote peer and the local
 * clipboard services. The constructor registers an RPC target and a database target built from
 * ClipboardServer's directories, so remote calls reach the RPC handlers and table reads reach the
 * clipboard datasets. OnConnect adds the server to ClipboardMessageServerManager and makes it its
 * own ReplyTarget, which the datasets cast back to reach DataObject; OnDisconnect removes it from
 * the manager. GetClipboard pulls the peer's clipboard and PutClipboard pushes the local one, each
 * by combining one RPC with a ClipboardServices call. DataObject and DataObjectUsesMessageServer
 * form the state shared with the datasets and RPC handlers.
 */
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using System;
using System.Threading.Tasks;
using Proxy.Mono.Common.PrxDataObject;

namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardMessageServer : MessageServer
    {
        /// <summary>
        /// Consumed once: each callback clears it before calling StopClipboard, so only the first
        /// callback to see it set stops the clipboard.
        /// </summary>
        private bool m_bStopClipboardArmed;
        private PrxCriticalSection m_sec = new PrxCriticalSection();

        private InstanceLogger instanceLogger;

        public ClipboardMessageServer(Guid? id = null) : base(id)
        {
            this.RegisterRequestTarget(
                ClipboardCommand.clsRpcService,
                new RpcServer(
                    ClipboardServer.Instance.RpcDirectory));
            this.RegisterRequestTarget(
                ClipboardCommand.clsDataService,
                new DbServer(
                    ClipboardServer.Instance.DbDirectory));

            this.AutoStop = false;
            // With this flag false, the data and format datasets may read DataObject.
            this.DataObjectUsesMessageServer = false;
        }

        public async Task<int> GetClipboard()
        {
            int hr = HRESULT.S_OK;
            // The remote side must capture its own clipboard first. Its content is fetched only
            // when that RPC succeeds, and otherwise the failure code is returned.
            if (HRESULT.SUCCEEDED(hr = await new RpcClient(this, ClipboardCommand.clsFnCaptureLocalClipboard).InvokeAsync().ConfigureAwait(false)))
            {
                hr = await ClipboardServer.Instance.ClipboardServices.GetClientClipboard(this);
            }
            return hr;
        }

        public async Task<int> PutClipboard()
        {
            // DataObject is set and the flag cleared before the RPC, so the data and format
            // datasets already serve the new capture when the remote request arrives.
            this.DataObject = await ClipboardServer.Instance.ClipboardServices.CaptureLocalClipboard().ConfigureAwait(false);
            this.DataObjectUsesMessageServer = false;
            return await new RpcClient(this, ClipboardCommand.clsFnGetClientClipboard).InvokeAsync().ConfigureAwait(false);
        }

        public bool AutoShareClipboard { get; set; } = false;

        public void EnableClipboard(bool fbEnable)
        {
            if (fbEnable)
            {
                this.application.RequestStartIncoming();
            }
            else
            {
                // Disabling stops incoming data and clears the outgoing stream before the stop
                // sequence is sent.
                this.application.RequestStopIncoming();
                this.application.ResetOutgoingStream();

                // Ask the remote side to tell me the input stream stopped
                this.application.SendMediumStopSequence();
            }
        }

        protected override void OnConnect()
        {
            // When this is the first server registered, the manager turns on contents-changed
            // events.
            ClipboardMessageServerManager.Instance.RegisterMessageServer(this);

            // The datasets and RPC handler cast ReplyTarget back to ClipboardMessageServer to
            // reach DataObject, so it must point at the server itself.
            this.ReplyTarget = this;
        }

        protected override void OnRequestStart()
        {
            // Stop any clipboard requests
            if (m_bStopClipboardArmed)
            {
                m_bStopClipboardArmed = false;
                Int32 hr1 = this.StopClipboard();
                Log.WriteInfo(EventCategory.ClipboardCallback, "CClipboardMessageServer::OnRequestStop attempted to call StopClipboard(), and got {0:X}", hr1);
            }

            if (this.IsServer)  // Already Accepted OnRequestStart
            {
                // Only the server side restarts incoming data and clears the stopped state here.
                this.application.RequestStartIncoming();
                this.m_Stopped = false;
            }
        }

        protected override void OnRequestStop()
        {
            // Stop any clipboard requests
            if (m_bStopClipboardArmed)
            {
                m_bStopClipboardArmed = false;
                Int32 hr1 = this.StopClipboard();
                Log.WriteInfo(EventCategory.ClipboardCallback, "CClipboardMessageServer::OnRequestStop attempted to call StopClipboard(), and got {0:X}", hr1);
            }
        }

        protected override void OnDisconnect()
        {
            Int32 hr = HRESULT.E_FAIL;
            // Stop any clipboard requests
            if (m_bStopClipboardArmed)
            {
                m_bStopClipboardArmed = false;
                hr = this.StopClipboard();
                Log.WriteInfo(EventCategory.ClipboardCallback, "CClipboardMessageServer::OnDisconnect attempted to call StopClipboard(), and got {0:X}", hr);
            }

            // When this is the last server unregistered, the manager turns contents-changed events
            // off.
            ClipboardMessageServerManager.Instance.UnregisterMessageServer(this);
        }

        // Connection Callbacks
        protected override void OnViewerEnteredJoint(WireProtocolViewerEnteredJointArgs args)
        {
        }


        protected override void OnViewerLeftJoint(WireProtocolViewerEnteredJointArgs args)
        {
        }

        /// <summary>
        /// Always returns S_OK, whatever the clipboard service did.
        /// </summary>
        Int32 StopClipboard()
        {
            ClipboardServer.Instance.ClipboardServices.StopClipboard();
            return HRESULT.S_OK;
        }

        /// <summary>
        /// The clipboard snapshot served by the data and format datasets, set by PutClipboard and
        /// by the capture RPC handler.
        /// </summary>
        public ProxyDataObject DataObject { get; set; }
        public bool DataObjectUsesMessageServer { get; set; }

        /// <summary>
        /// Holds the request ID of the last RPC whose reply was deferred. The task that sends that
        /// reply has its own copy.
        /// </summary>
        public uint CurrentMessageID { get; set; }


        InstanceLogger Log
        {
            get
            {
                if (this.instanceLogger == null)
                    this.instanceLogger = new InstanceLogger(Debug.Log, this);
                return this.instanceLogger;
            }
        }

	}
}
