using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Record = Proxy.Mono.Transport.MsgServer.Record;

namespace Proxy.Tests
{
    /// <summary>
    /// The jobs of the clipboard, over a host and a viewer joined by loopback TCP as the example
    /// joins them. Both ends share this process, its ClipboardServer and one stand-in.
    /// </summary>
    public class ClipboardJobTests : IDisposable
    {
        static readonly StandInClipboardServices Services = Init();
        /// <summary>
        /// Registers "FileContents" on a throwaway data object and keeps the number it returns,
        /// which Sample and the expected table rows use as the file format.
        /// </summary>
        static readonly uint FileContents = new ProxyDataObject().RegisterFormat("FileContents");

        /// <summary>
        /// Holds both ends of every pair that Connect makes, so that Dispose can disconnect them
        /// even when an assertion fails partway through a test.
        /// </summary>
        List<ClipboardMessageServer> m_servers = new List<ClipboardMessageServer>();

        static StandInClipboardServices Init()
        {
            var services = new StandInClipboardServices();
            ClipboardServer.Instance.Init(services);
            return services;
        }

        public void Dispose()
        {
            foreach (var server in m_servers)
                server.Disconnect();
        }

        /// <summary>
        /// Port 0 lets the OS pick a free loopback port. The host gets the given rights mask, whose
        /// default 0xC0 is 0x40 | 0x80: in these tests 0x40 is the bit a viewer's pull needs and
        /// 0x80 the bit its push needs.
        /// </summary>
        async Task<(ClipboardMessageServer host, T viewer)> Connect<T>(T viewer, uint rights = 0xC0)
            where T : ClipboardMessageServer
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept is started before the viewer connects, and is awaited only after the
            // connect completes.
            var accepted = listener.AcceptTcpClientAsync();
            await viewer.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            var host = new ClipboardMessageServer { RightsMask = rights };
            host.Accept(await accepted);
            // Only the listener stops here; the accepted connection stays open.
            listener.Stop();
            m_servers.Add(host);
            m_servers.Add(viewer);
            return (host, viewer);
        }

        /// <summary>
        /// Builds a fresh viewer whose AutoShareClipboard is set by auto, then joins it as
        /// Connect&lt;T&gt; does.
        /// </summary>
        Task<(ClipboardMessageServer host, ClipboardMessageServer viewer)> Connect(uint rights = 0xC0, bool auto = false)
        {
            return Connect(new ClipboardMessageServer { AutoShareClipboard = auto }, rights);
        }

        /// <summary>
        /// Text, 20000 bytes of format 8, an empty format 13 and two files.
        /// </summary>
        static ProxyDataObject Sample()
        {
            var contents = new ProxyDataObject();
            contents.SetData(1, "", -1, Encoding.UTF8.GetBytes("hello"));
            contents.SetData(8, "", -1, Enumerable.Range(0, 20000).Select(x => (byte)x).ToArray());
            contents.SetData(13, "", -1, new byte[0]);
            contents.SetData(FileContents, "FileContents", 0, Encoding.UTF8.GetBytes("first file"));
            contents.SetData(FileContents, "FileContents", 1, Enumerable.Range(0, 9000).Select(x => (byte)(x / 7)).ToArray());
            return contents;
        }

        /// <summary>
        /// Writes one "format/name/index:hex;" part per entry in enumeration order, so two objects
        /// match only if their entries, order and bytes all match. For example, the text entry
        /// gives "1//-1:68656C6C6F;".
        /// </summary>
        static string Describe(ProxyDataObject contents)
        {
            var text = new StringBuilder();
            FormatEtc formatetc;
            contents.BeginEnumFormats();
            while (contents.EnumNext(out formatetc))
                text.AppendFormat("{0}/{1}/{2}:{3};", formatetc.format_, formatetc.name_, formatetc.index_,
                    Convert.ToHexString(contents.RetrieveData(formatetc)));
            return text.ToString();
        }

        /// <summary>
        /// The service is taken from the function's high 16 bits, and the result is the HResult of
        /// the reply.
        /// </summary>
        static Task<int> Call(MessageServer from, uint function)
        {
            return new RpcClient(from, function).InvokeAsync();
        }

        /// <summary>
        /// For the "data" dataset the table is "format\name\index", and an empty table is used for
        /// the others.
        /// </summary>
        static async Task<(int hr, List<Record> rows)> Query(MessageServer from, string dataset, string table = "")
        {
            var query = new DbClient(from, ClipboardCommand.clsDataService, dataset, table);
            int hr = await query.QueryAsync();
            return (hr, query.Rows);
        }

        /// <summary>
        /// Polls up to 200 times at 25 ms, about 5 seconds, then asserts, so a condition that never
        /// holds fails the test instead of hanging it.
        /// </summary>
        static async Task Until(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                await Task.Delay(25);
            Assert.True(condition());
        }

        /// <summary>
        /// Looks fields up by the format dataset's keys, so it is used only on format rows.
        /// </summary>
        static object Field(Record row, string name)
        {
            return row.GetField(ClipboardFormatDataset.GetFieldIndex(name));
        }

        [Fact]
        public async Task SetUp_TablesAndRpcServiceAnswerOnANewConnection()
        {
            var (host, viewer) = await Connect();

            // Before any capture, the format table answers S_FALSE, data and error answer E_FAIL,
            // and an unknown table answers E_NOTIMPL.
            Assert.Equal(HRESULT.S_FALSE, (await Query(viewer, "format")).hr);
            Assert.Equal(HRESULT.E_FAIL, (await Query(viewer, "data", "1")).hr);
            Assert.Equal(HRESULT.E_FAIL, (await Query(viewer, "error")).hr);
            Assert.Equal(HRESULT.E_NOTIMPL, (await Query(viewer, "nosuchtable")).hr);
            Assert.Equal(HRESULT.S_OK, await Call(viewer, ClipboardCommand.clsFnCanAutoShareClipboard));
        }

        [Fact]
        public async Task ConnectionLife_FirstConnectionTurnsEventsOnAndLastTurnsThemOff()
        {
            // This holds only if every earlier test's Dispose disconnected both of its ends.
            Assert.False(Services.ContentsChangedEventsEnabled);
            var first = await Connect();
            Assert.True(Services.ContentsChangedEventsEnabled);
            var second = await Connect();

            first.viewer.Disconnect();
            first.host.Disconnect();
            // Events stay on because the second pair is still connected.
            Assert.True(Services.ContentsChangedEventsEnabled);

            second.viewer.Disconnect();
            second.host.Disconnect();
            Assert.False(Services.ContentsChangedEventsEnabled);
        }

        [Fact]
        public async Task PullHostClipboard_NeedsCaptureRightAndRebuildsEveryFormat()
        {
            Services.Copy(Sample());
            var copied = Services.Clipboard;

            // 0x80 lacks the pull bit. The refusal leaves the host without a data object and
            // leaves the clipboard as the same object.
            var denied = await Connect(rights: 0x80);
            Assert.Equal(HRESULT.E_ACCESSDENIED, await denied.viewer.GetClipboard());
            Assert.Null(denied.host.DataObject);
            Assert.Same(copied, Services.Clipboard);

            var (host, viewer) = await Connect(rights: 0x40);
            Assert.Equal(HRESULT.S_OK, await viewer.GetClipboard());
            // A successful pull replaces the shared clipboard with a rebuilt object, and Describe
            // then checks that the rebuilt contents match the sample.
            Assert.NotSame(copied, Services.Clipboard);
            Assert.Equal(Describe(Sample()), Describe(Services.Clipboard));
        }

        [Fact]
        public async Task PushToHost_NeedsPutRightAndHostReadsTheViewersTables()
        {
            Services.Copy(Sample());
            var copied = Services.Clipboard;

            // 0x40 lacks the push bit.
            var denied = await Connect(rights: 0x40);
            Assert.Equal(HRESULT.E_ACCESSDENIED, await denied.viewer.PutClipboard());
            Assert.Same(copied, Services.Clipboard);

            var (host, viewer) = await Connect(rights: 0x80);
            Assert.Equal(HRESULT.S_OK, await viewer.PutClipboard());
            // The viewer captured its own clipboard so that the host could read its tables.
            Assert.NotNull(viewer.DataObject);
            Assert.NotSame(copied, Services.Clipboard);
            Assert.Equal(Describe(Sample()), Describe(Services.Clipboard));

            // Two pushes in flight on one connection each get their own reply.
            var both = Task.WhenAll(viewer.PutClipboard(), viewer.PutClipboard());
            // If either reply were lost, the 5-second delay would win and Assert.Same would fail
            // instead of hanging.
            Assert.Same(both, await Task.WhenAny(both, Task.Delay(5000)));
            Assert.Equal(new[] { HRESULT.S_OK, HRESULT.S_OK }, await both);
        }

        [Fact]
        public async Task ChangeNotification_ReachesAutoShareViewerBothWays()
        {
            var plain = await Connect();
            Services.Copy(Sample());
            var copied = Services.Clipboard;
            // The host sends the draw notification to a viewer that does not auto-share; the
            // viewer answers S_OK.
            Assert.Equal(HRESULT.S_OK, await Call(plain.host, ClipboardCommand.ctlFnOnDrawHostClipboard));
            // A fixed wait gives any capture time to happen before the test asserts that none did.
            await Task.Delay(300);
            Assert.Null(plain.host.DataObject);
            Assert.Same(copied, Services.Clipboard);

            var (host, viewer) = await Connect(auto: true);
            // Events are on, so this copy raises ContentsChanged toward the auto-share pair.
            Services.Copy(Sample());
            copied = Services.Clipboard;
            // The host captures only for the viewer's pull; the viewer captures only for its push.
            await Until(() => host.DataObject != null && viewer.DataObject != null && Services.Clipboard != copied);
            host.Disconnect();
            viewer.Disconnect();
            // The ends are disconnected before the comparison, so no later transfer can replace
            // the clipboard while Describe reads it.
            Assert.Equal(Describe(Sample()), Describe(Services.Clipboard));
        }

        [Fact]
        public async Task RpcAnswers_UnknownFunctionsServicesAndViewerCaptureAreNotImplemented()
        {
            var (host, viewer) = await Connect();

            Assert.Equal(HRESULT.S_OK, await Call(viewer, ClipboardCommand.clsFnCanAutoShareClipboard));
            // Function 0xFF on the clipboard RPC service is unknown and answers E_NOTIMPL.
            Assert.Equal(HRESULT.E_NOTIMPL, await Call(viewer, (ClipboardCommand.clsRpcService << 16) | 0xFF));
            // Sent from the host, the capture reaches the viewer, which answers E_NOTIMPL.
            Assert.Equal(HRESULT.E_NOTIMPL, await Call(host, ClipboardCommand.clsFnCaptureLocalClipboard));
            // 0x7777u << 16 is 0x77770000. No server is registered for service 0x7777, so
            // RpcServer replies E_NOTIMPL itself.
            Assert.Equal(HRESULT.E_NOTIMPL, await Call(viewer, 0x7777u << 16));
        }

        [Fact]
        public async Task FormatTable_HasNoRowsBeforeCaptureThenOneRowPerFormat()
        {
            Services.Copy(Sample());
            var (host, viewer) = await Connect();
            Assert.Empty((await Query(viewer, "format")).rows);

            Assert.Equal(HRESULT.S_OK, await Call(viewer, ClipboardCommand.clsFnCaptureLocalClipboard));
            var (hr, rows) = await Query(viewer, "format");
            Assert.Equal(HRESULT.S_OK, hr);
            // There is one row per Sample entry. Row 0 is the text entry: format 1, empty name,
            // aspect 1, tymed 1, 5 bytes for "hello", and lindex -1.
            Assert.Equal(5, rows.Count);
            Assert.Equal(new object[] { 1, "", 1u, 1u, 5u, -1 },
                new[] { "format", "formatname", "aspect", "tymed", "sizebytes", "lindex" }.Select(x => Field(rows[0], x)));
            // Row 4 is the second file: 9000 bytes at lindex 1.
            Assert.Equal(new object[] { (int)FileContents, "FileContents", 9000u, 1 },
                new[] { "format", "formatname", "sizebytes", "lindex" }.Select(x => Field(rows[4], x)));
        }

        [Fact]
        public async Task DataTable_ChunksNamesFileIndexesAndEmptyFormats()
        {
            Services.Copy(Sample());
            var (host, viewer) = await Connect();
            // Before a capture a registered name finds no data object: the dataset is made and fails.
            Assert.Equal(HRESULT.E_FAIL, new ClipboardDataDataset("49999\\FileContents\\1", host).EnumStart(null));
            Assert.Equal(HRESULT.S_OK, await Call(viewer, ClipboardCommand.clsFnCaptureLocalClipboard));
            var dataKey = ClipboardDataDataset.GetFieldIndex("data");

            // The C# literal "8\\\\-1" is the table 8\\-1: format 8, an empty name and index -1.
            // The 20000 bytes arrive as 8192 + 8192 + 3616.
            var buffered = await Query(viewer, "data", "8\\\\-1");
            Assert.Equal(new[] { 8192, 8192, 3616 }, buffered.rows.Select(x => ((byte[])x.GetField(dataKey)).Length));
            Assert.Equal(Sample().RetrieveData(new FormatEtc { format_ = 8, index_ = -1 }),
                buffered.rows.SelectMany(x => (byte[])x.GetField(dataKey)));

            // Another end's number for FileContents: the name decides, and the index picks the file.
            var streamed = await Query(viewer, "data", "49999\\FileContents\\1");
            Assert.Equal(HRESULT.S_OK, streamed.hr);
            // The 9000 bytes of file 1 arrive as 8192 + 808.
            Assert.Equal(new[] { 8192, 808 }, streamed.rows.Select(x => ((byte[])x.GetField(dataKey)).Length));
            Assert.Equal(Sample().RetrieveData(new FormatEtc { format_ = (ushort)FileContents, index_ = 1 }),
                streamed.rows.SelectMany(x => (byte[])x.GetField(dataKey)));

            var empty = await Query(viewer, "data", "13\\\\-1");
            // The empty format 13 answers S_FALSE with no rows.
            Assert.Equal(HRESULT.S_FALSE, empty.hr);
            Assert.Empty(empty.rows);
        }

        [Fact]
        public async Task ErrorTable_ListsFormatsAndFileIndexesThatCouldNotBeRead()
        {
            Services.Copy(Sample());
            var (host, viewer) = await Connect();
            Assert.Equal(HRESULT.S_OK, await Call(viewer, ClipboardCommand.clsFnCaptureLocalClipboard));

            // Format 7 is not in the sample and file index 5 does not exist, so both reads fail,
            // and each adds one row to the error table.
            Assert.Equal(HRESULT.E_FAIL, (await Query(viewer, "data", "7\\\\-1")).hr);
            Assert.Equal(HRESULT.E_FAIL, (await Query(viewer, "data", "49999\\FileContents\\5")).hr);
            var (hr, rows) = await Query(viewer, "error");
            Assert.Equal(HRESULT.S_OK, hr);
            // Error fields 1, 2 and 3 are the format, the index and the HRESULT; 80004005 is
            // E_FAIL in hex.
            Assert.Equal(new[] { "7/-1/80004005", FileContents + "/5/80004005" },
                rows.Select(x => String.Format("{0}/{1}/{2:X}", x.GetField(1), x.GetField(2), x.GetField(3))));
        }

        /// <summary>
        /// Releases a semaphore after each stop or start that the peer requests, so a test can wait
        /// for that request to arrive.
        /// </summary>
        class ObservedServer : ClipboardMessageServer
        {
            public SemaphoreSlim Stops = new SemaphoreSlim(0);
            public SemaphoreSlim Starts = new SemaphoreSlim(0);

            protected override void OnRequestStop() { base.OnRequestStop(); Stops.Release(); }
            protected override void OnRequestStart() { base.OnRequestStart(); Starts.Release(); }
        }

        [Fact]
        public async Task EnableDisable_RefusesPeerRequestsUntilPeerStartsTheHostAgain()
        {
            var (host, viewer) = await Connect(new ObservedServer());

            host.EnableClipboard(false);
            // The host's disable reaches the viewer's OnRequestStop, and after it the host refuses
            // the viewer's calls with E_FAIL.
            Assert.True(await viewer.Stops.WaitAsync(5000));
            Assert.Equal(HRESULT.E_FAIL, await Call(viewer, ClipboardCommand.clsFnCanAutoShareClipboard));

            // The viewer's start reaches the host's OnRequestStart, which restarts its incoming.
            viewer.EnableClipboard(true);
            Assert.True(await viewer.Starts.WaitAsync(5000));
            Assert.Equal(HRESULT.S_OK, await Call(viewer, ClipboardCommand.clsFnCanAutoShareClipboard));
        }

        [Fact]
        public async Task ClosedConnection_CallFailsInsteadOfHanging()
        {
            var (host, viewer) = await Connect();
            host.Disconnect();

            var call = Call(viewer, ClipboardCommand.clsFnCanAutoShareClipboard);
            // Once the host has disconnected, the viewer's call must finish within 5 seconds, and
            // it must answer E_FAIL.
            Assert.Same(call, await Task.WhenAny(call, Task.Delay(5000)));
            Assert.Equal(HRESULT.E_FAIL, await call);
        }
    }
}
