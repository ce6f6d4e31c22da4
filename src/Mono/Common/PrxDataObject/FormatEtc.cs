using System;

namespace Proxy.Mono.Common.PrxDataObject
{
    public enum ClipboardAspect : uint
    {
        Default = 1
    }

    [Flags]
    public enum ClipboardTymed : uint
    {
        HGlobal = 1,
        IStream = 4
    }

    /// <summary>
    /// Describes one format of a data object. A class, so that BeginEnumData can write size_
    /// back into the caller's instance.
    /// </summary>
    public class FormatEtc
    {
        public ushort format_;
        public string name_;
        public uint aspect_;
        public uint tymed_;
        public uint size_;
        public int index_;
    }
}
