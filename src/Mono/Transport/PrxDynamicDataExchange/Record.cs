/*
 * Keeps a record's fields in a map sorted by key and moves them to and from a binary stream. Write
 * puts the field count first. Then, for each field, it writes the key, a one-byte type tag (0 int,
 * 1 uint, 2 string, 3 byte array) and the value. Read walks the same layout back into a new Record
 * through AddField. Because the map is sorted, the bytes depend only on keys and values, not on
 * the order fields were added.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Proxy.Mono.Transport.PrxDynamicDataExchange
{
    /// <summary>
    /// One entry of a dataset's schema: a field's key and its name.
    /// </summary>
    public struct FieldSchema
    {
        public uint key;
        public string name;

        public FieldSchema(uint key, string name)
        {
            this.key = key;
            this.name = name;
        }
    }

    /// <summary>
    /// A set of typed fields (int, uint, string or byte[]) by key, as carried on the wire.
    /// </summary>
    public class Record
    {
        private SortedDictionary<uint, object> fields_;

        public Record()
        {
            fields_ = new SortedDictionary<uint, object>();
        }

        public Record(Record other)
        {
            // Copies the key-to-value entries, but a byte array value is the same array object in
            // both records, so changing its bytes shows in each.
            fields_ = new SortedDictionary<uint, object>(other.fields_);
        }

        public void AddField(uint key, object value)
        {
            // Assigning through the indexer replaces an earlier value for the same key instead of
            // throwing, so the last AddField for a key wins.
            fields_[key] = value;
        }

        /// <summary>
        /// The field's value, or null when the record has no such field.
        /// </summary>
        public object this[uint key]
        {
            get
            {
                object value;
                return fields_.TryGetValue(key, out value) ? value : null;
            }
        }

        public IEnumerable<KeyValuePair<uint, object>> Fields
        {
            get { return fields_; }
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(fields_.Count);
            foreach (var field in fields_)
            {
                writer.Write(field.Key);
                switch (field.Value)
                {
                    case int i: writer.Write((byte)0); writer.Write(i); break;
                    case uint u: writer.Write((byte)1); writer.Write(u); break;
                    case byte[] b: writer.Write((byte)3); writer.Write(b.Length); writer.Write(b); break;
                    // Strings and null land here. Null is written as an empty string and reads
                    // back as "". A value of any other type fails the string cast.
                    default: writer.Write((byte)2); writer.Write((string)field.Value ?? ""); break;
                }
            }
        }

        public static Record Read(BinaryReader reader)
        {
            Record record = new Record();
            for (int n = reader.ReadInt32(); n > 0; n--)
            {
                uint key = reader.ReadUInt32();
                switch (reader.ReadByte())
                {
                    case 0: record.AddField(key, reader.ReadInt32()); break;
                    case 1: record.AddField(key, reader.ReadUInt32()); break;
                    case 3: record.AddField(key, reader.ReadBytes(reader.ReadInt32())); break;
                    default: record.AddField(key, reader.ReadString()); break;
                }
            }
            return record;
        }
    }
}
