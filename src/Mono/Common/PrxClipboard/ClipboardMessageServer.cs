/*
 * A message server for one clipboard connection, holding the data object that the clipboard
 * datasets read. Its constructor routes RPC requests to an RpcServer and data-exchange requests to
 * a DbServer over ClipboardServer's directories. GetClipboard asks the peer to capture its
 * clipboard and then fetches it; PutClipboard captures the local clipboard into DataObject and
 * asks the peer to fetch it. Connecting registers the server with ClipboardMessageServerManager
 * and disconnecting unregisters it. Each successful GetMessage or PutMessage arms a flag, and the
 * next request start, request stop or disconnect then calls StopClipboard once.
 */
using System;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Common.PrxDataObject;
using System.Threading.Tasks;

namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardMessageServer : MessageServer
    {
        /// <summary>
        /// The data object that the data, format and error datasets of this connection read.
        /// </summary>
        public ProxyDataObject DataObject { get; set; }

        /// <summary>
        /// When true, the data and format datasets act as if there were no data object; the
        /// constructor and both PutClipboard methods set it to false.
        /// </summary>
        public bool DataObjectUsesMessageServer { get; set; }

        /// <summary>
        /// ID of the request still waiting for a reply; ClipboardRpcServer sets it to 0 after
        /// replying, so 0 means nothing is pending.
        /// </summary>
        public uint CurrentMessageID { get; set; }

        private PrxCriticalSection m_sec = new PrxCriticalSection();
        /// <summary>
        /// Armed by a successful GetMessage or PutMessage and cleared just before StopClipboard
        /// runs.
        /// </summary>
        private bool m_bStopClipboardArmed = false;
        private InstanceLogger instanceLogger;

        public ClipboardMessageServer(Guid ? appSpecificProcessId = null)
            : base(appSpecificProcessId)
        {
            // Requests are dispatched by type: RPC commands go to an RpcServer and data-exchange
            // commands to a DbServer, each over a ClipboardServer directory.
            RegisterRequestTarget((int)ClipboardServer.MessageDispatches.RpcServerCommand, new RpcServer(ClipboardServer.Instance.RpcDirectory));
            RegisterRequestTarget((int)ClipboardServer.MessageDispatches.DataExchangeCommand, new DbServer(ClipboardServer.Instance.DbDirectory));

            AutoStop = false;
            DataObjectUsesMessageServer = false;
        }

        public Guid ID { get; set; }

        /// <summary>
        /// The peer first captures its clipboard through clsFnCaptureLocalClipboard, the counterpart
        /// of PutClipboard. The client clipboard is fetched only if that call succeeds, and its
        /// result is returned.
        /// </summary>
        public async Task<int>  GetClipboard()
        {
            int hr = HRESULT.S_OK;

            if (HRESULT.SUCCEEDED(hr = await new RpcClient(this, (uint)RpcCommandFunctions.clsFnCaptureLocalClipboard).InvokeAsync().ConfigureAwait(false)))
            {
                hr = await ClipboardServer.Instance.ClipboardServices.GetClientClipboard(this);
            }
            return hr;
        }

        /// <summary>
        /// Same as GetClipboard() but uses the given ClipboardServices instance instead of the
        /// shared one.
        /// </summary>
        public async Task<int> GetClipboard(ClipboardServices clpService)
        {
            int hr = HRESULT.S_OK;

            if (HRESULT.SUCCEEDED(hr = await new RpcClient(this, (uint)RpcCommandFunctions.clsFnCaptureLocalClipboard).InvokeAsync().ConfigureAwait(false)))
            {
                hr = await clpService.GetClientClipboard(this);
            }
            return hr;
        }

        public async Task<int> PutClipboard()
        {
            // The captured object must be stored before the peer is asked to fetch, since the
            // peer's dataset requests read DataObject.
            DataObject = await ClipboardServer.Instance.ClipboardServices.CaptureLocalClipboard().ConfigureAwait(false);

            DataObjectUsesMessageServer = false;

            // The result is the peer's reply to the fetch request.
            return await new RpcClient(this, (uint)RpcCommandFunctions.clsFnGetClientClipboard).InvokeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Same as PutClipboard() but captures through the given ClipboardServices instance.
        /// </summary>
        public async Task<int> PutClipboard(ClipboardServices clpService)
        {
            DataObject = await clpService.CaptureLocalClipboard().ConfigureAwait(false);

            DataObjectUsesMessageServer = false;

            return await new RpcClient(this, (uint)RpcCommandFunctions.clsFnGetClientClipboard).InvokeAsync().ConfigureAwait(false);
        }

        public bool AutoShareClipboard { get; set; }

        public void EnableClipboard(bool HasInputControl)
        {
            // With input control incoming traffic is restarted; without it incoming stops, the
            // outgoing stream is reset and a stop sequence is sent.
            if (HasInputControl)
            {
                application.RequestStartIncoming();
            }
            else
            {
                application.RequestStopIncoming();
                application.ResetOutgoingStream();
                application.SendMediumStopSequence();
            }
        }

        protected override void OnConnect()
        {
            ClipboardMessageServerManager.Instance.RegisterMessageServer(this);
            // ReplyTarget is pointed back at this server.
            ReplyTarget = this;
        }

        protected override void OnRequestStart()
        {
            if (m_bStopClipboardArmed)
            {
                // Cleared before the call, so each arming leads to at most one StopClipboard.
                m_bStopClipboardArmed = false;
                var hr = StopClipboard();
                Log.WriteInfo(0x8000UL,
                    @"CClipboardMessageServer::OnRequestStop attempted to call StopClipboard(), and got {0:X}", hr);
            }

            // Only the server side restarts incoming traffic and clears m_Stopped.
            if (IsServer)
            {
                application.RequestStartIncoming();
                m_Stopped = false;
            }
        }

        protected override void OnRequestStop()
        {
            if (m_bStopClipboardArmed)
            {
                m_bStopClipboardArmed = false;
                var hr = StopClipboard();
                Log.WriteInfo(0x8000UL,
                    @"CClipboardMessageServer::OnRequestStop attempted to call StopClipboard(), and got {0:X}", hr);
            }
        }

        protected override void OnDisconnect()
        {
            if (m_bStopClipboardArmed)
            {
                m_bStopClipboardArmed = false;
                var hr = StopClipboard();
                Log.WriteInfo(0x8000UL, 
                    @"CClipboardMessageServer::OnDisconnect attempted to call StopClipboard(), and got {0:X}", hr);
            }
            // Unregistered after any pending stop; the manager turns content-change events off
            // when its list empties.
            ClipboardMessageServerManager.Instance.UnregisterMessageServer(this);
        }

        /// <summary>
        /// Joint entry and exit need no action here.
        /// </summary>
        protected override void OnViewerEnteredJoint(WireProtocolViewerEnteredJointArgs e)
        {
        }

        protected override void OnViewerLeftJoint(WireProtocolViewerEnteredJointArgs e)
        {
        }

        protected override int GetMessage(ref Message message)
        {
            int hr = base.GetMessage(ref message);

            if(HRESULT.SUCCEEDED(hr))
            {
                // Any successful receive arms the stop for the next request start, stop or
                // disconnect.
                m_bStopClipboardArmed = true;
            }

            return hr;
        }

        protected override int PutMessage(Message message)
        {
            int hr = base.PutMessage(message);

            if (HRESULT.SUCCEEDED(hr))
            {
                m_bStopClipboardArmed = true;
            }

            return hr;
        }

        /// <summary>
        /// Returns S_OK in every case, so the logged value carries no status from the service.
        /// </summary>
        private int StopClipboard()
        {
            ClipboardServer.Instance.ClipboardServices.StopClipboard();
            return HRESULT.S_OK;
        }
        InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }
    }
    public class ClipboardMessageServerListener : MessageServerListener
    {
        /// <summary>
        /// Each call returns a new ClipboardMessageServer.
        /// </summary>
        protected override MessageServer CreateMessageServer()
        {
            return new ClipboardMessageServer();
        }
    }
}
