using System;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// The argument of a MessageServer's OnViewerEnteredJoint and OnViewerLeftJoint hooks.
    /// </summary>
    public class WireProtocolViewerEnteredJointArgs : EventArgs
    {
    }
}
