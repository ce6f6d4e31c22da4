using System.Collections.Generic;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.MsgServer
{
    public class RpcDirectory
    {
        private Dictionary<uint, IMsgSrvRequestTarget> m_servers = new Dictionary<uint, IMsgSrvRequestTarget>();

        public void RegisterServer(uint service, IMsgSrvRequestTarget target)
        {
            m_servers[service] = target;
        }

        public IMsgSrvRequestTarget FindServer(uint service)
        {
            IMsgSrvRequestTarget target;
            return m_servers.TryGetValue(service, out target) ? target : null;
        }
    }

    /// <summary>
    /// Hands each request to the target that its directory holds for the request's service.
    /// </summary>
    public class RpcServer : IMsgSrvRequestTarget
    {
        private RpcDirectory m_directory;

        public RpcServer(RpcDirectory directory)
        {
            m_directory = directory;
        }

        public int Request(Message request, IMsgSrvReplyTarget replyTarget)
        {
            var target = m_directory.FindServer(request.Service);
            if (target != null)
                return target.Request(request, replyTarget);

            Reply(HRESULT.E_NOTIMPL, request.ID, replyTarget);
            return HRESULT.S_OK;
        }

        public static void Reply(int hr, uint requestId, IMsgSrvReplyTarget replyTarget)
        {
            replyTarget.Send(new Message { Kind = MessageKind.Reply, ID = requestId, HResult = hr });
        }
    }

    /// <summary>
    /// An RPC request's function, which its first record carries.
    /// </summary>
    public class RpcCommand
    {
        public const uint FunctionKey = 0;

        public RpcCommand(Message message)
        {
            this.Function = (uint)message.Records[0].GetField(FunctionKey);
        }

        public uint Function { get; private set; }
    }

    /// <summary>
    /// Calls a function on the other end. The function's high 16 bits name the service it is sent
    /// to.
    /// </summary>
    public class RpcClient
    {
        private MessageServer m_server;
        private uint m_function;

        public RpcClient(MessageServer server, uint function)
        {
            m_server = server;
            m_function = function;
        }

        public async Task<int> InvokeAsync()
        {
            return (await m_server.Call(this.Request()).ConfigureAwait(false)).HResult;
        }

        /// <summary>
        /// Sends the request with ID 0, so that no reply is awaited.
        /// </summary>
        public void InvokeNoWait()
        {
            m_server.Send(this.Request());
        }

        private Message Request()
        {
            var args = new Record();
            args.AddField(RpcCommand.FunctionKey, m_function);
            return new Message { Kind = MessageKind.Request, Service = m_function >> 16, Records = { args } };
        }
    }
}
