using Proxy.Mono.Transport.MsgServer;
using System;
using System.Collections.Generic;

namespace Proxy.Mono.Common.PrxDataObject
{
    /// <summary>
    /// A clipboard's contents: per entry a format, its name (registered formats only), an index
    /// (-1, or a file's index for FileContents) and the bytes. A format or index that cannot be
    /// read leaves an error record.
    /// </summary>
    public class ProxyDataObject
    {
        public static readonly DbSchemaField[] ClipboardFormatSchema =
        {
            new DbSchemaField(1, "format", typeof(int)),
            new DbSchemaField(2, "formatname", typeof(string)),
            new DbSchemaField(3, "aspect", typeof(uint)),
            new DbSchemaField(4, "tymed", typeof(uint)),
            new DbSchemaField(5, "sizebytes", typeof(uint)),
            new DbSchemaField(6, "lindex", typeof(int)),
        };

        public static readonly DbSchemaField[] ClipboardDataSchema =
        {
            new DbSchemaField(1, "data", typeof(byte[])),
        };

        public static readonly DbSchemaField[] ClipboardErrorSchema =
        {
            new DbSchemaField(1, "format", typeof(int)),
            new DbSchemaField(2, "lindex", typeof(int)),
            new DbSchemaField(3, "hresult", typeof(int)),
        };

        private static Dictionary<string, uint> s_registeredFormats = new Dictionary<string, uint>();

        private class Entry
        {
            public ushort format;
            public string name;
            public int index;
            public byte[] data;
        }

        private List<Entry> m_entries = new List<Entry>();
        private List<Record> m_errors = new List<Record>();
        private int m_nextFormat;
        private int m_nextError;
        private byte[] m_enumData;
        private int m_enumOffset;

        /// <summary>
        /// The same id for the same name for the life of the process, from 0xC001 up.
        /// </summary>
        public uint RegisterFormat(string name)
        {
            lock (s_registeredFormats)
            {
                uint format;
                if (!s_registeredFormats.TryGetValue(name, out format))
                    s_registeredFormats.Add(name, format = 0xC001u + (uint)s_registeredFormats.Count);
                return format;
            }
        }

        /// <summary>
        /// Adds a format's bytes. name is empty for a standard format.
        /// </summary>
        public void SetData(uint format, string name, int index, byte[] data)
        {
            m_entries.Add(new Entry { format = (ushort)format, name = name, index = index, data = data });
        }

        public int BeginEnumFormats()
        {
            m_nextFormat = 0;
            return HRESULT.S_OK;
        }

        public bool EnumNext(out FormatEtc formatetc)
        {
            formatetc = null;
            if (m_nextFormat >= m_entries.Count)
                return false;

            var entry = m_entries[m_nextFormat++];
            formatetc = new FormatEtc
            {
                format_ = entry.format,
                name_ = entry.name,
                aspect_ = (uint)ClipboardAspect.Default,
                tymed_ = (uint)ClipboardTymed.HGlobal,
                size_ = (uint)entry.data.Length,
                index_ = entry.index,
            };
            return true;
        }

        /// <summary>
        /// The bytes of the entry with formatetc's format and index, or null.
        /// </summary>
        public byte[] RetrieveData(FormatEtc formatetc)
        {
            var entry = this.Find(formatetc);
            return entry == null ? null : entry.data;
        }

        /// <summary>
        /// Starts streaming an entry, and sets formatetc.size_ to its size.
        /// </summary>
        public int BeginEnumData(FormatEtc formatetc)
        {
            var entry = this.Find(formatetc);
            if (entry == null)
                return HRESULT.E_FAIL;

            formatetc.size_ = (uint)entry.data.Length;
            m_enumData = entry.data;
            m_enumOffset = 0;
            return HRESULT.S_OK;
        }

        /// <summary>
        /// The next count bytes of the streamed entry, fewer at its end.
        /// </summary>
        public byte[] EnumNextData(int count)
        {
            var chunk = new byte[Math.Min(count, m_enumData.Length - m_enumOffset)];
            Array.Copy(m_enumData, m_enumOffset, chunk, 0, chunk.Length);
            m_enumOffset += chunk.Length;
            return chunk;
        }

        public int EndEnumData()
        {
            m_enumData = null;
            return HRESULT.S_OK;
        }

        public int BeginEnumErrors()
        {
            m_nextError = 0;
            return HRESULT.S_OK;
        }

        /// <summary>
        /// S_FALSE, with no record, after the last.
        /// </summary>
        public int EnumNextError(out Record record)
        {
            record = m_nextError < m_errors.Count ? m_errors[m_nextError++] : null;
            return record != null ? HRESULT.S_OK : HRESULT.S_FALSE;
        }

        public int EndEnumErrors()
        {
            return HRESULT.S_OK;
        }

        private Entry Find(FormatEtc formatetc)
        {
            var entry = m_entries.Find(x => x.format == formatetc.format_ && x.index == formatetc.index_);
            if (entry == null)
            {
                var error = new Record();
                error.AddField(ClipboardErrorSchema[0].key, (int)formatetc.format_);
                error.AddField(ClipboardErrorSchema[1].key, formatetc.index_);
                error.AddField(ClipboardErrorSchema[2].key, HRESULT.E_FAIL);
                m_errors.Add(error);
            }
            return entry;
        }
    }
}
