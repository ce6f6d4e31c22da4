// Stand-in for the native clipboard plug-in, which the program that loads this library hands to
// ClipboardServer.Init. The clipboard here is an in-memory ProxyDataObject.
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Transport.MsgServer;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Proxy.Stubs
{
    public class StandInClipboardServices : ClipboardServices
    {
        private volatile ProxyDataObject m_clipboard = new ProxyDataObject();
        private volatile bool m_eventsEnabled;
        private volatile bool m_stop;

        public event OnContentsChanged ContentsChanged;

        public ProxyDataObject Clipboard { get { return m_clipboard; } }
        public bool ContentsChangedEventsEnabled { get { return m_eventsEnabled; } }

        /// <summary>
        /// A user's copy: the clipboard is replaced by contents.
        /// </summary>
        public void Copy(ProxyDataObject contents)
        {
            m_clipboard = contents;
            if (m_eventsEnabled && ContentsChanged != null)
                ContentsChanged();
        }

        public void EnableContentsChangedEvents(bool isOn)
        {
            m_eventsEnabled = isOn;
        }

        /// <summary>
        /// A new data object with the clipboard's entries, as a native capture makes one.
        /// </summary>
        public Task<ProxyDataObject> CaptureLocalClipboard()
        {
            var clipboard = m_clipboard;
            var capture = new ProxyDataObject();
            lock (clipboard)
            {
                FormatEtc formatetc;
                clipboard.BeginEnumFormats();
                while (clipboard.EnumNext(out formatetc))
                    capture.SetData(formatetc.format_, formatetc.name_, formatetc.index_, clipboard.RetrieveData(formatetc));
            }
            return Task.FromResult(capture);
        }

        /// <summary>
        /// Rebuilds the clipboard from the peer's format, data and error tables.
        /// </summary>
        public async Task<int> GetClientClipboard(ClipboardMessageServer server)
        {
            m_stop = false;
            var formats = Query(server, "format", "");
            int hr = await formats.QueryAsync().ConfigureAwait(false);
            if (!HRESULT.SUCCEEDED(hr))
                return hr;

            var contents = new ProxyDataObject();
            foreach (var row in formats.Rows)
            {
                if (m_stop)
                    return HRESULT.E_FAIL;
                var format = (int)row.GetField(ClipboardFormatDataset.GetFieldIndex("format"));
                var name = (string)row.GetField(ClipboardFormatDataset.GetFieldIndex("formatname"));
                var index = (int)row.GetField(ClipboardFormatDataset.GetFieldIndex("lindex"));
                var data = Query(server, "data", String.Format("{0}\\{1}\\{2}", format, name, index));
                if (!HRESULT.SUCCEEDED(await data.QueryAsync().ConfigureAwait(false)))
                    continue;

                var bytes = data.Rows.SelectMany(x => (byte[])x.GetField(ClipboardDataDataset.GetFieldIndex("data")));
                contents.SetData(format > 0xC000 && name.Length > 0 ? contents.RegisterFormat(name) : (uint)format,
                    name, index, bytes.ToArray());
            }

            var errors = Query(server, "error", "");
            hr = await errors.QueryAsync().ConfigureAwait(false);
            if (!HRESULT.SUCCEEDED(hr))
                return hr;
            foreach (var error in errors.Rows)
                Console.Error.WriteLine("Peer could not read format {0} index {1}: {2:X}",
                    error.GetField(ProxyDataObject.ClipboardErrorSchema[0].key),
                    error.GetField(ProxyDataObject.ClipboardErrorSchema[1].key),
                    error.GetField(ProxyDataObject.ClipboardErrorSchema[2].key));

            if (m_stop)
                return HRESULT.E_FAIL;
            m_clipboard = contents;
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Ends a GetClientClipboard that is still running.
        /// </summary>
        public int StopClipboard()
        {
            m_stop = true;
            return HRESULT.S_OK;
        }

        private static DbClient Query(ClipboardMessageServer server, string dataset, string table)
        {
            return new DbClient(server, ClipboardCommand.clsDataService, dataset, table);
        }
    }
}
