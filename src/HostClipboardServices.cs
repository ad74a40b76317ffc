/*
 * Bridges the desktop clipboard and a peer's clipboard. CaptureLocalClipboard turns each desktop
 * clipboard entry into a format of a data object. GetClientClipboard fetches the peer's formats
 * and bytes with two DbClient queries and passes them to DelayRenderDataObject, which writes them
 * to the desktop clipboard. The seen_ snapshot, guarded by lock_, is shared by those writes and
 * the desktop change handler, so only contents that differ from what was last read or written here
 * raise ContentsChanged. Entry names map to formats and back by a number or name plus an optional
 * ".index" suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxDynamicDataExchange;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Common.PrxClipboard;

namespace Proxy
{
    /// <summary>
    /// The program's clipboard services over the desktop clipboard. A clipboard file is named by
    /// its standard format number or registered name, with ".N" for an index.
    /// </summary>
    public class HostClipboardServices : ClipboardServices
    {
        private Settings settings_;
        private DesktopClipboard clipboard_;
        private object lock_ = new object();
        // The clipboard's contents as last seen or written here; a change to anything else is news.
        private SortedDictionary<string, byte[]> seen_;
        /// <summary>
        /// Counts StopClipboard calls; GetClientClipboard samples it before its awaits and renders
        /// only if the count is unchanged afterwards.
        /// </summary>
        private int stops_;

        public event OnContentsChanged ContentsChanged;

        public HostClipboardServices(Settings settings)
        {
            settings_ = settings;
            clipboard_ = new DesktopClipboard(settings["clipboard"]);
            clipboard_.Changed += OnDesktopClipboardChanged;
        }

        public void EnableContentsChangedEvents(bool enable)
        {
            lock (lock_)
            {
                // seen_ gets its first value here or in DelayRenderDataObject, and the change
                // handler compares against it; the snapshot is taken under lock_ before watching
                // is switched.
                seen_ = clipboard_.ReadAll();
                clipboard_.Watch(enable);
            }
        }

        public bool GetClipboardProtocol(out TransportProtocols protocol, out int port)
        {
            protocol = TransportProtocols.Tcp;
            port = settings_.Port;
            // A port of zero or less reports that no clipboard transport is available.
            return port > 0;
        }

        public void SignalReverseConnection(string reference)
        {
            ClipboardMessageServer server = ClipboardMessageServerManager.Instance.FindControlConnectionByReference(reference);
            // Nothing is set when no control connection carries this reference.
            if (server != null)
            {
                server.RightsMask = settings_.Rights;
                server.AutoShareClipboard = settings_.AutoShare;
            }
        }

        public Task<ProxyDataObject> CaptureLocalClipboard()
        {
            ProxyDataObject dobj = CreateDataObject();
            foreach (var item in clipboard_.ReadAll())
            {
                string name = item.Key;
                // Splits off a trailing numeric suffix: "13.2" gives name "13" and index 2, while
                // "a.b" or a name with no dot stays whole with index -1; dot > 0 keeps a name that
                // starts with its only dot whole.
                int dot = name.LastIndexOf('.');
                int index;
                if (dot > 0 && int.TryParse(name.Substring(dot + 1), out index))
                {
                    name = name.Substring(0, dot);
                }
                else
                {
                    index = -1;
                }
                ushort number;
                // A name that parses as a ushort is a standard format number and goes in with an
                // empty name; any other name is passed on to be registered, and the 0 is then
                // ignored by NewFormat.
                bool standard = ushort.TryParse(name, out number);
                dobj.SetData(NewFormat(dobj, standard ? number : 0, standard ? "" : name, index), item.Value);
            }
            return Task.FromResult(dobj);
        }

        public ProxyDataObject CreateDataObject()
        {
            return new ProxyDataObject();
        }

        /// <summary>
        /// Reads the peer's formats and each one's bytes, keeps them as the connection's data
        /// object and renders them, unless StopClipboard ran meanwhile.
        /// </summary>
        public async Task<int> GetClientClipboard(ClipboardMessageServer clsmsgserver)
        {
            // Sampled before any await, so a StopClipboard during the fetch is seen when the count
            // is compared at the end.
            int stops = stops_;
            ProxyDataObject dobj = CreateDataObject();
            DbClient formats = new DbClient(clsmsgserver, "format", "");
            int hr = await formats.InvokeAsync().ConfigureAwait(false);

            // The loop stops at the first failed hr, which is then returned without setting the
            // connection's data object.
            for (int i = 0; HRESULT.SUCCEEDED(hr) && i < formats.Records.Count; i++)
            {
                Record record = formats.Records[i];
                int number = (int)record[ClipboardFormatDataset.GetFieldIndex("format")];
                string name = (string)record[ClipboardFormatDataset.GetFieldIndex("formatname")];
                int index = (int)record[ClipboardFormatDataset.GetFieldIndex("lindex")];
                // The data query's table joins number, name and index with backslashes: format 13
                // with an empty name and index -1 gives "13\\-1".
                DbClient data = new DbClient(clsmsgserver, "data", number + "\\" + name + "\\" + index);
                hr = await data.InvokeAsync().ConfigureAwait(false);
                // The data field of every returned record is concatenated, in order, into this
                // item's bytes.
                dobj.SetData(NewFormat(dobj, number, name, index),
                    data.Records.SelectMany(r => (byte[])r[ClipboardDataDataset.GetFieldIndex("data")]).ToArray());
            }
            if (!HRESULT.SUCCEEDED(hr))
            {
                return hr;
            }

            clsmsgserver.DataObject = dobj;
            clsmsgserver.DataObjectUsesMessageServer = true;
            // If StopClipboard ran since entry, rendering is skipped and S_OK returned, though the
            // data object is still stored on the connection.
            return stops == stops_ ? await DelayRenderDataObject(dobj).ConfigureAwait(false) : HRESULT.S_OK;
        }

        public Task<int> DelayRenderDataObject(ProxyDataObject dobj)
        {
            SortedDictionary<string, byte[]> items = new SortedDictionary<string, byte[]>();
            FormatEtc format;
            dobj.BeginEnumFormats();
            while (dobj.EnumNext(out format))
            {
                // Builds the key the reverse way from CaptureLocalClipboard: the registered name,
                // or else the number, plus ".index" when the index is 0 or more.
                string name = format.name_.Length > 0 ? format.name_ : format.format_.ToString();
                items[format.index_ >= 0 ? name + "." + format.index_ : name] = dobj.RetrieveData(format);
            }
            lock (lock_)
            {
                // seen_ is set to exactly what is written, under the same lock, so a change event
                // for this write finds equal contents and raises nothing.
                seen_ = items;
                clipboard_.WriteAll(items);
            }
            return Task.FromResult(HRESULT.S_OK);
        }

        public int StopClipboard()
        {
            // Interlocked, because GetClientClipboard reads this counter on other threads without
            // taking lock_.
            Interlocked.Increment(ref stops_);
            return HRESULT.S_OK;
        }

        /// <summary>
        /// A standard format keeps its number; a named one gets this process's number for the name.
        /// </summary>
        private static FormatEtc NewFormat(ProxyDataObject dobj, int number, string name, int index)
        {
            // Every format is built with the content aspect and global-memory medium; its size is
            // left for SetData to fill.
            return new FormatEtc
            {
                format_ = (ushort)(name.Length > 0 ? dobj.RegisterFormat(name) : (uint)number),
                name_ = name,
                aspect_ = (uint)DVASPECT.DVASPECT_CONTENT,
                tymed_ = (uint)TYMED.TYMED_HGLOBAL,
                index_ = index
            };
        }

        private async void OnDesktopClipboardChanged()
        {
            // Lets the writer finish before the contents are compared.
            await Task.Delay(200).ConfigureAwait(false);
            lock (lock_)
            {
                SortedDictionary<string, byte[]> now = clipboard_.ReadAll();
                // Equal means the same keys with byte-identical values; a read that matches what
                // DelayRenderDataObject wrote returns here without an event.
                if (now.Count == seen_.Count && now.All(i => seen_.ContainsKey(i.Key) && seen_[i.Key].SequenceEqual(i.Value)))
                {
                    return;
                }
                seen_ = now;
            }
            // The event is raised after lock_ is released, so a handler that calls back into this
            // class does not run inside the lock.
            if (ContentsChanged != null)
            {
                ContentsChanged();
            }
        }
    }
}
