/*
 * Lets one end of a connection read a named dataset's table from the other end. DbDirectory maps
 * dataset names to factories. DbServer is the request target for a service: it looks up the
 * factory named in the query's first record, builds a dataset for the requested table, and
 * enumerates its rows into a single reply. DbClient builds that criteria record with the same two
 * keys, sends it through MessageServer.Call, and keeps the reply's records as Rows.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// Builds a dataset for the named table. It also gets the reply target of the connection that
    /// asked.
    /// </summary>
    public delegate IMsgSrvDataset DatasetFactory(string table, IMsgSrvReplyTarget replyTarget);

    public class DbDirectory
    {
        private Dictionary<string, DatasetFactory> m_datasets = new Dictionary<string, DatasetFactory>();

        /// <summary>
        /// The schema is not kept: each record carries its values' types across the wire.
        /// </summary>
        public void RegisterDataset(string name, DatasetFactory factory, DbSchemaField[] schema)
        {
            // Registering a name again replaces its earlier factory.
            m_datasets[name] = factory;
        }

        public DatasetFactory FindDataset(string name)
        {
            DatasetFactory factory;
            // Gives null for an unknown name. DbServer answers that case with E_NOTIMPL.
            return m_datasets.TryGetValue(name, out factory) ? factory : null;
        }
    }

    /// <summary>
    /// Answers a query for a dataset's table with the HRESULT of its EnumStart and its rows.
    /// </summary>
    public class DbServer : IMsgSrvRequestTarget
    {
        /// <summary>
        /// Keys of the criteria record's two fields. DbClient writes them and DbServer reads them,
        /// so both must keep the same values.
        /// </summary>
        public const uint DatasetKey = 0;
        public const uint TableKey = 1;

        private DbDirectory m_directory;

        public DbServer(DbDirectory directory)
        {
            m_directory = directory;
        }

        public int Request(Message query, IMsgSrvReplyTarget replyTarget)
        {
            // Only the first record is read. A query with no records throws here, and
            // MessageServer.Serve catches that and answers E_FAIL.
            var criteria = query.Records[0];
            // The reply stays E_NOTIMPL when no dataset of that name is registered.
            var reply = new Message { Kind = MessageKind.Reply, ID = query.ID, HResult = HRESULT.E_NOTIMPL };
            var factory = m_directory.FindDataset((string)criteria.GetField(DatasetKey));
            if (factory != null)
            {
                var dataset = factory((string)criteria.GetField(TableKey), replyTarget);
                // EnumStart's HRESULT is what the caller gets. Rows are read only when it is S_OK.
                // For example, S_FALSE gives an empty reply carrying S_FALSE, yet EnumEnd still
                // runs, because 1 counts as success.
                int hr = reply.HResult = dataset.EnumStart(criteria);
                while (hr == HRESULT.S_OK && dataset.EnumNext() == HRESULT.S_OK)
                {
                    Record row;
                    // A row whose GetCurrent fails is skipped, and enumeration goes on.
                    if (dataset.GetCurrent(out row) == HRESULT.S_OK)
                        reply.Records.Add(row);
                }
                // EnumEnd is paired only with a start that succeeded.
                if (HRESULT.SUCCEEDED(hr))
                    dataset.EnumEnd();
            }
            // This is the only reply for the query. Serve does not read the value returned below.
            replyTarget.Send(reply);
            return HRESULT.S_OK;
        }
    }

    /// <summary>
    /// Reads a table of a dataset on the other end: the reply's HRESULT, and its Rows.
    /// </summary>
    public class DbClient
    {
        private MessageServer m_server;
        private uint m_service;
        private string m_dataset;
        private string m_table;

        public DbClient(MessageServer server, uint service, string dataset, string table)
        {
            m_server = server;
            m_service = service;
            m_dataset = dataset;
            m_table = table;
        }

        public List<Record> Rows { get; private set; }

        /// <summary>
        /// Gives the reply's HRESULT. If the connection has closed, Call yields E_FAIL with no
        /// records, so Rows becomes an empty list.
        /// </summary>
        public async Task<int> QueryAsync()
        {
            var criteria = new Record();
            criteria.AddField(DbServer.DatasetKey, m_dataset);
            criteria.AddField(DbServer.TableKey, m_table);
            var reply = await m_server.Call(
                new Message { Kind = MessageKind.Request, Service = m_service, Records = { criteria } }).ConfigureAwait(false);
            // Each query replaces Rows.
            this.Rows = reply.Records;
            return reply.HResult;
        }
    }
}
