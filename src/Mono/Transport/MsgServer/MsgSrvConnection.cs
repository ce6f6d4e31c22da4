using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// A MessageServer's TCP connection and its stream control. One thread reads messages and
    /// hands them to the server; another writes the queued ones.
    /// </summary>
    public class MsgSrvConnection
    {
        private MessageServer m_server;
        private TcpClient m_client;
        private NetworkStream m_stream;
        private BlockingCollection<Message> m_outgoing = new BlockingCollection<Message>();
        private CancellationTokenSource m_closing = new CancellationTokenSource();
        private Thread m_reader;
        private volatile bool m_incomingStopped;

        internal MsgSrvConnection(MessageServer server, TcpClient client)
        {
            m_server = server;
            m_client = client;
            m_stream = client.GetStream();
        }

        /// <summary>
        /// While set, this end answers each of the peer's requests with a failure HRESULT.
        /// </summary>
        public bool IncomingStopped { get { return m_incomingStopped; } }

        internal void Start()
        {
            m_reader = new Thread(this.Receive) { IsBackground = true };
            m_reader.Start();
            new Thread(this.Transmit) { IsBackground = true }.Start();
        }

        internal void Send(Message message)
        {
            m_outgoing.Add(message);
        }

        public void RequestStopIncoming()
        {
            m_incomingStopped = true;
        }

        /// <summary>
        /// Serves the peer's requests again, and asks the peer to start: it runs OnRequestStart.
        /// </summary>
        public void RequestStartIncoming()
        {
            m_incomingStopped = false;
            this.Send(new Message { Kind = MessageKind.Start });
        }

        /// <summary>
        /// Drops what is queued and not yet written. A dropped request's caller gets a failure.
        /// </summary>
        public void ResetOutgoingStream()
        {
            Message dropped;
            while (m_outgoing.TryTake(out dropped))
                m_server.Fail(dropped);
        }

        /// <summary>
        /// Tells the peer that this end's incoming has stopped: it runs OnRequestStop.
        /// </summary>
        public void SendMediumStopSequence()
        {
            this.Send(new Message { Kind = MessageKind.Stop });
        }

        /// <summary>
        /// Closes the connection, and returns once this end's OnDisconnect has run.
        /// </summary>
        public void Close()
        {
            m_client.Close();
            if (Thread.CurrentThread != m_reader)
                m_reader.Join();
        }

        private void Receive()
        {
            try
            {
                var reader = new BinaryReader(new BufferedStream(m_stream));
                while (true)
                    m_server.Dispatch(Message.Read(reader));
            }
            catch (Exception e)
            {
                Debug.Log.WriteDebug("Connection ended: {0}", e.Message);
            }
            finally
            {
                m_closing.Cancel();
                m_client.Close();
                m_server.Closed();
            }
        }

        private void Transmit()
        {
            try
            {
                foreach (var message in m_outgoing.GetConsumingEnumerable(m_closing.Token))
                {
                    var bytes = message.ToBytes();
                    m_stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception)
            {
                // Closed here or by the peer. Closing the client ends Receive too.
                m_client.Close();
            }
        }
    }
}
