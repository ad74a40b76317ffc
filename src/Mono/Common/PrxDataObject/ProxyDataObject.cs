using System;
using System.Collections.Generic;
using System.Linq;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.PrxDynamicDataExchange;

namespace Proxy.Mono.Common.PrxDataObject
{
    /// <summary>
    /// Describes one clipboard format: its number, registered name, aspect, medium, size in bytes
    /// and index (-1 for none).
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

    /// <summary>
    /// Clipboard items (a format and its bytes) with enumerators over the formats, one format's
    /// bytes and the look-ups that failed.
    /// </summary>
    public class ProxyDataObject
    {
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);

        public static readonly FieldSchema[] ClipboardFormatSchema =
        {
            new FieldSchema(1, "format"), new FieldSchema(2, "formatname"), new FieldSchema(3, "aspect"),
            new FieldSchema(4, "tymed"), new FieldSchema(5, "sizebytes"), new FieldSchema(6, "lindex")
        };
        public static readonly FieldSchema[] ClipboardDataSchema = { new FieldSchema(1, "data") };
        public static readonly FieldSchema[] ClipboardErrorSchema =
        {
            new FieldSchema(1, "format"), new FieldSchema(2, "lindex"), new FieldSchema(3, "hr")
        };

        private static Dictionary<string, uint> registered_ = new Dictionary<string, uint>();

        private List<KeyValuePair<FormatEtc, byte[]>> items_ = new List<KeyValuePair<FormatEtc, byte[]>>();
        private List<Record> errors_ = new List<Record>();
        private int nextFormat_;
        private int nextError_;
        private byte[] enumData_;
        private int nextData_;

        /// <summary>
        /// The process-wide number of a format name, above 0xC000; one number a name.
        /// </summary>
        public uint RegisterFormat(string name)
        {
            lock (registered_)
            {
                uint format;
                if (!registered_.TryGetValue(name, out format))
                {
                    format = 0xC001u + (uint)registered_.Count;
                    registered_[name] = format;
                }
                return format;
            }
        }

        /// <summary>
        /// Adds an item, or replaces the one with the same format and index.
        /// </summary>
        public void SetData(FormatEtc format, byte[] data)
        {
            format.size_ = (uint)data.Length;
            items_.RemoveAll(i => i.Key.format_ == format.format_ && i.Key.index_ == format.index_);
            items_.Add(new KeyValuePair<FormatEtc, byte[]>(format, data));
        }

        public void BeginEnumFormats()
        {
            nextFormat_ = 0;
        }

        public bool EnumNext(out FormatEtc format)
        {
            format = nextFormat_ < items_.Count ? items_[nextFormat_++].Key : null;
            return format != null;
        }

        /// <summary>
        /// The bytes of the format and index; null, with an error kept, when there are none.
        /// </summary>
        public byte[] RetrieveData(FormatEtc format)
        {
            var item = items_.FirstOrDefault(i => i.Key.format_ == format.format_ && i.Key.index_ == format.index_);
            if (item.Value == null)
            {
                Record error = new Record();
                error.AddField(1, (int)format.format_);
                error.AddField(2, format.index_);
                error.AddField(3, DV_E_FORMATETC);
                errors_.Add(error);
            }
            return item.Value;
        }

        /// <summary>
        /// Opens the bytes of the format and index for EnumNextData and sets their size.
        /// </summary>
        public int BeginEnumData(FormatEtc format)
        {
            enumData_ = RetrieveData(format);
            nextData_ = 0;
            if (enumData_ == null)
            {
                return DV_E_FORMATETC;
            }
            format.size_ = (uint)enumData_.Length;
            return HRESULT.S_OK;
        }

        public byte[] EnumNextData(int n)
        {
            byte[] chunk = enumData_.Skip(nextData_).Take(n).ToArray();
            nextData_ += chunk.Length;
            return chunk;
        }

        public void EndEnumData()
        {
            enumData_ = null;
        }

        public int BeginEnumErrors()
        {
            nextError_ = 0;
            return HRESULT.S_OK;
        }

        public int EnumNextError(out Record record)
        {
            record = nextError_ < errors_.Count ? errors_[nextError_++] : null;
            return record != null ? HRESULT.S_OK : HRESULT.S_FALSE;
        }

        public void EndEnumErrors()
        {
            nextError_ = 0;
        }
    }
}
