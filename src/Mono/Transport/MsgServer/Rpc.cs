using System;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.PrxDynamicDataExchange;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// RPC function numbers carry their server's number in the high 16 bits.
    /// </summary>
    public enum RpcCommandFunctions : uint
    {
        clsFnCaptureLocalClipboard = 0x20001,
        clsFnGetClientClipboard = 0x20002,
        clsFnCanAutoShareClipboard = 0x20003,
        ctlFnOnDrawHostClipboard = 0x20004
    }

    public class RpcCommand
    {
        public RpcCommand(Message request)
        {
            Function = (uint)request.Records[0][1];
        }

        public uint Function { get; private set; }
    }

    /// <summary>
    /// Hands each RPC to the server registered under its function's server number.
    /// </summary>
    public class RpcServer : IMsgSrvRequestTarget
    {
        private RpcDirectory directory_;

        public RpcServer(RpcDirectory directory)
        {
            directory_ = directory;
        }

        public int Request(Message request, IMsgSrvReplyTarget replyTarget)
        {
            IMsgSrvRequestTarget server = directory_.FindServer((int)(new RpcCommand(request).Function >> 16));
            if (server == null)
            {
                Reply(unchecked((int)0x80004001), request.ID, replyTarget);
                return HRESULT.S_OK;
            }
            return server.Request(request, replyTarget);
        }

        /// <summary>
        /// A request sent without waiting has ID 0 and gets no reply.
        /// </summary>
        public static void Reply(int hr, uint id, IMsgSrvReplyTarget replyTarget)
        {
            if (id != 0)
            {
                replyTarget.SendReply(new Message(MessageKinds.Reply, RpcClient.Dispatch, id) { Hr = hr });
            }
        }
    }

    public class RpcClient
    {
        public const int Dispatch = 1;

        private MessageServer server_;
        private uint function_;

        public RpcClient(MessageServer server, uint function)
        {
            server_ = server;
            function_ = function;
        }

        /// <summary>
        /// The peer's hr, or a failure hr when the connection ends first.
        /// </summary>
        public async Task<int> InvokeAsync()
        {
            return (await server_.Invoke(Request(), true).ConfigureAwait(false)).Hr;
        }

        public void InvokeNoWait()
        {
            _ = server_.Invoke(Request(), false);
        }

        private Message Request()
        {
            Record record = new Record();
            record.AddField(1, function_);
            return new Message(MessageKinds.Request, Dispatch, 0, record);
        }
    }
}
