/*
 * Exposes the error records of the connection's data object as a dataset. EnumStart opens an error
 * enumeration, EnumNext pulls the next record into record_, GetCurrent returns a new record built
 * from it, and EnumEnd closes the enumeration and clears both fields. Unlike the data and format
 * datasets, GetDataObject here does not check DataObjectUsesMessageServer. All write and lookup
 * members return E_NOTIMPL.
 */
using System;
using System.ComponentModel;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxDynamicDataExchange;
using Proxy.Mono.Common.PrxDataObject;


namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardErrorDataset : IMsgSrvDataset
    {
        private string m_table;
        private ProxyDataObject dataobject_;
        /// <summary>
        /// The record last produced by EnumNextError; it is null before the first EnumNext and
        /// after EnumEnd.
        /// </summary>
        private Record record_;
        private IMsgSrvReplyTarget m_replyTarget;
        private InstanceLogger instanceLogger;

        public ClipboardErrorDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            this.m_table = table;
            this.m_replyTarget = replyTarget;
        }

        public static IMsgSrvDataset Factory(string table, IMsgSrvReplyTarget replyTarget)
        {
            return new ClipboardErrorDataset(table, replyTarget);
        }

        public static void Init(DbDirectory directory)
        {
            // Registered under "error" with ClipboardErrorSchema.
            directory.RegisterDataset("error", new DatasetFactory(ClipboardErrorDataset.Factory), ProxyDataObject.ClipboardErrorSchema);
        }

        public static uint GetFieldIndex(string s)
        {
            var fieldEntry = Array.Find(ProxyDataObject.ClipboardErrorSchema, f => s == f.name);

            return fieldEntry.key;
        }

        protected ProxyDataObject GetDataObject()
        {
            // A cast, so a reply target of another type throws; only a null server gives no data
            // object here.
            ClipboardMessageServer clsServer = (ClipboardMessageServer)m_replyTarget.ReplyTarget;

            if (clsServer == null) return null;

            return clsServer.DataObject;
        }

        #region IMsgSrvDataset members

        public int EnumStart(Record record)
        {
            // Cleared first, so GetCurrent cannot return a record from an earlier enumeration.
            record_ = null;
            dataobject_ = GetDataObject();

            if (dataobject_ == null)
            {
                return (unchecked((int)0x80004005));
            }

            // The data object's result from opening the error enumeration is returned as is.
            return dataobject_.BeginEnumErrors();
        }

        public int EnumNext()
        {
            if(dataobject_ == null)
            {
                return (unchecked((int)0x80004005));
            }

            // The HRESULT from EnumNextError goes back unchanged, and the record it outputs
            // replaces record_.
            return dataobject_.EnumNextError(out record_);
        }

        public int GetCurrent(out Record record)
        {
            record = null;

            if (record_ == null)
            {
                // E_FAIL when no record has been fetched yet, not S_FALSE as in the other two
                // datasets.
                return (unchecked((int)0x80004005));
            }

            // A new Record is built from record_ instead of handing out record_ itself.
            record = new Record(record_);

            return HRESULT.S_OK;
        }

        public int EnumEnd()
        {
            if(dataobject_ != null)
            {
                // EndEnumErrors is called only when EnumStart got a data object.
                dataobject_.EndEnumErrors();
            }
            dataobject_ = null;
            record_ = null;
            Log.WriteInfo(0x80000000UL,
                "ClipboardErrorDataset.EnumEnd: done!");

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
        #endregion
    }
}
