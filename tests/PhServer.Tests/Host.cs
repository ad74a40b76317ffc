/*
 * Starts the process-wide ClipboardServer.Instance from settings built in memory, records each
 * peer and viewer process it starts, and tears them down in Dispose. The assembly attribute turns
 * off parallel tests because every Host reuses the same server and connection manager. The static
 * helpers block on DbClient and RpcClient results, poll conditions and compare files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Proxy;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxDynamicDataExchange;
using Xunit;
using Record = Proxy.Mono.Transport.PrxDynamicDataExchange.Record;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhServer.Tests
{
    /// <summary>
    /// ClipboardServer.Instance started as Main starts it, over a folder of its own, with peers
    /// joined over 127.0.0.1.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// A new temp folder for each Host, so files from one test are not seen by the next.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("phserver").FullName;
        public readonly int Port;
        public readonly HostClipboardServices Services;
        public int Changes;
        private List<ClipboardMessageServer> peers_ = new List<ClipboardMessageServer>();
        private List<Process> viewers_ = new List<Process>();

        /// <summary>
        /// A port of 0 or less picks a free one. The settings grant rights 0xC0 to connections that
        /// bring a reference.
        /// </summary>
        public Host(int port = 0, bool autoshare = false)
        {
            Port = port > 0 ? port : FreePort();
            Services = new HostClipboardServices(new Settings(new[]
            {
                "port=" + Port, "rights=0xC0", "autoshare=" + (autoshare ? "true" : "false"), "clipboard=" + Folder
            }));
            // Subscribed before Start, so each change the running server reports is counted. Tests
            // read the count through WaitFor.
            Services.ContentsChanged += () => Interlocked.Increment(ref Changes);
            ClipboardServer.Instance.Init(Services);
            ClipboardServer.Instance.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read back and released for the
            // Host to listen on.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public ClipboardMessageServer Connect(string name, string reference)
        {
            ClipboardMessageServer peer = new ClipboardMessageServer();
            // A refused connection fails the test here, so tests that expect a refusal connect
            // directly.
            Assert.Equal(0, peer.Connect(TransportProtocols.Tcp, "127.0.0.1", Port, name, reference));
            peers_.Add(peer);
            return peer;
        }

        /// <summary>
        /// Runs the viewer stand-in's watch over its own folder, with autoshare and a reference.
        /// </summary>
        public string StartViewer(string name)
        {
            string folder = Directory.CreateTempSubdirectory("viewer").FullName;
            // The path ends in .settings, which Viewer.Main takes as its settings file rather than
            // as a command.
            string settings = folder + ".settings";
            File.WriteAllLines(settings, new[]
            {
                "host=127.0.0.1", "port=" + Port, "name=" + name, "reference=viewer", "rights=0xC0", "autoshare=true", "clipboard=" + folder
            });
            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Viewer.dll"), settings, "watch" });
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            Process viewer = Process.Start(start);
            // Drains the viewer's standard error in the background so its log lines cannot fill
            // the redirected pipe.
            viewer.BeginErrorReadLine();
            viewers_.Add(viewer);
            // The viewer's first output line reports its connect result. Hr 0 prints as 0x0, so
            // this blocks until the viewer has joined.
            Assert.Equal("connect " + name + ": 0x0", viewer.StandardOutput.ReadLine());
            return folder;
        }

        public static List<Record> Query(MessageServer peer, string dataset, string table, int hr)
        {
            DbClient client = new DbClient(peer, dataset, table);
            Assert.Equal(hr, client.InvokeAsync().Result);
            return client.Records;
        }

        public static int Rpc(MessageServer peer, uint function)
        {
            return new RpcClient(peer, function).InvokeAsync().Result;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, then checks once more so a
            // condition that never holds fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        public static bool Same(string file, string other)
        {
            // A missing file gives false, so WaitFor keeps polling until the copy appears.
            return File.Exists(file) && File.Exists(other) && File.ReadAllBytes(file).SequenceEqual(File.ReadAllBytes(other));
        }

        public void Dispose()
        {
            // Peers and viewer processes stop first, then the server. The wait leaves the shared
            // manager with no connection for either reference before the next test.
            peers_.ForEach(p => p.Stop(0));
            viewers_.ForEach(v => { v.Kill(); v.WaitForExit(); });
            ClipboardServer.Instance.Stop();
            WaitFor(() => ClipboardMessageServerManager.Instance.FindControlConnectionByReference(null) == null
                && ClipboardMessageServerManager.Instance.FindControlConnectionByReference("viewer") == null);
        }
    }
}
