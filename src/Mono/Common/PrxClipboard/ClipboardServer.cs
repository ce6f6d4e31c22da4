/*
 * A lazily created, process-wide singleton that links a platform clipboard backend to the
 * transport layer. Init stores the backend, subscribes to its change event, and registers the
 * format, data and error datasets on this instance's DbDirectory and the RPC server on its
 * RpcDirectory. When the backend reports a change, the handler asks the message server manager to
 * redraw the host clipboard. ClipboardServices stays null until Init runs.
 */
namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardServer
    {
        static ClipboardServer instance = null;

        private ClipboardServices clipboardservices_;

        private Proxy.Mono.Transport.MsgServer.DbDirectory dbdirectory =
                                      new Proxy.Mono.Transport.MsgServer.DbDirectory();

        private Proxy.Mono.Transport.MsgServer.RpcDirectory rpcdirectory =
                                      new Proxy.Mono.Transport.MsgServer.RpcDirectory();

        private Proxy.Mono.Utility.PrxCom.PrxCriticalSection thisLock_ =
                                                new Proxy.Mono.Utility.PrxCom.PrxCriticalSection();

        private ClipboardServer()
        {
        }

        public static ClipboardServer Instance
        {
            get
            {
                // The first access creates the single instance; later calls return that same
                // object.
                if (instance == null)
                {
                    instance = new ClipboardServer();
                }
                return instance;
            }
        }

        public void Init(ClipboardServices services)
        {
            clipboardservices_ = services;
            clipboardservices_.ContentsChanged += OnClipboardContentsChanged;

            // All three datasets share the one dbdirectory exposed by DbDirectory, so callers
            // reading that property see these registrations.
            ClipboardFormatDataset.Init(dbdirectory);
            ClipboardDataDataset.Init(dbdirectory);
            ClipboardErrorDataset.Init(dbdirectory);
            ClipboardRpcServer.Init(rpcdirectory);
        }

        public Proxy.Mono.Transport.MsgServer.DbDirectory DbDirectory { get { return dbdirectory; } }
        public Proxy.Mono.Transport.MsgServer.RpcDirectory RpcDirectory { get { return rpcdirectory; } }

        public ClipboardServices ClipboardServices   { get { return clipboardservices_; } }

        private void OnClipboardContentsChanged()
        {
            ClipboardMessageServerManager.Instance.DrawHostClipboard();
        }
    }
}
