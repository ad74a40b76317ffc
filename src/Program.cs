using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Proxy.Mono.Common.PrxClipboard;

namespace Proxy
{
    /// <summary>
    /// Starts the clipboard channel with the settings file named on the command line (the shipped
    /// PhServer.settings by default) and stops it on Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "PhServer.settings");
            ClipboardServer.Instance.Init(new HostClipboardServices(new Settings(File.ReadAllLines(path))));
            ClipboardServer.Instance.Start();
            WaitForStop();
            ClipboardServer.Instance.Stop();
        }

        /// <summary>
        /// Returns on Ctrl+C or SIGTERM.
        /// </summary>
        public static void WaitForStop()
        {
            ManualResetEventSlim stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); }))
            {
                stop.Wait();
            }
        }
    }

    /// <summary>
    /// Plain key=value lines; a line starting with # is a comment.
    /// </summary>
    public class Settings
    {
        private Dictionary<string, string> values_ = new Dictionary<string, string>();

        public Settings(IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.StartsWith("#"))
                {
                    values_[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string this[string key]
        {
            get
            {
                string value;
                return values_.TryGetValue(key, out value) && value.Length > 0 ? value : null;
            }
        }

        /// <summary>
        /// The TCP port; 0 when none is set.
        /// </summary>
        public int Port
        {
            get { return this["port"] == null ? 0 : int.Parse(this["port"]); }
        }

        /// <summary>
        /// The rights mask granted to a connection that arrives with a reference, in hex.
        /// </summary>
        public uint Rights
        {
            get { return this["rights"] == null ? 0u : Convert.ToUInt32(this["rights"], 16); }
        }

        public bool AutoShare
        {
            get { return this["autoshare"] == "true"; }
        }
    }
}
