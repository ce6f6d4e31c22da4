using System.Collections.Generic;
using System.IO;

namespace Proxy.Mono.Transport.MsgServer
{
    public enum MessageKind : byte
    {
        Request,
        Reply,
        /// <summary>The sender serves requests again: the receiver runs OnRequestStart.</summary>
        Start,
        /// <summary>The sender's incoming has stopped: the receiver runs OnRequestStop.</summary>
        Stop
    }

    /// <summary>
    /// One message between the two ends of a connection. A request names a service; its reply
    /// carries the request's ID and an HRESULT. Both may carry records.
    /// </summary>
    public class Message
    {
        public MessageKind Kind { get; set; }

        /// <summary>
        /// The request's ID, which its reply repeats. 0 names no request, and a reply to it is
        /// dropped.
        /// </summary>
        public uint ID { get; set; }
        public uint Service { get; set; }
        public int HResult { get; set; }
        public List<Record> Records { get; private set; } = new List<Record>();

        internal byte[] ToBytes()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)this.Kind);
            writer.Write(this.ID);
            writer.Write(this.Service);
            writer.Write(this.HResult);
            writer.Write(this.Records.Count);
            foreach (var record in this.Records)
                record.Write(writer);
            return stream.ToArray();
        }

        internal static Message Read(BinaryReader reader)
        {
            var message = new Message();
            message.Kind = (MessageKind)reader.ReadByte();
            message.ID = reader.ReadUInt32();
            message.Service = reader.ReadUInt32();
            message.HResult = reader.ReadInt32();
            for (int count = reader.ReadInt32(); count > 0; count--)
                message.Records.Add(Record.Read(reader));
            return message;
        }
    }
}
