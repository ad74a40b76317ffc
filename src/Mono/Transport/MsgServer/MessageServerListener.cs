/*
 * Owns one TcpListener shared by every served name: the first Listen opens it and starts
 * AcceptLoop, and later calls only add names. Each accepted socket gets a new MessageServer from
 * CreateMessageServer, whose Accept runs on a pool task, checks the hello's name against the same
 * names_ set and raises AcceptConnection for names it accepts. Stop closes the listener and clears
 * the names, which ends AcceptLoop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// Accepts connections on one TCP port for the names it serves, each on a new MessageServer.
    /// </summary>
    public abstract class MessageServerListener
    {
        public delegate void AcceptConnectionHandler(MessageServer server);
        public delegate void ErrorHandler(Exception exception);

        public event AcceptConnectionHandler AcceptConnection;
        public event ErrorHandler Error;

        private TcpListener listener_;
        private HashSet<string> names_ = new HashSet<string>();

        public int ProtocolVersionForV2Headers { get; set; }

        protected abstract MessageServer CreateMessageServer();

        /// <summary>
        /// The first call opens the port (and throws when it is taken); later calls add names.
        /// </summary>
        public void Listen(TransportProtocols protocol, int port, string name)
        {
            // names_ also serves as the lock for listener_, and Accept locks it while checking a
            // name.
            lock (names_)
            {
                if (listener_ == null)
                {
                    TcpListener listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    // listener_ is set only after Start succeeds, so when the port is taken
                    // nothing is stored, the name is not added and the next Listen tries again.
                    listener_ = listener;
                    _ = AcceptLoop(listener);
                }
                names_.Add(name);
            }
        }

        public void Stop()
        {
            lock (names_)
            {
                if (listener_ != null)
                {
                    listener_.Stop();
                    listener_ = null;
                }
                names_.Clear();
            }
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Stop makes the pending accept fail; Error is raised only if this listener is
                    // still the current one, so a deliberate Stop raises nothing.
                    if (listener_ == listener && Error != null)
                    {
                        Error(e);
                    }
                    return;
                }
                // Each handshake runs on its own pool task, so a peer that is slow to send its
                // hello does not hold up the next accept.
                _ = Task.Run(() => CreateMessageServer().Accept(client, names_, server =>
                {
                    if (AcceptConnection != null)
                    {
                        AcceptConnection(server);
                    }
                }));
            }
        }
    }
}
