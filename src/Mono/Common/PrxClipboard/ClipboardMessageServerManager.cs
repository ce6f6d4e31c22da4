using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Proxy.Mono.Common.PrxClipboard
{
    // One in each Proxy server outside.
    // Takes request from inside host servers and
    //       notification from native clipboard services.
    public class ClipboardMessageServerManager
    {
        static ClipboardMessageServerManager instance;

        PrxCriticalSection CritSec_;
        List<ClipboardMessageServer> ServerList_;

        ClipboardMessageServerManager()
        {
            this.CritSec_ = new PrxCriticalSection();
            this.ServerList_ = new List<ClipboardMessageServer>();
        }

        /// <summary>
        /// Created lazily on first access.
        /// </summary>
        public static ClipboardMessageServerManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ClipboardMessageServerManager();
                }
                return instance;
            }
        }

        //---------------------------------------------------------------------------
        // Function:	HRESULT RegisterMessageServer
        // Description:	Allows outside proxy servers to register with the plugin so 
        //				that they will recieve callbacks when the client clipboard changes 
        //
        public void RegisterMessageServer(ClipboardMessageServer messageServer)
        {
            using (new SimpleLock(ref this.CritSec_))
            {
                Debug.Log.WriteDebug("RegisterClipboardMessageServer: server({0})", messageServer);

                this.ServerList_.Add(messageServer);

                // If this is our first registerd Message Service, set contents changed notification flag.
                if (this.ServerList_.Count == 1)
                {
                    var pluginServices = ClipboardServer.Instance.ClipboardServices;
                    if (pluginServices != null)
                    {
                        pluginServices.EnableContentsChangedEvents(true);
                    }
                }
            }
        }

        //---------------------------------------------------------------------------
        // Function:	HRESULT UnregisterMessageServer
        // Description:	Allows outside proxy servers to unregister themselves to
        //				stop getting clipboard change notifications
        //
        public void UnregisterMessageServer(ClipboardMessageServer messageServer)
        {
            using (new SimpleLock(ref this.CritSec_))
            {
                Debug.Log.WriteDebug("UnregisterClipboardMessageServer: server({0})", messageServer);

                // Removing a server that is not listed leaves the count unchanged and does not
                // trigger the disable below.
                this.ServerList_.Remove(messageServer);

                // If this is our last registerd Message Service, unset contents changed notification flag.
                if (this.ServerList_.Count == 0)
                {
                    var pluginServices = ClipboardServer.Instance.ClipboardServices;
                    if (pluginServices != null)
                    {
                        pluginServices.EnableContentsChangedEvents(false);
                    }
                }
            }
        }

        //---------------------------------------------------------------------------
        // Function:	DrawHostClipboard
        // Description:	Allows PlugInClipboard to inform the clipboard that the content 
        //				has changed and that we should copy the new content.
        public async void DrawHostClipboard()
        {
            ClipboardMessageServer[] messageServers = null;
            // The list is copied under the lock so that servers can register or unregister while
            // the awaits below run without the lock held.
            using (new SimpleLock(ref this.CritSec_))
            {
                messageServers = new ClipboardMessageServer[this.ServerList_.Count];
                this.ServerList_.CopyTo(messageServers);
            }

            foreach (var messageServer in messageServers)
            {
                // The accepting side only notifies its peer and does not wait. A connecting side
                // with auto-share pushes its own clipboard, one server after another.
                if (messageServer.IsServer)
                {
                    // Tell the client to get the clipboard
                    new RpcClient(messageServer, ClipboardCommand.ctlFnOnDrawHostClipboard).InvokeNoWait();
                }
                else if (messageServer.AutoShareClipboard)
                {
                    await messageServer.PutClipboard();
                }
            }
        }
    }

}
