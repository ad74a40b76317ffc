/*
 * Thread-safe registries for the message servers: one maps dataset names to their factories and
 * schemas, the other maps dispatch numbers to request targets. Looking up an unknown key returns
 * null instead of throwing, and registering a key again replaces its entry.
 */
using System;
using System.Collections.Concurrent;
using Proxy.Mono.Transport.PrxDynamicDataExchange;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// The datasets served by name; registering a name again replaces it.
    /// </summary>
    public class DbDirectory
    {
        private ConcurrentDictionary<string, DatasetFactory> factories_ = new ConcurrentDictionary<string, DatasetFactory>();
        private ConcurrentDictionary<string, FieldSchema[]> schemas_ = new ConcurrentDictionary<string, FieldSchema[]>();

        public void RegisterDataset(string name, DatasetFactory factory, FieldSchema[] schema)
        {
            // The factory and the schema for a name are stored in two separate maps and are looked
            // up independently.
            factories_[name] = factory;
            schemas_[name] = schema;
        }

        public DatasetFactory FindDataset(string name)
        {
            DatasetFactory factory;
            // A null here makes DbServer reply with its not-implemented hr instead of opening a
            // dataset.
            return factories_.TryGetValue(name, out factory) ? factory : null;
        }

        public FieldSchema[] FindSchema(string name)
        {
            FieldSchema[] schema;
            return schemas_.TryGetValue(name, out schema) ? schema : null;
        }
    }

    /// <summary>
    /// The RPC servers by number; registering a number again replaces it.
    /// </summary>
    public class RpcDirectory
    {
        private ConcurrentDictionary<int, IMsgSrvRequestTarget> servers_ = new ConcurrentDictionary<int, IMsgSrvRequestTarget>();

        public void RegisterServer(int number, IMsgSrvRequestTarget server)
        {
            servers_[number] = server;
        }

        public IMsgSrvRequestTarget FindServer(int number)
        {
            IMsgSrvRequestTarget server;
            // A null here makes the caller treat the number as having no server.
            return servers_.TryGetValue(number, out server) ? server : null;
        }
    }
}
