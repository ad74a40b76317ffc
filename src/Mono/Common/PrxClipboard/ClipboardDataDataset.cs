/*
 * Serves the bytes of one clipboard format as a dataset whose records each carry up to 8192 bytes
 * in the "data" field. The constructor splits the table string on backslashes into a format
 * number, an optional format name and an optional index. EnumStart gets the connection's data
 * object and either opens a chunked data enumeration (for "FileContents") or loads the whole
 * buffer into data_. EnumNext then moves a window of at most kSizeChunk bytes, GetCurrent turns
 * that window into a record, and EnumEnd closes the enumeration. All write and lookup members
 * return E_NOTIMPL.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.PrxDynamicDataExchange;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Common.PrxDataObject;

namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardDataDataset : IMsgSrvDataset
    {
        /// <summary>
        /// Upper bound on a record's payload; a 20000-byte buffer is handed out as chunks of 8192,
        /// 8192 and 3616 bytes.
        /// </summary>
        private const int kSizeChunk = 8192;
        private string m_table;
        /// <summary>
        /// Stays -1 unless the table has a third field; it is passed as the lindex of the request.
        /// </summary>
        private int index_ = -1;
        private ProxyDataObject dataobject_;
        private uint cf_;
        private string formatname_;
        /// <summary>
        /// Bytes not yet handed out: EnumStart sets the total and EnumNext counts it down to zero.
        /// </summary>
        private uint sizebytes_;

        /// <summary>
        /// current_ is the offset of the chunk GetCurrent returns, next_ the offset of the one
        /// after it, and chunk_ its length.
        /// </summary>
        private int current_;
        private int next_;
        private int chunk_;
        private byte[] data_;
        private IMsgSrvReplyTarget m_replyTarget;
        private InstanceLogger instanceLogger;

        public ClipboardDataDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            this.m_table = table;
            this.m_replyTarget = replyTarget;

            // Example: "49158\FileContents\2" gives cf_ 49158, which is above 0xC000, so
            // formatname_ becomes "FileContents" and index_ becomes 2.
            var fields = table.Split('\\');

            // A non-numeric first field leaves cf_ at 0, because TryParse writes zero on failure.
            uint.TryParse(fields[0], out cf_);

            // A name is used only for format numbers above 0xC000 with a non-empty second field.
            // The number is then replaced by the value RegisterFormat returns for that name; with
            // no data object it stays, and EnumStart fails.
            if (cf_ > 0xC000 &&
                fields.Count() > 1 && fields[1].Length > 0)
            {
                formatname_ = fields[1];
                cf_ = GetDataObject()?.RegisterFormat(formatname_) ?? cf_;
            }

            if (fields.Count() > 2)
            {
                // A third field that does not parse sets index_ to 0, not -1, since TryParse
                // overwrites it.
                int.TryParse(fields[2], out index_);
            }

            Log.WriteInfo(0x80000000UL,
                @"ClipboardDataDataset: fmt={0}, name={1}, index={2}",
                cf_, formatname_, index_);
        }

        /// <summary>
        /// Matches the DatasetFactory delegate, so every table request gets its own instance and
        /// its own enumeration state.
        /// </summary>
        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return new ClipboardDataDataset(table, replyTarget);
        }

        public static void Init(DbDirectory directory)
        {
            // The dataset is registered under "data" with ClipboardDataSchema, the same schema
            // GetFieldIndex searches for field keys.
            directory.RegisterDataset("data", new DatasetFactory(ClipboardDataDataset.Factory), ProxyDataObject.ClipboardDataSchema);
        }

        /// <summary>
        /// Returns the key of the schema entry whose name equals s, found with Array.Find.
        /// </summary>
        public static uint GetFieldIndex(string s)
        {
            var fieldEntry = Array.Find(ProxyDataObject.ClipboardDataSchema, f => s == f.name);

            return fieldEntry.key;
        }

        protected ProxyDataObject GetDataObject()
        {
            // A cast, not an "as" conversion, so a reply target of another type throws instead of
            // giving null.
            ClipboardMessageServer clsServer = (ClipboardMessageServer)m_replyTarget.ReplyTarget;

            // The dataset sees no data object when none exists or when DataObjectUsesMessageServer
            // is set.
            if(clsServer == null || clsServer.DataObjectUsesMessageServer) return null;

            return clsServer.DataObject;
        }

        #region IMsgSrvDataset members

        public int EnumStart(Record record)
        {
            // Fetched again on each enumeration, so a data object stored by a later capture is
            // used by the next EnumStart.
            dataobject_ = GetDataObject();

            if(dataobject_ == null)
            {
                // E_FAIL when no usable data object is available.
                return (unchecked((int)0x80004005));
            }

            FormatEtc fmtetc = new FormatEtc();

            fmtetc.format_ = (ushort) cf_;
            // size_ starts at 0; on the "FileContents" path sizebytes_ takes its value after
            // BeginEnumData.
            fmtetc.size_ = 0;
            fmtetc.aspect_ = (uint) DVASPECT.DVASPECT_CONTENT;
            fmtetc.index_ = index_;
            // Both stream and global-memory storage are offered as acceptable media.
            fmtetc.tymed_ = (uint) TYMED.TYMED_ISTREAM | (uint)TYMED.TYMED_HGLOBAL;

            // File contents are read piece by piece through EnumNextData instead of being loaded
            // into data_ at once.
            if (formatname_ == "FileContents")
            {
                int hr = dataobject_.BeginEnumData(fmtetc);
                if (hr != HRESULT.S_OK)
                {
                    // A failing BeginEnumData result goes back to the caller unchanged.
                    return hr;
                }

                sizebytes_ = fmtetc.size_;
                next_ = 0;

                Log.WriteInfo(0x80000000UL,
                    "ClipboardDataDataset.EnumStart: size={0}", sizebytes_);
                return HRESULT.S_OK;
            }

            // All other formats are loaded in full here, and EnumNext only moves a window over
            // this buffer.
            data_ = dataobject_.RetrieveData(fmtetc);

            if(data_ == null)
            {
                return (unchecked((int)0x80004005));
            }

            sizebytes_ = (uint)data_.Count();
            next_ = 0;

            // An empty buffer yields S_FALSE, so the enumeration has no rows.
            if (sizebytes_ == 0)
            {
                return HRESULT.S_FALSE;
            }
            return HRESULT.S_OK;
        }

        public int EnumNext()
        {
            if(sizebytes_ > 0)
            {
                // n is the smaller of the remaining bytes and 8192; with 3616 left, n is 3616,
                // sizebytes_ drops to 0 and the next call returns S_FALSE.
                int n = (int)Math.Min(sizebytes_, kSizeChunk);

                current_ = next_;
                chunk_ = n;

                next_ += n;
                sizebytes_ -= (uint)n;

                if(formatname_ == "FileContents")
                {
                    // On this path data_ is replaced by the newly fetched chunk, so the window
                    // always starts at the head of that buffer.
                    data_ = dataobject_.EnumNextData(n);
                    // Reset so the next call also sets current_ to 0, because each fetched chunk
                    // is a buffer of its own.
                    next_ = 0;
                }

                return HRESULT.S_OK;
            }

            return HRESULT.S_FALSE;
        }

        public int GetCurrent(out Record record)
        {
            record = null;

            // Without a buffer there is no row to return, and S_FALSE is reported.
            if (data_ != null)
            {
                return GetData(data_, current_, chunk_, out record);
            }

            return HRESULT.S_FALSE;
        }

        public int EnumEnd()
        {
            // Only the "FileContents" path opened a data enumeration, so only it calls
            // EndEnumData, and only when EnumStart found a data object.
            if(formatname_ == "FileContents" && dataobject_ != null)
            {
                dataobject_.EndEnumData();
                next_ = 0;
            }
            // The reference is dropped, and the next EnumStart fetches the data object anew.
            dataobject_ = null;
            Log.WriteInfo(0x80000000UL,
                "ClipboardDataDataset.EnumEnd: done!");

            return HRESULT.S_OK;
        }

        /// <summary>
        /// The dataset is read-only: this and every following write, lookup and notification member
        /// returns E_NOTIMPL.
        /// </summary>
        public int SetRecord(uint nFlags, Record record)
        {
            return (unchecked((int)0x80004001));
        }

        public int SetGetRecord(uint nFlags, Record record, out Record recordGet)
        {
            recordGet = null;
            return (unchecked((int)0x80004001));
        }

        public int DeleteRecord(uint nFlags, Record record)
        {
            return (unchecked((int)0x80004001));
        }

        public int GetRecord(Record record, out Record recordGet)
        {
            recordGet = null;
            return (unchecked((int)0x80004001));
        }

        public int EnableNotification(uint nFlags, uint nBitFlags, Record record)
        {
            return (unchecked((int)0x80004001));
        }
        #endregion

        #region private methods
        private int GetData(byte[] data, int start, int n, out Record record)
        {
            record = new Record();

            // Copies bytes start to start+n-1; with start 8192 and n 3616 the record holds bytes
            // 8192 to 11807, and a range past the end yields fewer bytes.
            record.AddField(GetFieldIndex("data"), data.Skip(start).Take(n).ToArray());

            return HRESULT.S_OK;
        }
        #endregion

        /// <summary>
        /// Created on first use and tied to this instance; the three other classes here use the
        /// same pattern.
        /// </summary>
        InstanceLogger Log
        {
            get
            {
                if(instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }
    }
}
