/*
 * Runs one end of a message connection. Request targets are registered per service, and replies
 * are paired with pending calls by ID. Open creates a MsgSrvConnection, runs OnConnect, and then
 * starts its reader and writer threads. The reader thread calls Dispatch for each incoming
 * message, which completes a pending call, runs the Start or Stop hook, or serves a request. When
 * reading ends, Closed fails every pending call and runs OnDisconnect. From then on, Call fails at
 * once.
 */
using Proxy.Mono.Transport.PrxNetClient;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// One end of a connection. It hands each request to the target registered for its service,
    /// and matches replies to the calls that wait for them. The accepting end IsServer.
    /// </summary>
    public class MessageServer : IMsgSrvMessageServer, IMsgSrvReplyTarget
    {
        /// <summary>
        /// Read on the reader thread without a lock. A request that arrives before its service is
        /// registered is answered with E_NOTIMPL.
        /// </summary>
        private Dictionary<uint, IMsgSrvRequestTarget> m_targets = new Dictionary<uint, IMsgSrvRequestTarget>();
        /// <summary>
        /// Calls waiting for replies, by request ID. The lock on this dictionary also guards
        /// m_lastID and m_closed.
        /// </summary>
        private Dictionary<uint, TaskCompletionSource<Message>> m_pending = new Dictionary<uint, TaskCompletionSource<Message>>();
        private uint m_lastID;
        /// <summary>
        /// Set by Closed, so a later Call fails at once instead of waiting for a reply that cannot
        /// come.
        /// </summary>
        private bool m_closed;

        /// <summary>
        /// Null until Accept or ConnectAsync has run Open. Send, Disconnect and Serve depend on it.
        /// </summary>
        protected MsgSrvConnection application;
        protected bool m_Stopped;

        public MessageServer(Guid? id)
        {
            // A null id gets a new Guid.
            this.Id = id ?? Guid.NewGuid();
        }

        public Guid Id { get; private set; }
        public bool IsServer { get; private set; }
        public IMsgSrvReplyTarget ReplyTarget { get; set; }
        public uint RightsMask { get; set; }
        public bool AutoStop { get; set; }
        public MsgSrvConnection CurrentConnection { get { return this.application; } }

        public void RegisterRequestTarget(uint service, IMsgSrvRequestTarget target)
        {
            m_targets[service] = target;
        }

        /// <summary>
        /// Serves a connection that a listener accepted.
        /// </summary>
        public void Accept(TcpClient client)
        {
            this.Open(client, true);
        }

        public async Task ConnectAsync(string host, int port)
        {
            var client = new TcpClient();
            // Open may continue on a thread-pool thread, not the caller's.
            await client.ConnectAsync(host, port).ConfigureAwait(false);
            this.Open(client, false);
        }

        public void Disconnect()
        {
            // Blocks until the reader thread has run Closed and OnDisconnect, unless it is called
            // from that thread.
            this.application.Close();
        }

        private void Open(TcpClient client, bool isServer)
        {
            // Set before OnConnect, so overrides can read it.
            this.IsServer = isServer;
            this.application = new MsgSrvConnection(this, client);
            // Runs before the threads start, so no message is dispatched until it returns.
            // Messages it sends wait in the queue.
            this.OnConnect();
            this.application.Start();
        }

        public void Send(Message message)
        {
            // Only queues the message. The writer thread writes it.
            this.application.Send(message);
        }

        /// <summary>
        /// Sends a request and gives its reply. When the connection ends first, the reply is a
        /// failure.
        /// </summary>
        public Task<Message> Call(Message request)
        {
            // SetResult is called from the reader thread. Running continuations asynchronously
            // keeps the awaiting code from running inline and stalling reading.
            var caller = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (m_pending)
            {
                if (m_closed)
                {
                    caller.SetResult(Failure(0));
                    return caller.Task;
                }
                // IDs wrap around and skip 0: after 0xFFFFFFFF, ++ gives 0, so the second ++ gives
                // 1. A reply with ID 0 would be dropped.
                request.ID = ++m_lastID == 0 ? ++m_lastID : m_lastID;
                // The entry is added before sending, so a fast reply still finds it.
                m_pending.Add(request.ID, caller);
            }
            this.Send(request);
            return caller.Task;
        }

        /// <summary>
        /// Runs on the reader thread, one message at a time. A slow target delays every later
        /// message, replies included.
        /// </summary>
        internal void Dispatch(Message message)
        {
            switch (message.Kind)
            {
                case MessageKind.Reply: this.Complete(message); break;
                case MessageKind.Start: this.OnRequestStart(); break;
                case MessageKind.Stop: this.OnRequestStop(); break;
                // Requests, and any kind value not listed above, are served as requests.
                default: this.Serve(message); break;
            }
        }

        private void Serve(Message request)
        {
            IMsgSrvRequestTarget target;
            int hr = HRESULT.E_NOTIMPL;
            // While incoming is stopped, every request fails with E_FAIL without reaching its
            // target.
            if (this.application.IncomingStopped)
                hr = HRESULT.E_FAIL;
            else if (m_targets.TryGetValue(request.Service, out target))
            {
                try
                {
                    // The target sends its own reply. If it throws after replying, the E_FAIL
                    // reply below goes out too, and the peer drops it because no call is pending
                    // under that ID.
                    target.Request(request, this);
                    return;
                }
                catch (Exception e)
                {
                    Debug.Log.WriteDebug("Request for service {0:X} failed: {1}", request.Service, e);
                    hr = HRESULT.E_FAIL;
                }
            }
            // Answers E_NOTIMPL for an unregistered service, or E_FAIL.
            RpcServer.Reply(hr, request.ID, this);
        }

        private void Complete(Message reply)
        {
            TaskCompletionSource<Message> caller;
            lock (m_pending)
            {
                // Replies with an unknown or already completed ID, including 0, are ignored.
                if (!m_pending.Remove(reply.ID, out caller))
                    return;
            }
            caller.SetResult(reply);
        }

        private static Message Failure(uint id)
        {
            return new Message { Kind = MessageKind.Reply, ID = id, HResult = HRESULT.E_FAIL };
        }

        /// <summary>
        /// A request that was never sent fails its caller.
        /// </summary>
        internal void Fail(Message message)
        {
            // Only requests have callers, so dropped replies and Start or Stop messages end here.
            if (message.Kind == MessageKind.Request)
                this.Complete(Failure(message.ID));
        }

        internal void Closed()
        {
            List<TaskCompletionSource<Message>> callers;
            lock (m_pending)
            {
                // Set under the same lock as the snapshot, so each Call is either in the snapshot
                // or sees m_closed.
                m_closed = true;
                callers = new List<TaskCompletionSource<Message>>(m_pending.Values);
                m_pending.Clear();
            }
            // These failures carry ID 0, not the call's own ID.
            foreach (var caller in callers)
                caller.SetResult(Failure(0));
            // Runs on the reader thread, after every waiting caller has been released.
            this.OnDisconnect();
        }

        /// <summary>
        /// OnConnect runs before reading starts. The other hooks run on the reader thread.
        /// </summary>
        protected virtual void OnConnect() { }
        protected virtual void OnDisconnect() { }
        protected virtual void OnRequestStart() { }
        protected virtual void OnRequestStop() { }
        protected virtual void OnViewerEnteredJoint(WireProtocolViewerEnteredJointArgs args) { }
        protected virtual void OnViewerLeftJoint(WireProtocolViewerEnteredJointArgs args) { }
    }
}
