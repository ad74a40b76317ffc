/*
 * Runs the clipboard side of the proxy through one lazily created server object. Init registers
 * the format, data and error datasets and the RPC server in this object's directories; the
 * overload taking a services object also subscribes to its contents-changed event, which asks the
 * message server manager to redraw the host clipboard. Start needs that services object, since it
 * asks it for protocol and port before listening under two names. Stop removes the listener under
 * the same critical section. Accepted connections that carry a reference are passed back to the
 * services object.
 */
using System;

using System.Net.Sockets;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Diagnostics;

using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Common.PrxDataObject;

using Debug = Proxy.Mono.Utility.PrxLog.Debug;

namespace Proxy.Mono.Common.PrxClipboard
{
	public class ClipboardServer
	{
		/// <summary>
		/// Passed as the log category on every log call in this class.
		/// </summary>
		private const ulong LogClipboard = 1048576ul;

		/// <summary>
		/// Created on the first read of Instance and then returned on every later read.
		/// </summary>
		private static ClipboardServer instance = null;
		private ClipboardServices clipboardservices_;
		private bool running_ = false;
		private ClipboardMessageServerListener listener = null;
		private InstanceLogger instanceLogger = null;

		private DbDirectory dbdirectory = new DbDirectory();
		private RpcDirectory rpcdirectory = new RpcDirectory();
		/// <summary>
		/// Guards running_ and listener across Start and Stop.
		/// </summary>
		private PrxCriticalSection thisLock_ = new PrxCriticalSection();

		/// <summary>
		/// The dispatch numbers on which a connection receives RPCs and data-exchange requests.
		/// </summary>
		public enum MessageDispatches
		{
			/// <summary>
			/// Each value equals the matching client's Dispatch constant, so the numbers used on a
			/// connection line up with that client.
			/// </summary>
			RpcServerCommand = RpcClient.Dispatch,
			DataExchangeCommand = DbClient.Dispatch
		}

		private ClipboardServer()
		{
        }

        public static ClipboardServer Instance
        {
			get
            {
				if (instance == null)
                {
					instance = new ClipboardServer();
                }
				return instance;
            }
        }

		public void Init(ClipboardServices serviceimpl)
		{
			clipboardservices_ = serviceimpl;
			// Each call of this overload adds one more handler, so calling it twice makes each
			// change trigger two redraws.
			clipboardservices_.ContentsChanged += new OnContentsChanged(this.OnClipboardContentsChanged);

			ClipboardFormatDataset.Init(dbdirectory);
			ClipboardDataDataset.Init(dbdirectory);
			ClipboardErrorDataset.Init(dbdirectory);
			ClipboardRpcServer.Init(rpcdirectory);
		}

		/// <summary>
		/// Init without ClipboardServices.
		/// </summary>
		public void Init()
        {
			ClipboardFormatDataset.Init(dbdirectory);
			ClipboardDataDataset.Init(dbdirectory);
			ClipboardErrorDataset.Init(dbdirectory);
			ClipboardRpcServer.Init(rpcdirectory);
		}

		public DbDirectory DbDirectory
		{
			get { return dbdirectory; }
		}

		public RpcDirectory RpcDirectory
		{
			get { return rpcdirectory; }
		}

		public ClipboardServices ClipboardServices
		{
			get { return clipboardservices_; }
		}

		public void Start()
		{
			using (SimpleLock lck = new SimpleLock(ref thisLock_, true))
			{
				// A listener still set means a Stop is between its two locked sections.
				if (running_ || listener != null)
				{
					Log.WriteError(LogClipboard, "Start already running!");
					return;
				}

				Log.WriteInfo(LogClipboard, "Start");

				TransportProtocols protocol;
				int portnum;

				// When this returns false no listener is made, yet running_ still becomes true: a
				// later Start logs "already running" and Stop has no listener to remove.
				if (clipboardservices_.GetClipboardProtocol(out protocol, out portnum))
				{
					try
                    {
						listener = new ClipboardMessageServerListener();
						listener.AcceptConnection += new MessageServerListener.AcceptConnectionHandler(this.OnMsgServerListenerAcceptConnection);
						listener.Error += new MessageServerListener.ErrorHandler(this.OnMsgServerListenerError);
						listener.ProtocolVersionForV2Headers = Int32.MaxValue;
						// Both names share one protocol and port. If the first Listen throws, the
						// second is skipped, the partly set up listener stays assigned and
						// running_ is still set, so Stop can still remove it.
						listener.Listen(protocol, portnum, "sCL");
						listener.Listen(protocol, portnum, "rev-cCL");
					}
                    catch (Exception e)
                    {
						Log.WriteException(LogClipboard, e);
                    }
				}

				running_ = true;
			}
		}

		public void Stop()
		{
			using (SimpleLock lck = new SimpleLock(ref thisLock_, true))
			{
				if (running_ == false)
				{
					// Ignore a request to stop when not started
					return;
				}

				running_ = false;
			}

			using (SimpleLock lck = new SimpleLock(ref thisLock_, true))
			{
				if (listener != null)
				{
					listener.Stop();
					// Removal builds new delegates over the same target and method, which compare
					// equal to the ones added in Start.
					listener.AcceptConnection -= new MessageServerListener.AcceptConnectionHandler(this.OnMsgServerListenerAcceptConnection);
					listener.Error -= new MessageServerListener.ErrorHandler(this.OnMsgServerListenerError);
					listener = null;
				}

				running_ = false;
			}
		}

		private void OnMsgServerListenerError(Exception exception)
		{
			throw new NotSupportedException();
		}

		private void OnMsgServerListenerAcceptConnection(MessageServer server)
		{
			// Only connections that carry a reference are reported; all others are left as they
			// are.
			if (server.CurrentConnection.Reference != null)
			{
				clipboardservices_.SignalReverseConnection(server.CurrentConnection.Reference);
			}
		}

		private void OnClipboardContentsChanged()
		{
			ClipboardMessageServerManager.Instance.DrawHostClipboard();
		}

		/// <summary>
		/// Built on first use and bound to this instance.
		/// </summary>
		private InstanceLogger Log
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

	/// <summary>
	/// Supplies the platform clipboard operations that ClipboardServer and the message servers
	/// call.
	/// </summary>
	public interface ClipboardServices
	{
		event OnContentsChanged ContentsChanged;

		void EnableContentsChangedEvents(bool enable);

        bool GetClipboardProtocol(out TransportProtocols protocol, out int port);

		void SignalReverseConnection(string reference);

		Task<ProxyDataObject> CaptureLocalClipboard();

		Task<int> GetClientClipboard(ClipboardMessageServer clsmsgserver);

		ProxyDataObject CreateDataObject();

		Task<int> DelayRenderDataObject(ProxyDataObject dobj);

		int StopClipboard();
	}

	public delegate void OnContentsChanged();
}
