/*
 * Carries dataset reads over a message connection. DbClient sends a request to dispatch number 2
 * whose single record holds the dataset name in field 1 and the table in field 2, then awaits the
 * reply. DbServer, registered for that number, looks the dataset up in its DbDirectory, enumerates
 * it and returns every record it got in one reply.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.PrxDynamicDataExchange;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// Runs a request's dataset on a table and replies EnumStart's hr with the records.
    /// </summary>
    public class DbServer : IMsgSrvRequestTarget
    {
        private DbDirectory directory_;

        public DbServer(DbDirectory directory)
        {
            directory_ = directory;
        }

        public int Request(Message request, IMsgSrvReplyTarget replyTarget)
        {
            Record query = request.Records[0];
            DatasetFactory factory = directory_.FindDataset((string)query[1]);
            Message reply = new Message(MessageKinds.Reply, DbClient.Dispatch, request.ID);
            // 0x80004001 stays as the reply hr when the dataset name is not in the directory.
            reply.Hr = unchecked((int)0x80004001);

            if (factory != null)
            {
                IMsgSrvDataset dataset = factory((string)query[2], replyTarget);
                reply.Hr = dataset.EnumStart(query);
                // The loop ends on the first non-S_OK from EnumStart or EnumNext; a record whose
                // GetCurrent fails or is null is skipped rather than ending the reply.
                while (reply.Hr == HRESULT.S_OK && dataset.EnumNext() == HRESULT.S_OK)
                {
                    Record record;
                    if (HRESULT.SUCCEEDED(dataset.GetCurrent(out record)) && record != null)
                    {
                        reply.Records.Add(record);
                    }
                }
                // EnumEnd runs once EnumStart has run, whatever hr ended the enumeration.
                dataset.EnumEnd();
            }
            return replyTarget.SendReply(reply);
        }
    }

    /// <summary>
    /// Reads a dataset of the peer: InvokeAsync gives the hr, Records the records.
    /// </summary>
    public class DbClient
    {
        public const int Dispatch = 2;

        private MessageServer server_;
        private Record query_ = new Record();

        public DbClient(MessageServer server, string dataset, string table)
        {
            server_ = server;
            query_.AddField(1, dataset);
            query_.AddField(2, table);
        }

        public List<Record> Records { get; private set; }

        public async Task<int> InvokeAsync()
        {
            Message reply = await server_.Invoke(new Message(MessageKinds.Request, Dispatch, 0, query_), true).ConfigureAwait(false);
            // Records is taken from the reply, so it has no value until InvokeAsync has completed.
            Records = reply.Records;
            return reply.Hr;
        }
    }
}
