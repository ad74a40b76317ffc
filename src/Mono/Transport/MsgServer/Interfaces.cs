/*
 * Contracts between a message connection and its handlers: a request target gets each incoming
 * request together with the reply target to answer through, and a DatasetFactory makes a dataset
 * per request from a table name.
 */
using System;
using Proxy.Mono.Transport.PrxDynamicDataExchange;

namespace Proxy.Mono.Transport.MsgServer
{
    public interface IMsgSrvRequestTarget
    {
        int Request(Message request, IMsgSrvReplyTarget replyTarget);
    }

    public interface IMsgSrvReplyTarget
    {
        IMsgSrvReplyTarget ReplyTarget { get; set; }

        int SendReply(Message reply);
    }

    public interface IMsgSrvMessageServer
    {
        MsgSrvConnection CurrentConnection { get; }

        bool IsServer { get; }
    }

    /// <summary>
    /// What the peer said in its hello: its reference, or null when it gave none.
    /// </summary>
    public class MsgSrvConnection
    {
        public MsgSrvConnection(string reference)
        {
            // Reference is null on a connection that has not received a peer's hello.
            Reference = reference;
        }

        public string Reference { get; private set; }
    }

    public interface IMsgSrvDataset
    {
        int EnumStart(Record record);
        int EnumNext();
        int GetCurrent(out Record record);
        int EnumEnd();
        int SetRecord(uint nFlags, Record record);
        int SetGetRecord(uint nFlags, Record record, out Record recordGet);
        int DeleteRecord(uint nFlags, Record record);
        int GetRecord(Record record, out Record recordGet);
        int EnableNotification(uint nFlags, uint nBitFlags, Record record);
    }

    /// <summary>
    /// DbServer calls the factory once per request with the query's table and the connection, then
    /// drives EnumStart, EnumNext with GetCurrent, and EnumEnd in that order.
    /// </summary>
    public delegate IMsgSrvDataset DatasetFactory(string table, IMsgSrvReplyTarget replyTarget);
}
