/*
 * Keeps the process-wide list of connected clipboard message servers, guarded by one lock. Servers
 * add themselves on connect and remove themselves on disconnect, and the clipboard service's
 * content-change events are switched on as the list goes from empty to one entry and off when it
 * empties. DrawHostClipboard passes a clipboard change on to each server, and the lookup methods
 * find servers by ID or by connection reference.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Common.PrxDataObject;
using System.Runtime.CompilerServices;


namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardMessageServerManager
    {
        private static ClipboardMessageServerManager instance;

        /// <summary>
        /// Guards ServerList_; every member except Instance takes it.
        /// </summary>
        private PrxCriticalSection CritSec_;

        private List<ClipboardMessageServer> ServerList_;

        private ClipboardMessageServerManager()
        {
            CritSec_ = new PrxCriticalSection();
            ServerList_ = new List<ClipboardMessageServer>();
        }

        /// <summary>
        /// Created on first access; of two threads that race there, both get the one stored first.
        /// </summary>
        public static ClipboardMessageServerManager Instance
        {
            get
            {
                if (instance == null)
                {
                    // A manager is built even by a thread that loses the race; that extra object
                    // is discarded.
                    Interlocked.CompareExchange(ref instance, new ClipboardMessageServerManager(), null);
                }
                return instance;
            }
        }

        public void RegisterMessageServer(ClipboardMessageServer server)
        {
            using (SimpleLock lck = new SimpleLock(ref CritSec_, true))
            {
                Debug.Log.WriteDebug(@"RegisterClipboardMessageServer: server({0})", server);
                // A server registered twice is listed twice, and Count then passes 1 without
                // enabling events again.
                ServerList_.Add(server);
                if (ServerList_.Count == 1)
                {
                    var clpservices = ClipboardServer.Instance.ClipboardServices;
                    // Returning here still releases the lock when the using block disposes it.
                    if (clpservices == null) return;
                    clpservices.EnableContentsChangedEvents(true);
                }
            }
        }

        public void UnregisterMessageServer(ClipboardMessageServer server)
        {
            using (SimpleLock lck = new SimpleLock(ref CritSec_, true))
            {
                Debug.Log.WriteDebug(@"UnregisterClipboardMessageServer: server({0})", server);
                // List.Remove drops only the first matching entry and does nothing for a server
                // that is not listed.
                ServerList_.Remove(server);
                if (ServerList_.Count == 0)
                {
                    var clpservices = ClipboardServer.Instance.ClipboardServices;
                    if (clpservices == null) return;
                    clpservices.EnableContentsChangedEvents(false);
                }
            }
        }

        public void EnableContentsChangedEvents(bool bEnable)
        {
            using (SimpleLock lck = new SimpleLock(ref CritSec_, true))
            {
                Debug.Log.WriteDebug(@"EnableContentsChangedEvents({0})", bEnable);
                // Acts only while exactly one server is registered; with zero or several the
                // request is ignored.
                if (ServerList_.Count == 1)
                {
                    var clpservices = ClipboardServer.Instance.ClipboardServices;
                    if (clpservices == null) return;
                    clpservices.EnableContentsChangedEvents(bEnable);
                }
            }
        }


        public async void DrawHostClipboard()
        {
            ClipboardMessageServer[] serverlist = null;

            // The list is copied under the lock so the awaits below run without holding it and are
            // not affected by later registrations.
            using (SimpleLock lck = new SimpleLock(ref CritSec_, true))
            {
                serverlist = new ClipboardMessageServer[ServerList_.Count];

                ServerList_.CopyTo(serverlist);
            }

            foreach (var s in serverlist)
            {
                // The server side notifies its peer without waiting; the client side pushes its
                // own clipboard when auto-share is on, one server at a time.
                if (s.IsServer)
                {
                    new RpcClient(s, (uint)RpcCommandFunctions.ctlFnOnDrawHostClipboard).InvokeNoWait();
                }
                else if(s.AutoShareClipboard)
                {
                    await s.PutClipboard();
                }
            }
        }

        /// <summary>
        ///     Find and stop the first message server with a matching ID
        /// </summary>
        public void StopMatchingControlConnectionsById(Guid ID)
        {
            using (SimpleLock lck = new SimpleLock(ref CritSec_, true))
            {
                // Only the first server with this ID is found and stopped.
                var ccOld = ServerList_.Find(s => s.ID == ID);

                if (ccOld != null)
                {
                    // Stop is called while the lock is held.
                    ccOld.Stop(0);
                }
            }
        }

        public ClipboardMessageServer FindControlConnectionByReference(string reference)
        {
            using (SimpleLock lck = new SimpleLock(ref CritSec_, true))
            {
                // Returns the first server whose current connection has this reference, or null
                // when none matches.
                return ServerList_.Find(s => s.CurrentConnection.Reference == reference);
            }
        }
    }
}
