// Stand-in for the remote viewer program, the peer of PhServer's clipboard channel. It runs the
// clipboard module's own classes on its side, over a folder of its own, and drives the host from
// the other end of one connection with the commands given on its command line.
using System;
using System.IO;
using System.Linq;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxDynamicDataExchange;
using Proxy.Mono.Common.PrxClipboard;

namespace Proxy
{
    public static class Viewer
    {
        /// <summary>
        /// Viewer [FILE.settings] capture | formats | data TABLE | errors | get | put | rpc FUNCTION | watch ...
        /// </summary>
        public static int Main(string[] args)
        {
            bool named = args.Length > 0 && args[0].EndsWith(".settings");
            Settings settings = new Settings(File.ReadAllLines(named ? args[0] : Path.Combine(AppContext.BaseDirectory, "Viewer.settings")));
            ClipboardServer.Instance.Init(new HostClipboardServices(settings));

            ClipboardMessageServer server = new ClipboardMessageServer();
            server.RightsMask = settings.Rights;
            server.AutoShareClipboard = settings.AutoShare;
            int hr = server.Connect(TransportProtocols.Tcp, settings["host"], settings.Port, settings["name"], settings["reference"]);
            Console.WriteLine("connect {0}: 0x{1:X}", settings["name"], hr);
            if (hr < 0)
            {
                return 1;
            }

            for (int i = named ? 1 : 0; i < args.Length; i++)
            {
                string command = args[i];
                switch (command)
                {
                    case "capture":
                        hr = Rpc(server, "clsFnCaptureLocalClipboard");
                        break;
                    case "formats":
                        hr = Query(server, "format", "");
                        break;
                    case "data":
                        hr = Query(server, "data", args[++i]);
                        break;
                    case "errors":
                        hr = Query(server, "error", "");
                        break;
                    case "get":
                        hr = server.GetClipboard().Result;
                        break;
                    case "put":
                        hr = server.PutClipboard().Result;
                        break;
                    case "rpc":
                        hr = Rpc(server, args[++i]);
                        break;
                    case "watch":
                        Console.WriteLine("watching {0}; Ctrl+C ends", settings["clipboard"]);
                        Program.WaitForStop();
                        break;
                    default:
                        Console.WriteLine("unknown command {0}", command);
                        continue;
                }
                Console.WriteLine("{0}: 0x{1:X}", command, hr);
            }
            server.Stop(0);
            return 0;
        }

        /// <summary>
        /// A function by its name, or by its number in hex.
        /// </summary>
        private static int Rpc(ClipboardMessageServer server, string function)
        {
            RpcCommandFunctions named;
            uint number = Enum.TryParse(function, out named) ? (uint)named : Convert.ToUInt32(function, 16);
            return new RpcClient(server, number).InvokeAsync().Result;
        }

        private static int Query(ClipboardMessageServer server, string dataset, string table)
        {
            DbClient client = new DbClient(server, dataset, table);
            int hr = client.InvokeAsync().Result;
            FieldSchema[] schema = ClipboardServer.Instance.DbDirectory.FindSchema(dataset);
            foreach (Record record in client.Records)
            {
                Console.WriteLine("  " + string.Join(" ", record.Fields.Select(f =>
                    Array.Find(schema, s => s.key == f.Key).name + "=" + (f.Value is byte[] b ? Bytes(b) : f.Value))));
            }
            return hr;
        }

        private static string Bytes(byte[] bytes)
        {
            return "(" + bytes.Length + " bytes) " + BitConverter.ToString(bytes.Take(32).ToArray()) + (bytes.Length > 32 ? "-..." : "");
        }
    }
}
