using System;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// Serves the requests of one service. It sends its own reply through replyTarget, at once or
    /// later.
    /// </summary>
    public interface IMsgSrvRequestTarget
    {
        int Request(Message request, IMsgSrvReplyTarget replyTarget);
    }

    public interface IMsgSrvReplyTarget
    {
        IMsgSrvReplyTarget ReplyTarget { get; }
        void Send(Message message);
    }

    public interface IMsgSrvMessageServer
    {
        bool IsServer { get; }
        MsgSrvConnection CurrentConnection { get; }
    }

    /// <summary>
    /// A table that DbServer enumerates: EnumStart, then EnumNext and GetCurrent while they give
    /// S_OK, then EnumEnd.
    /// </summary>
    public interface IMsgSrvDataset
    {
        int EnumStart(Record criteria);
        int EnumNext();
        int GetCurrent(out Record data);
        int EnumEnd();
        int SetRecord(UInt32 subscription_id, Record record);
        int SetGetRecord(UInt32 subscription_id, Record record_in, out Record record_out);
        int DeleteRecord(UInt32 subscription_id, Record record);
        int GetRecord(Record criteria, out Record record);
        int EnableNotification(UInt32 flags, UInt32 subscription_id, Record criteria);
    }
}
