/*
 * Lists the clipboard formats of the connection's data object as a dataset, one record per format
 * with its number, name, aspect, storage medium, size and index. EnumStart opens format
 * enumeration, EnumNext moves it forward into current_, and GetCurrent converts current_ into a
 * record. With no usable data object the enumeration reports S_FALSE and yields no rows. All write
 * and lookup members return E_NOTIMPL.
 */
using System;
using System.ComponentModel;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.PrxDynamicDataExchange;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Common.PrxDataObject;

namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardFormatDataset : IMsgSrvDataset
    {
        private string m_table;
        private ProxyDataObject dataobject_;
        /// <summary>
        /// The format last returned by EnumNext, which GetCurrent reads.
        /// </summary>
        private FormatEtc current_;
        private IMsgSrvReplyTarget m_replyTarget;
        private InstanceLogger instanceLogger;

        public ClipboardFormatDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            this.m_table = table;
            this.m_replyTarget = replyTarget;
            Log.WriteInfo(0x80000000UL,
                @"ClipboardFormatDataset table={0}", table);
        }

        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return new ClipboardFormatDataset(table, replyTarget);
        }

        public static void Init(DbDirectory directory)
        {
            // Registered under "format" with ClipboardFormatSchema, which must contain every field
            // name GetFormat looks up.
            directory.RegisterDataset("format", new DatasetFactory(ClipboardFormatDataset.Factory), ProxyDataObject.ClipboardFormatSchema);
        }

        public static uint GetFieldIndex(string s)
        {
            var fieldEntry = Array.Find(ProxyDataObject.ClipboardFormatSchema, f => s == f.name);

            return fieldEntry.key;
        }

        protected ProxyDataObject GetDataObject()
        {
            ClipboardMessageServer clsServer = (ClipboardMessageServer)m_replyTarget.ReplyTarget;

            // Same rule as the data dataset: with no server, or with DataObjectUsesMessageServer
            // set, the format list is empty.
            if(clsServer == null || clsServer.DataObjectUsesMessageServer) return null;

            return clsServer.DataObject;
        }

        #region IMsgSrvDataset members

        public int EnumStart(Record record)
        {
            dataobject_ = GetDataObject();

            if (dataobject_ != null)
            {
                // The result of BeginEnumFormats is not checked, so start reports S_OK whenever a
                // data object exists.
                dataobject_.BeginEnumFormats();
                return HRESULT.S_OK;
            }

            // S_FALSE rather than a failure: with no data object the list is simply empty.
            return HRESULT.S_FALSE;
        }

        public int EnumNext()
        {
            if(dataobject_ != null)
            {
                // The data object's bool is mapped so that false ends the enumeration with
                // S_FALSE.
                return dataobject_.EnumNext(out current_) ? HRESULT.S_OK : HRESULT.S_FALSE;
            }

            return HRESULT.S_FALSE;
        }

        public int GetCurrent(out Record record)
        {
            record = null;

            if (dataobject_ != null)
            {
                // Converts current_ as EnumNext last set it.
                return GetFormat(current_, out record);
            }

            return HRESULT.S_FALSE;
        }

        public int EnumEnd()
        {
            // Format enumeration has no end call on the data object; only the reference is
            // dropped.
            dataobject_ = null;
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Read-only: every write, lookup and notification member returns E_NOTIMPL.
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
        private int GetFormat(FormatEtc current, out Record record)
        {
            record = new Record();

            // The format number is stored as an int and the other values keep their own types;
            // each field key is looked up by name in the schema on every call.
            record.AddField(GetFieldIndex("format"), (int)current.format_);
            record.AddField(GetFieldIndex("formatname"), current.name_);
            record.AddField(GetFieldIndex("aspect"), current.aspect_);
            record.AddField(GetFieldIndex("tymed"), current.tymed_);
            record.AddField(GetFieldIndex("sizebytes"), current.size_);
            record.AddField(GetFieldIndex("lindex"), current.index_);
            return HRESULT.S_OK;
        }
        #endregion

        InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }
    }
}
