/*
 * Runs one peer connection. Connect or Accept performs the hello exchange, then a background
 * thread runs Receive, which reads frames until the stream fails. Invoke stores a
 * TaskCompletionSource under a fresh ID in pending_, and Receive completes it when a Reply with
 * that ID arrives; FailPending completes every waiting call with E_ABORT when the loop ends or a
 * MediumStop arrives. Requests are handled on the receive thread by the target registered for
 * their dispatch number, which answers through SendReply. Writes from any thread go through
 * PutMessage under writeLock_, so frames do not interleave.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxDynamicDataExchange;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// One connection to a peer over TCP, in length-prefixed frames. A single receive loop hands
    /// requests to the targets registered by dispatch number and completes the calls waiting for
    /// replies. A name starting with "rev-" makes the accepting side the client.
    /// </summary>
    public class MessageServer : IMsgSrvReplyTarget, IMsgSrvMessageServer
    {
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_ABORT = unchecked((int)0x80004004);

        protected bool m_Stopped;
        protected Application application;

        private TcpClient client_;
        private BinaryReader reader_;
        private object writeLock_ = new object();
        /// <summary>
        /// Set by Receive when its loop ends; Invoke checks it so that a call made afterwards does
        /// not wait for a reply.
        /// </summary>
        private volatile bool closed_;
        /// <summary>
        /// Incremented for each waiting call, so IDs start at 1 and 0 stays free for messages that
        /// expect no reply.
        /// </summary>
        private int nextId_;
        /// <summary>
        /// Keyed by dispatch number; registering a number again replaces its target.
        /// </summary>
        private Dictionary<int, IMsgSrvRequestTarget> targets_ = new Dictionary<int, IMsgSrvRequestTarget>();
        /// <summary>
        /// Calls awaiting a reply, keyed by request ID; an entry is removed as it completes, so
        /// each call completes once.
        /// </summary>
        private ConcurrentDictionary<uint, TaskCompletionSource<Message>> pending_ = new ConcurrentDictionary<uint, TaskCompletionSource<Message>>();
        private InstanceLogger instanceLogger;

        public MessageServer(Guid? appSpecificProcessId)
        {
            application = new Application(this);
            CurrentConnection = new MsgSrvConnection(null);
        }

        public bool AutoStop { get; set; }
        public bool IsServer { get; private set; }
        public MsgSrvConnection CurrentConnection { get; private set; }
        public IMsgSrvReplyTarget ReplyTarget { get; set; }
        public uint RightsMask { get; set; }

        public void RegisterRequestTarget(int dispatch, IMsgSrvRequestTarget target)
        {
            targets_[dispatch] = target;
        }

        /// <summary>
        /// Joins a listener that serves the name; the result is S_OK or why it failed.
        /// </summary>
        public int Connect(TransportProtocols protocol, string host, int port, string name, string reference)
        {
            // The hello carries the name in field 1 and, only when one is given, the reference in
            // field 2.
            Record hello = new Record();
            hello.AddField(1, name);
            if (reference != null)
            {
                hello.AddField(2, reference);
            }
            Message reply = null;
            int hr;
            try
            {
                client_ = new TcpClient();
                client_.Connect(host, port);
                reader_ = new BinaryReader(client_.GetStream());
                hr = PutMessage(new Message(MessageKinds.Hello, 0, 0, hello));
            }
            catch (SocketException e)
            {
                // A refused or unreachable host comes back as the socket error's hr rather than as
                // an exception.
                hr = e.HResult;
            }
            // The accepting side's first message is its answer to the hello, and that answer's hr
            // decides success, so a name it does not serve comes back as E_FAIL.
            if (HRESULT.SUCCEEDED(hr) && HRESULT.SUCCEEDED(hr = GetMessage(ref reply)))
            {
                hr = reply.Hr;
            }
            if (!HRESULT.SUCCEEDED(hr))
            {
                client_.Close();
                return hr;
            }
            // Connecting with "rev-clip" makes this side the server, and with "clip" the client,
            // the reverse of what Accept sets for the same name.
            IsServer = name.StartsWith("rev-");
            OnConnect();
            // The receive loop starts only after the hello answer has been read here, so that
            // answer never reaches Receive.
            new Thread(Receive) { IsBackground = true }.Start();
            return hr;
        }

        /// <summary>
        /// The accepting side: reads the hello, refuses a name not in names, else connects, calls
        /// accepted and answers the hello before the receive loop starts.
        /// </summary>
        internal void Accept(TcpClient client, HashSet<string> names, Action<MessageServer> accepted)
        {
            client_ = client;
            reader_ = new BinaryReader(client.GetStream());
            Message hello = null;
            string name = null;
            // A failed read, or a first message that is not a Hello, leaves name null, and the
            // connection is refused below.
            if (HRESULT.SUCCEEDED(GetMessage(ref hello)) && hello.Kind == MessageKinds.Hello)
            {
                name = (string)hello.Records[0][1];
            }
            // names is the listener's set; Listen and Stop lock the same object, so the set does
            // not change during the check.
            lock (names)
            {
                if (name == null || !names.Contains(name))
                {
                    PutMessage(new Message(MessageKinds.Reply, 0, 0) { Hr = E_FAIL });
                    client.Close();
                    return;
                }
            }
            CurrentConnection = new MsgSrvConnection((string)hello.Records[0][2]);
            IsServer = !name.StartsWith("rev-");
            OnConnect();
            try
            {
                // accepted runs before the hello is answered, so its handlers are in place before
                // the peer's Connect returns; the finally answers and starts the loop even if
                // accepted throws.
                accepted(this);
            }
            finally
            {
                PutMessage(new Message(MessageKinds.Reply, 0, 0));
                new Thread(Receive) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Closes the connection; the receive loop ends by itself and runs OnDisconnect.
        /// </summary>
        public void Stop(int reason)
        {
            // Closing the socket makes the blocked read in Receive fail, which ends the loop.
            m_Stopped = true;
            client_.Close();
        }

        public int SendReply(Message reply)
        {
            return PutMessage(reply);
        }

        /// <summary>
        /// Sends a request; with wait it gets an ID and completes with the reply, or with E_ABORT
        /// when the connection ends or the stream is reset first.
        /// </summary>
        internal async Task<Message> Invoke(Message request, bool wait)
        {
            if (!wait)
            {
                PutMessage(request);
                return null;
            }
            // RunContinuationsAsynchronously keeps the awaiting code off the receive thread that
            // completes the call, so a slow continuation does not hold up reading.
            var call = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
            request.ID = (uint)Interlocked.Increment(ref nextId_);
            // The call is stored before closed_ is checked; since Receive sets closed_ before
            // FailPending, a call added around the end is completed either just below or by
            // FailPending.
            pending_[request.ID] = call;
            if (closed_ || !HRESULT.SUCCEEDED(PutMessage(request)))
            {
                Complete(new Message(MessageKinds.Reply, 0, request.ID) { Hr = E_ABORT });
            }
            return await call.Task.ConfigureAwait(false);
        }

        private void Complete(Message reply)
        {
            TaskCompletionSource<Message> call;
            // TryRemove makes completion happen once: a reply that arrives after an E_ABORT, or a
            // reply with an unknown ID, is ignored.
            if (pending_.TryRemove(reply.ID, out call))
            {
                call.TrySetResult(reply);
            }
        }

        private void FailPending()
        {
            foreach (uint id in pending_.Keys)
            {
                Complete(new Message(MessageKinds.Reply, 0, id) { Hr = E_ABORT });
            }
        }

        private void Receive()
        {
            Message message = null;
            while (HRESULT.SUCCEEDED(GetMessage(ref message)))
            {
                try
                {
                    switch (message.Kind)
                    {
                        case MessageKinds.Request:
                            IMsgSrvRequestTarget target;
                            if (!targets_.TryGetValue(message.Dispatch, out target))
                            {
                                // A dispatch number with no target is answered with 0x80004001 and
                                // the request's ID.
                                RpcServer.Reply(unchecked((int)0x80004001), message.ID, this);
                            }
                            else
                            {
                                // The target runs on the receive thread, so no further message is
                                // read until it returns.
                                target.Request(message, this);
                            }
                            break;
                        case MessageKinds.Reply:
                            Complete(message);
                            break;
                        case MessageKinds.Start:
                            OnRequestStart();
                            break;
                        case MessageKinds.Stop:
                            m_Stopped = true;
                            OnRequestStop();
                            if (AutoStop)
                            {
                                Stop(0);
                            }
                            break;
                        case MessageKinds.MediumStop:
                            // A MediumStop from the peer aborts this side's waiting calls but
                            // keeps the connection open.
                            FailPending();
                            break;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(0x8000UL, e);
                    // A request whose handling threw is still answered with E_FAIL, so the peer's
                    // call receives a reply.
                    if (message.Kind == MessageKinds.Request)
                    {
                        RpcServer.Reply(E_FAIL, message.ID, this);
                    }
                }
            }
            // closed_ is set before FailPending so that calls registered at the same moment are
            // not left waiting; OnDisconnect runs last, after every waiting call has completed.
            closed_ = true;
            client_.Close();
            FailPending();
            OnDisconnect();
        }

        /// <summary>
        /// Reads the next frame; fails when the connection has ended.
        /// </summary>
        protected virtual int GetMessage(ref Message message)
        {
            try
            {
                // A frame is a 4-byte length followed by that many bytes; an ended stream makes
                // ReadInt32 throw and a truncated body makes Message.Read throw, and both are
                // reported as E_FAIL.
                byte[] frame = reader_.ReadBytes(reader_.ReadInt32());
                message = Message.Read(new BinaryReader(new MemoryStream(frame)));
                return HRESULT.S_OK;
            }
            catch (Exception)
            {
                return E_FAIL;
            }
        }

        protected virtual int PutMessage(Message message)
        {
            MemoryStream frame = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(frame);
            // A zero placeholder is written first and overwritten with the body length once the
            // message is serialized: a 30-byte body gives a 34-byte frame that starts with 30.
            writer.Write(0);
            message.Write(writer);
            writer.Seek(0, SeekOrigin.Begin);
            writer.Write((int)frame.Length - 4);
            try
            {
                lock (writeLock_)
                {
                    // GetBuffer avoids a copy, but only the first frame.Length bytes are valid, so
                    // the count must be frame.Length and not the buffer's capacity.
                    client_.GetStream().Write(frame.GetBuffer(), 0, (int)frame.Length);
                }
                return HRESULT.S_OK;
            }
            catch (Exception)
            {
                return E_FAIL;
            }
        }

        protected virtual void OnConnect()
        {
        }

        protected virtual void OnDisconnect()
        {
        }

        protected virtual void OnRequestStart()
        {
        }

        protected virtual void OnRequestStop()
        {
        }

        protected virtual void OnViewerEnteredJoint(WireProtocolViewerEnteredJointArgs e)
        {
        }

        protected virtual void OnViewerLeftJoint(WireProtocolViewerEnteredJointArgs e)
        {
        }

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

        /// <summary>
        /// Start and stop requests to the peer, and the reset of this side's waiting calls.
        /// </summary>
        protected class Application
        {
            private MessageServer server_;

            public Application(MessageServer server)
            {
                server_ = server;
            }

            public void RequestStartIncoming()
            {
                server_.PutMessage(new Message(MessageKinds.Start, 0, 0));
            }

            public void RequestStopIncoming()
            {
                server_.PutMessage(new Message(MessageKinds.Stop, 0, 0));
            }

            public void ResetOutgoingStream()
            {
                // Aborts this side's waiting calls without telling the peer;
                // SendMediumStopSequence makes the peer do the same for its own calls.
                server_.FailPending();
            }

            /// <summary>
            /// Tells the peer this side's stream has stopped, so it fails its calls waiting here.
            /// </summary>
            public void SendMediumStopSequence()
            {
                server_.PutMessage(new Message(MessageKinds.MediumStop, 0, 0));
            }
        }
    }
}
