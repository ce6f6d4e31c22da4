/*
 * Declares the clipboard backend contract that ClipboardServer.Init takes, subscribing to its
 * ContentsChanged event.
 */
using System.Threading.Tasks;

namespace Proxy.Mono.Common.PrxClipboard
{
    public delegate void OnContentsChanged();

    public interface ClipboardServices
    {
        event OnContentsChanged ContentsChanged;

        void EnableContentsChangedEvents(bool isOn);
        /// <summary>
        /// Completes with the local clipboard wrapped in a ProxyDataObject.
        /// </summary>
        Task<Proxy.Mono.Common.PrxDataObject.ProxyDataObject> CaptureLocalClipboard();
        Task<int> GetClientClipboard(ClipboardMessageServer clipboardMessageServer);
        int StopClipboard();
    }
}
