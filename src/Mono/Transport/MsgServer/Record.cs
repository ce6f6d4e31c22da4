/*
 * Holds DbSchemaField, which is the key, name and type of one dataset field, and Record, a keyed
 * set of values with its binary form. Write emits the field count, then for each field its key, a
 * one-byte type tag and the value. Read reverses this, so each value comes back with its key and
 * type. Message.ToBytes and Message.Read call these for every record in a message.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// One field of a dataset's schema.
    /// </summary>
    public struct DbSchemaField
    {
        public uint key;
        public string name;
        public Type type;

        public DbSchemaField(uint key, string name, Type type)
        {
            this.key = key;
            this.name = name;
            this.type = type;
        }
    }

    /// <summary>
    /// A row of fields by key. Each value crosses the wire with its type: int, uint, string or
    /// byte[].
    /// </summary>
    public class Record
    {
        /// <summary>
        /// The byte values 0 to 3 are the wire tags. Reordering these members changes the format
        /// that both ends must share.
        /// </summary>
        private enum FieldType : byte { Int, UInt, String, Bytes }

        /// <summary>
        /// One value per key. AddField with an existing key replaces the value.
        /// </summary>
        private Dictionary<uint, object> m_fields;

        public Record()
        {
            m_fields = new Dictionary<uint, object>();
        }

        public Record(Record record)
        {
            // Copies the dictionary, not its values, so a byte[] value is shared with the source
            // record.
            m_fields = new Dictionary<uint, object>(record.m_fields);
        }

        /// <summary>
        /// The overloads limit values to the four types that Write can tag.
        /// </summary>
        public void AddField(uint key, int value) { m_fields[key] = value; }
        public void AddField(uint key, uint value) { m_fields[key] = value; }
        public void AddField(uint key, string value) { m_fields[key] = value; }
        public void AddField(uint key, byte[] value) { m_fields[key] = value; }

        /// <summary>
        /// The key's value, or null when the record has no such field.
        /// </summary>
        public object GetField(uint key)
        {
            object value;
            return m_fields.TryGetValue(key, out value) ? value : null;
        }

        internal void Write(BinaryWriter writer)
        {
            // The count comes first, and Read loops that many times.
            writer.Write(m_fields.Count);
            foreach (var field in m_fields)
            {
                writer.Write(field.Key);
                if (field.Value is int)
                {
                    writer.Write((byte)FieldType.Int);
                    writer.Write((int)field.Value);
                }
                else if (field.Value is uint)
                {
                    writer.Write((byte)FieldType.UInt);
                    writer.Write((uint)field.Value);
                }
                else if (field.Value is string)
                {
                    writer.Write((byte)FieldType.String);
                    // BinaryWriter writes the string with a length prefix as UTF-8, and ReadString
                    // reads it back.
                    writer.Write((string)field.Value);
                }
                else
                {
                    var bytes = (byte[])field.Value;
                    writer.Write((byte)FieldType.Bytes);
                    // The 4-byte length tells Read how many bytes follow. For example, bytes {1,
                    // 2} are written as tag 3, then 02 00 00 00, then 01 02, little-endian.
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
            }
        }

        internal static Record Read(BinaryReader reader)
        {
            var record = new Record();
            // A count of zero or less gives an empty record.
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                uint key = reader.ReadUInt32();
                switch ((FieldType)reader.ReadByte())
                {
                    case FieldType.Int: record.AddField(key, reader.ReadInt32()); break;
                    case FieldType.UInt: record.AddField(key, reader.ReadUInt32()); break;
                    case FieldType.String: record.AddField(key, reader.ReadString()); break;
                    // ReadBytes returns fewer bytes if the stream ends first.
                    case FieldType.Bytes: record.AddField(key, reader.ReadBytes(reader.ReadInt32())); break;
                    // An unknown tag throws. That ends MsgSrvConnection's Receive loop, which
                    // closes the connection.
                    default: throw new InvalidDataException("unknown field type");
                }
            }
            return record;
        }
    }
}
