/*
 * Lists the formats that the owning ClipboardMessageServer's ProxyDataObject offers, as a "format"
 * table with one record per FormatEtc. EnumStart opens the data object's format enumeration, and
 * EnumNext steps it and keeps the current FormatEtc. GetCurrent maps that entry's number, name,
 * aspect, medium, size and index to schema fields. When there is no data object, or
 * DataObjectUsesMessageServer is set, every enumeration call returns S_FALSE and so yields no
 * rows. Writes, lookups and notifications return E_NOTIMPL.
 */
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using System;

namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardFormatDataset : IMsgSrvDataset
    {
        private string m_table;

        private ProxyDataObject dataobject_;
        /// <summary>
        /// Last entry produced by EnumNext, which GetCurrent turns into a record.
        /// </summary>
        private FormatEtc current_;

        private IMsgSrvReplyTarget m_replyTarget;

        private InstanceLogger instanceLogger;

        public ClipboardFormatDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            m_table = table;
            m_replyTarget = replyTarget;

            Log.WriteInfo(EventCategory.None, "ClipboardFormatDataset table={0}", table);
        }

        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return new ClipboardFormatDataset(table, replyTarget);
        }

        public static void Init(DbDirectory directory)
        {
            directory.RegisterDataset(
                "format",
                ClipboardFormatDataset.Factory,
                ProxyDataObject.ClipboardFormatSchema);
        }

        /// <summary>
        /// Maps a schema field name to its key by searching ClipboardFormatSchema.
        /// </summary>
        public static uint GetFieldIndex(string fieldname)
        {
            return Array.Find(ProxyDataObject.ClipboardFormatSchema, (x) => { return fieldname == x.name; }).key;
        }

        protected ProxyDataObject GetDataObject()
        {
            // OnConnect sets ReplyTarget to the server itself, which is what this cast expects.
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
            if (this.dataobject_ != null)
            {
                // The result of BeginEnumFormats is not checked, so starting reports S_OK whenever
                // a data object exists.
                dataobject_.BeginEnumFormats();
                return HRESULT.S_OK;
            }

            return HRESULT.S_FALSE;
        }

        public int EnumNext()
        {
            if (this.dataobject_ != null)
            {
                // The bool from the data object becomes S_OK while entries remain and S_FALSE at
                // the end.
                return this.dataobject_.EnumNext(out this.current_) ? HRESULT.S_OK : HRESULT.S_FALSE;
            }
            return HRESULT.S_FALSE;
        }

        public int GetCurrent(out Record data)
        {
            data = null;

            if (this.dataobject_ != null)
            {
                return GetFormat(this.current_, out data);
            }
            return HRESULT.S_FALSE;
        }

        public int EnumEnd()
        {
            // Only the reference is dropped; no end call is made on the data object's format
            // enumeration.
            this.dataobject_ = null;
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

        int GetFormat(FormatEtc format, out Record record)
        {
        
            record = new Record();
            // The format number is widened to int, and the sizebytes and lindex fields come from
            // size_ and index_.
            record.AddField(GetFieldIndex("format"), (int)format.format_);
            record.AddField(GetFieldIndex("formatname"), format.name_);
            record.AddField(GetFieldIndex("aspect"), format.aspect_);
            record.AddField(GetFieldIndex("tymed"), format.tymed_);
            record.AddField(GetFieldIndex("sizebytes"), format.size_);
            record.AddField(GetFieldIndex("lindex"), format.index_);
            
            return HRESULT.S_OK;
        }
         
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
