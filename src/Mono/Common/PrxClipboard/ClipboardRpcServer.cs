/*
 * Handles clipboard RPCs that arrive on a ClipboardMessageServer and sends each reply through
 * RpcServer.Reply. Request dispatches on the function code and on whether the connection is the
 * server side. On the server side, capture and client-clipboard requests are checked against
 * RightsMask and then run as background tasks, which send the reply when the clipboard work
 * finishes. Draw notifications and auto-share queries are answered at once. Request itself returns
 * S_OK in every case, and the outcome travels in the reply.
 */
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Utility.PrxLog;
using System;
using System.Threading.Tasks;

namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardRpcServer : IMsgSrvRequestTarget
    {
        InstanceLogger instanceLogger;

        public static void Init(RpcDirectory directory)
        {
            directory.RegisterServer(
                ClipboardCommand.clsRpcService,
                new ClipboardRpcServer());
        }

        public int Request(Message request, IMsgSrvReplyTarget replyTarget)
        {
            // The reply target must be a ClipboardMessageServer, because both casts depend on it.
            var rt = (IMsgSrvMessageServer)replyTarget;
            var client = rt.CurrentConnection;
            var clsmsgserver = (ClipboardMessageServer)rt;

            var rpcCommand = new RpcCommand(request);

            // Capture is handled only on the server side and needs bit 0x40 of RightsMask; without
            // that bit the reply is E_ACCESSDENIED.
            if (rt.IsServer && rpcCommand.Function == ClipboardCommand.clsFnCaptureLocalClipboard)
            {
                Log.WriteInfo(EventCategory.Rpc, "Request got clsFnCaptureLocalClipboard");
                if ((clsmsgserver.RightsMask & 0x40u) == 0)
                {
                    RpcServer.Reply(
                        HRESULT.E_ACCESSDENIED,
                        request.ID,
                        replyTarget);
                    return HRESULT.S_OK;
                }

                // The ID is stored, and handed to CaptureLocalClipboard so that it can send this
                // request's reply once DataObject is ready.
                clsmsgserver.CurrentMessageID = request.ID;

                // Hold off the reply unitl DataObject is available.
                Task.Run(() => { return CaptureLocalClipboard(clsmsgserver, request.ID); });
            }
            else if (!rt.IsServer && rpcCommand.Function == ClipboardCommand.ctlFnOnDrawHostClipboard)
            {
                Log.WriteInfo(EventCategory.Rpc, "Request got ctlFnOnDrawHostClipboard");
 
                // Both cases answer S_OK, but only auto-share also starts GetClipboard, which asks
                // the server to capture its clipboard and then pulls the content.
                if (clsmsgserver.AutoShareClipboard)
                {
                    // Reply immidiately because we want to save the clipboard content from the server
                    RpcServer.Reply(
                        HRESULT.S_OK,
                        request.ID,
                        replyTarget);
 
                    // This starts only after the reply has been sent, so the server's draw
                    // notification completes before this side issues its own capture RPC.
                    Task.Factory.StartNew(() => { return clsmsgserver.GetClipboard(); });
                    return HRESULT.S_OK;
                }

                RpcServer.Reply(
                    HRESULT.S_OK,
                    request.ID,
                    replyTarget);
            }
            else if (rpcCommand.Function == ClipboardCommand.clsFnGetClientClipboard)
            {
                Log.WriteInfo(EventCategory.Rpc, "Request got clsFnGetClientClipboard");
                // The 0x80 rights check applies only on the server side; the client side always
                // goes on to fetch.
                if (rt.IsServer && (clsmsgserver.RightsMask & 0x80u) == 0)
                { 
                    RpcServer.Reply(
                        HRESULT.E_ACCESSDENIED,
                        request.ID,
                        replyTarget);
                    return HRESULT.S_OK;
                }

                clsmsgserver.CurrentMessageID = request.ID;
                // The reply is deferred to the task, which carries its own copy of request.ID.
                Task.Run( () => { return GetClientClipboard(clsmsgserver, request.ID); });
            }
            else if (rpcCommand.Function == ClipboardCommand.clsFnCanAutoShareClipboard)
            {
                Log.WriteInfo(EventCategory.Rpc, "Request got clsFnCanAutoShareClipboard");
                // Always answered with S_OK.
                RpcServer.Reply(
                    HRESULT.S_OK,
                    request.ID,
                    replyTarget);
            }
            else
            {
                Log.WriteInfo(EventCategory.Rpc, "Request got {0} returning E_NOTIMPL", rpcCommand.Function);
                RpcServer.Reply(
                    HRESULT.E_NOTIMPL,
                    request.ID,
                    replyTarget);
            }
            // S_OK here only means the request was handled; the caller's result code has been
            // sent, or will be sent, in the reply.
            return HRESULT.S_OK;
        }

        async Task<int> CaptureLocalClipboard(ClipboardMessageServer clsmsgserver, uint messageID)
        {
            // The capture is stored on the server before the reply goes out, so the peer's
            // follow-up reads find it.
            clsmsgserver.DataObject = await ClipboardServer.Instance.ClipboardServices.CaptureLocalClipboard().ConfigureAwait(false);

            clsmsgserver.DataObjectUsesMessageServer = false; // Do not re-enter message server with returning ProxyDataObject. Bad for Delphi.

            // The reply goes out only if the request has an ID. Each task replies to its own
            // request, so one that arrives meanwhile keeps its reply.
            if (messageID != 0)
            {
                RpcServer.Reply(
                    HRESULT.S_OK,
                    messageID,
                    clsmsgserver);
            }
            return HRESULT.S_OK;
        }

        async Task<int> GetClientClipboard(ClipboardMessageServer clsmsgserver, uint messageID)
        {
            // The reply is S_OK whatever the awaited call returns.
            await ClipboardServer.Instance.ClipboardServices.GetClientClipboard(clsmsgserver).ConfigureAwait(false);

            if (messageID !=  0)
            {
                RpcServer.Reply(
                    HRESULT.S_OK,
                    messageID,
                    clsmsgserver);
            }
            return HRESULT.S_OK;
        }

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
