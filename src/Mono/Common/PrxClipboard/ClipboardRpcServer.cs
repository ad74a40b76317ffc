/*
 * Handles the clipboard RPC commands that arrive on a clipboard message server. Request decodes
 * the function and, depending on whether the connection is the server side and on its rights mask,
 * either replies at once or stores the request ID and runs the clipboard work on the thread pool.
 * That background work sends the reply when it completes and then clears the stored ID. Request
 * returns S_OK on every path, and the outcome reaches the peer only through the reply.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Common.PrxDataObject;

namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardRpcServer : IMsgSrvRequestTarget
    {
        private InstanceLogger instanceLogger;

        public static void Init(RpcDirectory directory)
        {
            // Registered under server number 2 in the RPC directory.
            directory.RegisterServer(2, new ClipboardRpcServer());
        }

        #region IMsgSrvRequestTarget
        public int Request(Message request, IMsgSrvReplyTarget replyTarget)
        {
            var msgserver = (IMsgSrvMessageServer)replyTarget;
            // The same object cast twice; a reply target of another type throws
            // InvalidCastException.
            var clsmsgserver = (ClipboardMessageServer)msgserver;

            RpcCommand rpc = new RpcCommand(request);

            if (msgserver.IsServer && rpc.Function == (uint)RpcCommandFunctions.clsFnCaptureLocalClipboard)
            {
                Log.WriteInfo(0x120000UL, @"Request got clsFnCaptureLocalClipboard");

                // Without rights bit 0x40 the capture is refused with E_ACCESSDENIED, and the
                // refusal goes out in the reply.
                if ((clsmsgserver.RightsMask & 0x40u) == 0)
                {
                    RpcServer.Reply(unchecked((int)0x80070005), request.ID, replyTarget);
                    return HRESULT.S_OK;
                }

                // The ID is kept on the connection so the background task can reply; a second
                // request before that reply overwrites it.
                clsmsgserver.CurrentMessageID = request.ID;

                // Not awaited: Request returns at once, and CaptureLocalClipboard sends the reply
                // later.
                _ = Task.Run(() => CaptureLocalClipboard(clsmsgserver));
            }
            else if (!msgserver.IsServer && rpc.Function == (uint)RpcCommandFunctions.ctlFnOnDrawHostClipboard)
            {
                Log.WriteInfo(0x120000UL, @"Request got ctlFnOnDrawHostClipboard");

                if (clsmsgserver.AutoShareClipboard)
                {
                    // With auto-share the host is acknowledged first, and then its clipboard is
                    // pulled in the background.
                    RpcServer.Reply(HRESULT.S_OK, request.ID, replyTarget);

                    _ = Task.Factory.StartNew(() => clsmsgserver.GetClipboard());

                    return HRESULT.S_OK;
                }
                else
                {
                    // Without auto-share the request is only acknowledged.
                    RpcServer.Reply(HRESULT.S_OK, request.ID, replyTarget);
                }
            }
            else if (rpc.Function == (uint)RpcCommandFunctions.clsFnGetClientClipboard)
            {
                Log.WriteInfo(0x120000UL, @"Request got clsFnGetClientClipboard");

                // The rights check, on bit 0x80, applies only on the server side; the client side
                // always accepts.
                if (msgserver.IsServer && (clsmsgserver.RightsMask & 0x80u) == 0)
                {
                    RpcServer.Reply(unchecked((int)0x80070005), request.ID, replyTarget);
                    return HRESULT.S_OK;
                }

                clsmsgserver.CurrentMessageID = request.ID;

                _ = Task.Run(() => GetClientClipboard(clsmsgserver));
            }
            else if (rpc.Function == (uint)RpcCommandFunctions.clsFnCanAutoShareClipboard)
            {
                Log.WriteInfo(0x120000UL, @"Request got clsFnCanAutoShareClipboard");

                // Always answered with S_OK.
                RpcServer.Reply(HRESULT.S_OK, request.ID, replyTarget);
            }
            else
            {
                Log.WriteInfo(0x120000UL, @"Request got {0} returning E_NOTIMPL", rpc.Function);

                // Any other function gets E_NOTIMPL, including a capture on the client side or a
                // draw notice on the server side.
                RpcServer.Reply((unchecked((int)0x80004001)), request.ID, replyTarget);
            }

            return HRESULT.S_OK;
        }
        #endregion IMsgSrvRequestTarget

        #region private methods
        async private Task<int> CaptureLocalClipboard(ClipboardMessageServer clsmsgserver)
        {
            int hr = HRESULT.S_OK;
            try
            {
                clsmsgserver.DataObject = await ClipboardServer.Instance.ClipboardServices.CaptureLocalClipboard().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // A capture that throws is answered with E_FAIL.
                Log.WriteException(0x120000UL, e);
                hr = unchecked((int)0x80004005);
            }

            // Cleared even when the capture failed.
            clsmsgserver.DataObjectUsesMessageServer = false;

            // A reply is sent only if a request is still pending; the ID is then set to 0 so it is
            // not answered twice.
            if (clsmsgserver.CurrentMessageID != 0)
            {
                RpcServer.Reply(hr, clsmsgserver.CurrentMessageID, clsmsgserver);
                clsmsgserver.CurrentMessageID = 0;
            }

            return hr;
        }
        /// <summary>
        /// Replies to the stored request only after the fetch has completed; the fetch result
        /// itself is not checked, but a fetch that throws is answered with E_FAIL.
        /// </summary>
        async private Task<int> GetClientClipboard(ClipboardMessageServer clsmsgserver)
        {
            int hr = HRESULT.S_OK;
            try
            {
                await ClipboardServer.Instance.ClipboardServices.GetClientClipboard(clsmsgserver).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.WriteException(0x120000UL, e);
                hr = unchecked((int)0x80004005);
            }

            // Same rule: reply once, then clear the stored ID.
            if (clsmsgserver.CurrentMessageID != 0)
            {
                RpcServer.Reply(hr, clsmsgserver.CurrentMessageID, clsmsgserver);
                clsmsgserver.CurrentMessageID = 0;
            }

            return hr;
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
        #endregion private methods
    }
}
