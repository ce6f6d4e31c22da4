/*
 * Serves the bytes of one clipboard format as a "data" table to the message server's database
 * service, in chunks of at most 8192 bytes. The table name given at construction selects the
 * format number, its name and an index. EnumStart reads from the ProxyDataObject held by the
 * owning ClipboardMessageServer, EnumNext advances chunk by chunk, GetCurrent copies the current
 * chunk into a record, and EnumEnd ends the read. Content in the "FileContents" format is pulled
 * from the data object piece by piece, while any other format is fetched whole at start and
 * sliced. Writes, lookups and notifications return E_NOTIMPL.
 */
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using System;
using System.Linq;
using Proxy.Mono.Utility.PrxEventLog;


namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardDataDataset : IMsgSrvDataset
    {
        private string m_table;
        /// <summary>
        /// Stays -1 unless the table name has a third part; a third part that fails to parse sets
        /// it to 0, because TryParse zeroes its out value on failure.
        /// </summary>
        private int index_ = -1;
        private ProxyDataObject dataobject_;
        private uint cf_;
        private string formatname_;
        /// <summary>
        /// Bytes still to be handed out; EnumNext subtracts each chunk and reports the end once
        /// this reaches zero.
        /// </summary>
        private uint sizebytes_;
        /// <summary>
        /// current_ and chunk_ give the offset and length of the chunk GetCurrent copies, and next_
        /// is where the following chunk starts.
        /// </summary>
        private int current_;
        private int next_;
        private int chunk_;
        private Byte[] data_;

        private IMsgSrvReplyTarget m_replyTarget;

        private InstanceLogger instanceLogger;

        public ClipboardDataDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            m_table = table;
            m_replyTarget = replyTarget;
            
            // Example: 49158\FileContents\2 gives format 49158, name FileContents and index 2; a
            // first part that does not parse leaves the format at 0.
            var parts = table.Split('\\');

            UInt32.TryParse(parts[0], out cf_);
            // Only format numbers above 0xC000 that come with a non-empty name are registered by
            // name, and the number the data object returns replaces the parsed one.
            if (cf_ > 0xC000u && parts.Count() > 1 && parts[1].Length > 0)
            {
                formatname_ = parts[1];
                cf_ = this.GetDataObject()?.RegisterFormat(formatname_) ?? cf_;
            }
            if (parts.Count() > 2)
            {
                Int32.TryParse(parts[2], out index_);
            }

            Log.WriteInfo(EventCategory.None, "ClipboardDataDataset: fmt={0}, name={1}, index={2}",
                cf_, formatname_, index_);
        }

        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return new ClipboardDataDataset(table, replyTarget);
        }

        public static void Init(DbDirectory directory)
        {
            directory.RegisterDataset(
                "data",
                ClipboardDataDataset.Factory,
                ProxyDataObject.ClipboardDataSchema);
        }

        /// <summary>
        /// Returns the key of the schema entry whose name equals fieldname.
        /// </summary>
        public static uint GetFieldIndex(string fieldname)
        {
            return Array.Find(ProxyDataObject.ClipboardDataSchema, (x) => { return fieldname == x.name; }).key;
        }

        /// <summary>
        /// ReplyTarget must be a ClipboardMessageServer. Returns null when there is none or when
        /// DataObjectUsesMessageServer is set: the constructor then keeps the parsed format, and
        /// the enumeration fails.
        /// </summary>
        protected ProxyDataObject GetDataObject()
        {
            var rt = ((ClipboardMessageServer)this.m_replyTarget.ReplyTarget);
            if (rt == null)
                return null;
            if (rt.DataObjectUsesMessageServer)
                return null;
            return rt.DataObject;
        }

        public int EnumStart(Record criteria)
        {
            this.dataobject_ = GetDataObject();
            if (dataobject_ == null)
                return HRESULT.E_FAIL;

            FormatEtc formatetc = new FormatEtc();
            // Only the low 16 bits of the format number fit in the request.
            formatetc.format_ = (ushort)this.cf_;
            formatetc.size_ = 0;
            formatetc.aspect_ = (uint)ClipboardAspect.Default;
            formatetc.index_ = this.index_;
            formatetc.tymed_ = (uint)(ClipboardTymed.HGlobal | ClipboardTymed.IStream);

            if (this.formatname_ == "FileContents")
            {
                // FileContents is streamed: BeginEnumData opens the read and the total size is
                // then read back from formatetc, so this path returns S_OK even for a zero size.
                int hr = this.dataobject_.BeginEnumData(formatetc);
                if (hr != HRESULT.S_OK)
                    return hr;

                this.sizebytes_ = formatetc.size_;
                this.next_ = 0;
                Log.WriteInfo(EventCategory.None, "ClipboardDataDataset.EnumStart: size={0}", this.sizebytes_);
                return HRESULT.S_OK;
            }
            else
            {
                // Any other format is read whole into data_; an empty result gives S_FALSE, and a
                // null one gives E_FAIL.
                this.data_ = dataobject_.RetrieveData(formatetc);
                if (this.data_ == null)
                    return HRESULT.E_FAIL;
                this.sizebytes_ = (uint)this.data_.Count();
                this.next_ = 0;
            }

            return sizebytes_ > 0 ? HRESULT.S_OK : HRESULT.S_FALSE;
        }

        public int EnumNext()
        {
            if (this.sizebytes_ > 0)
            {
                // Example for 20000 bytes: three calls yield chunks at offsets 0, 8192 and 16384,
                // of 8192, 8192 and 3616 bytes, and a fourth call returns S_FALSE.
                var chunk = (int)Math.Min(this.sizebytes_, 8192u);
                this.current_ = this.next_;
                this.chunk_ = chunk;
                this.next_ += chunk;

                this.sizebytes_ -= (uint)chunk;

                if (this.formatname_ == "FileContents")
                {
                    // For FileContents each chunk replaces data_ and next_ is reset, so current_
                    // stays 0 and GetCurrent copies from the start of the fresh buffer.
                    this.data_ = dataobject_.EnumNextData(chunk);
                    this.next_ = 0;
                }

                return HRESULT.S_OK;
            }
            else
                return HRESULT.S_FALSE;
        }

        public int GetCurrent(out Record data)
        {
            data = null;

            // data_ is still null when EnumStart has not read anything, so no record is produced.
            if (this.data_ == null)
                return HRESULT.S_FALSE;

            return GetData(this.data_, this.current_, this.chunk_, out data);
        }

        public int EnumEnd()
        {
            if (this.formatname_ == "FileContents")
            {
                // Ends the streamed read opened by BeginEnumData; for other formats only the data
                // object reference is dropped.
                this.dataobject_.EndEnumData();
                this.next_ = 0;
            }
            this.dataobject_ = null;

            Log.WriteInfo(EventCategory.None, "ClipboardDataDataset.EnumEnd: done!");

            return HRESULT.S_OK;
        }

        // IDataset Interface
        public int SetRecord(UInt32 subscription_id, Record record)
        {
            return HRESULT.E_NOTIMPL;
        }

        public int SetGetRecord(UInt32 subscription_id, Record record_in, out Record record_out)
        {
            record_out = null;
            return HRESULT.E_NOTIMPL;
        }

        public int DeleteRecord(UInt32 subscription_id, Record record)
        {
            return HRESULT.E_NOTIMPL;
        }

        public int GetRecord(Record criteria, out Record record)
        {
            record = null;
            return HRESULT.E_NOTIMPL;
        }


        public int EnableNotification(UInt32 flags, UInt32 subscription_id, Record criteria)
        {
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// Copies size bytes starting at offset into a new record under the schema's "data" field;
        /// ArraySegment throws if that range runs past the end of the array.
        /// </summary>
        int GetData(Byte[] bytes, int offset, int size, out Record record)
        {
            record = new Record();
            record.AddField(GetFieldIndex("data"), new ArraySegment<Byte>(bytes, offset, size).ToArray());
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Created on first use, which is the constructor's log call, and bound to Debug.Log and
        /// this instance.
        /// </summary>
        InstanceLogger Log
        {
            get
            {
                if (this.instanceLogger == null)
                    this.instanceLogger = new InstanceLogger(Debug.Log, this);
                return this.instanceLogger;
            }
        }
    }
}
