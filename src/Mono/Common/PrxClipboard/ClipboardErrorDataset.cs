/*
 * Exposes the errors recorded by the owning ClipboardMessageServer's ProxyDataObject as an "error"
 * table. EnumStart fetches the data object and opens its error enumeration. EnumNext moves to the
 * next error record, and GetCurrent returns it wrapped in a new Record. EnumEnd closes the
 * enumeration and drops both references. The write, lookup and notification members return
 * E_NOTIMPL.
 */
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using System;

namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardErrorDataset : IMsgSrvDataset
    {
        private string m_table;

        private ProxyDataObject dataobject_;
        private Record record_;
        private IMsgSrvReplyTarget m_replyTarget;
        private InstanceLogger instanceLogger;

        public ClipboardErrorDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            m_table = table;
            m_replyTarget = replyTarget;
        }

        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return new ClipboardErrorDataset(table, replyTarget);
        }

        public static void Init(DbDirectory directory)
        {
            directory.RegisterDataset(
                "error",
                ClipboardErrorDataset.Factory,
                ProxyDataObject.ClipboardErrorSchema);
        }

        /// <summary>
        /// Unlike the data and format datasets, this one does not check DataObjectUsesMessageServer
        /// and returns whatever DataObject is set.
        /// </summary>
        protected ProxyDataObject GetDataObject()
        {
            var rt = ((ClipboardMessageServer)this.m_replyTarget.ReplyTarget);
            if (rt == null)
                return null;
            return rt.DataObject;
        }

        public int EnumStart(Record criteria)
        {
            // Cleared first, so a GetCurrent after a failed start returns E_FAIL rather than an
            // error left over from an earlier enumeration.
            this.record_ = null;

            this.dataobject_ = GetDataObject();
            if (dataobject_ == null)
                return HRESULT.E_FAIL;

            // The data object's own result is passed through unchanged, so the caller sees its
            // success or failure code.
            return dataobject_.BeginEnumErrors();
        }

        public int EnumNext()
        {
            if (this.dataobject_ == null)
                return HRESULT.E_FAIL;

            // The data object fills record_, and its return code goes back to the caller
            // unchanged.
            return this.dataobject_.EnumNextError(out this.record_);
        }

        public int GetCurrent(out Record data)
        {
            data = null;

            if (this.record_ == null)
                return HRESULT.E_FAIL;

            // The caller gets a new Record built from record_, not the field itself.
            data = new Record(this.record_);

            return HRESULT.S_OK;
        }

        public int EnumEnd()
        {
            // EndEnumErrors is skipped when EnumStart found no data object.
            if (this.dataobject_ != null)
                this.dataobject_.EndEnumErrors();

            this.dataobject_ = null;

            this.record_ = null;

            Log.WriteInfo(EventCategory.None, "ClipboardErrorDataset.EnumEnd: done!");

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
