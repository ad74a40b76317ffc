/*
 * Exercises the clipboard channel end to end over 127.0.0.1. Each test starts a Host on a free
 * port over its own folder, joins peers and drives them with Host.Rpc and Host.Query. The tests
 * cover which names give which side, capture under granted rights, chunked data, recorded errors,
 * RPC dispatch, stopping by ID and when folder changes are reported.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Proxy;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Xunit;

namespace PhServer.Tests
{
    public class ChannelTests
    {
        private const uint Capture = (uint)RpcCommandFunctions.clsFnCaptureLocalClipboard;

        [Fact]
        public void StartServesBothNamesAndSurvivesATakenPort()
        {
            using (Host host = new Host())
            {
                // The peer's role follows the name it connects with: sCL leaves the peer on the
                // client side, while rev-cCL makes it the server side.
                Assert.False(host.Connect("sCL", null).IsServer);
                Assert.True(host.Connect("rev-cCL", null).IsServer);
                // Any other name is refused with a nonzero result. The connection is made directly
                // because Host.Connect asserts success.
                Assert.NotEqual(0, new ClipboardMessageServer().Connect(TransportProtocols.Tcp, "127.0.0.1", host.Port, "other", null));
            }

            TransportProtocols protocol;
            int port;
            // An empty port value reads as port 0 in Settings, and the host then reports no
            // protocol.
            Assert.False(new HostClipboardServices(new Settings(new[] { "port=", "clipboard=" + Path.GetTempPath() })).GetClipboardProtocol(out protocol, out port));

            // Holds a free port open so the Host below cannot listen on it. The test passes if
            // building and disposing that Host does not throw.
            TcpListener taken = new TcpListener(IPAddress.Any, Host.FreePort());
            taken.Start();
            using (Host host = new Host(((IPEndPoint)taken.LocalEndpoint).Port))
            {
                // Start logged the taken port and returned.
            }
            taken.Stop();
        }

        [Fact]
        public void CaptureWithTheGrantedRightsServesTheHostFormats()
        {
            using (Host host = new Host())
            {
                File.WriteAllText(Path.Combine(host.Folder, "1"), "text");
                File.WriteAllText(Path.Combine(host.Folder, "HTML Format"), "<b>html</b>");
                ClipboardMessageServer peer = host.Connect("sCL", "viewer");

                // Before any capture the format list is empty, and the query ends with hr 1 rather
                // than 0.
                Assert.Empty(Host.Query(peer, "format", "", 1));
                Assert.Equal(0, Host.Rpc(peer, Capture));
                var formats = Host.Query(peer, "format", "", 0);
                // Field 2 is the format name: the file named 1 has none, so it shows as an empty
                // string.
                Assert.Equal(new object[] { "", "HTML Format" }, formats.Select(r => r[2]));
                // Field 5 is the data size: "text" is 4 bytes and "<b>html</b>" is 11.
                Assert.Equal(new object[] { 4u, 11u }, formats.Select(r => r[5]));
            }
        }

        [Fact]
        public void DataComesInChunksByNameAndStreamed()
        {
            using (Host host = new Host())
            {
                byte[] bytes = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(Path.Combine(host.Folder, "13"), bytes);
                File.WriteAllText(Path.Combine(host.Folder, "HTML Format"), "<b>html</b>");
                File.WriteAllBytes(Path.Combine(host.Folder, "FileContents.0"), bytes);
                ClipboardMessageServer peer = host.Connect("sCL", "viewer");
                Assert.Equal(0, Host.Rpc(peer, Capture));

                // The table text is number, name and index split by backslashes. This literal
                // reads as format 13, an empty name and index -1.
                var chunks = Host.Query(peer, "data", "13\\\\-1", 0).Select(r => (byte[])r[1]);
                // The 20000 bytes come back as 8192 + 8192 + 3616, where 3616 is 20000 - 16384.
                Assert.Equal(new[] { 8192, 8192, 3616 }, chunks.Select(c => c.Length));
                Assert.Equal(bytes, chunks.SelectMany(c => c));
                // No file is named 65000, so this match comes from the name HTML Format.
                Assert.Equal("<b>html</b>"u8.ToArray(), Host.Query(peer, "data", "65000\\HTML Format\\-1", 0).Single()[1]);
                Assert.Equal(bytes, Host.Query(peer, "data", "65001\\FileContents\\0", 0).SelectMany(r => (byte[])r[1]));
            }
        }

        [Fact]
        public void MissingFormatFailsAndShowsUnderErrors()
        {
            using (Host host = new Host())
            {
                ClipboardMessageServer peer = host.Connect("sCL", "viewer");
                // A registered name with no data object fails in EnumStart, not before.
                IMsgSrvDataset dataset = ClipboardDataDataset.Factory("49153\\FileContents\\0", peer);
                Assert.Equal(unchecked((int)0x80004005), dataset.EnumStart(null));
                Assert.Equal(0, dataset.EnumEnd());
                Assert.Equal(0, Host.Rpc(peer, Capture));

                // No file holds format 5, so the query fails.
                Host.Query(peer, "data", "5\\\\-1", unchecked((int)0x80004005));
                Host.Query(peer, "data", "65001\\FileContents\\3", unchecked((int)0x80040064));
                var errors = Host.Query(peer, "error", "", 0);
                // Each failed query leaves one error record, in order: the first holds format 5
                // and index -1, the second index 3.
                Assert.Equal(new object[] { 5, -1, 3 }, new[] { errors[0][1], errors[0][2], errors[1][2] });
            }
        }

        [Fact]
        public void RpcAnswersByFunctionAndRights()
        {
            using (Host host = new Host())
            {
                // No reference is given, so the connection gets no rights.
                ClipboardMessageServer peer = host.Connect("sCL", null);

                Assert.Equal(0, Host.Rpc(peer, (uint)RpcCommandFunctions.clsFnCanAutoShareClipboard));
                // 0x20009 reaches server 2, which answers the autoshare query above but has no
                // such function. It gives the same result as 0x30001, whose server 3 is not
                // registered, so RpcServer.Request replies itself.
                Assert.Equal(unchecked((int)0x80004001), Host.Rpc(peer, 0x20009));
                Assert.Equal(unchecked((int)0x80004001), Host.Rpc(peer, 0x30001));
                // Capture and the get call are refused without rights, while the autoshare query
                // needs none.
                Assert.Equal(unchecked((int)0x80070005), Host.Rpc(peer, Capture));
                Assert.Equal(unchecked((int)0x80070005), Host.Rpc(peer, (uint)RpcCommandFunctions.clsFnGetClientClipboard));
            }
        }

        [Fact]
        public void ConnectionFoundByReferenceIsStoppedById()
        {
            using (Host host = new Host())
            {
                ClipboardMessageServer peer = host.Connect("sCL", "viewer");
                ClipboardMessageServer found = ClipboardMessageServerManager.Instance.FindControlConnectionByReference("viewer");
                Assert.True(found.IsServer);

                // A fresh ID makes this connection the only one that can match the stop call.
                found.ID = Guid.NewGuid();
                ClipboardMessageServerManager.Instance.StopMatchingControlConnectionsById(found.ID);
                Host.WaitFor(() => ClipboardMessageServerManager.Instance.FindControlConnectionByReference("viewer") == null);
                // Stopping the host side ends the peer's connection too, so the RPC gets the
                // failure result RpcClient returns when the connection ends first.
                Assert.True(Host.Rpc(peer, (uint)RpcCommandFunctions.clsFnCanAutoShareClipboard) < 0);
            }
        }

        [Fact]
        public void NotificationsRunFromTheFirstConnectionToTheLast()
        {
            using (Host host = new Host())
            {
                // Written and left to settle before any connection exists, so this change must not
                // be counted.
                File.WriteAllText(Path.Combine(host.Folder, "1"), "before");
                Thread.Sleep(500);
                ClipboardMessageServer peer = host.Connect("sCL", null);
                File.WriteAllText(Path.Combine(host.Folder, "1"), "during");
                Host.WaitFor(() => host.Changes == 1);

                peer.Stop(0);
                Host.WaitFor(() => ClipboardMessageServerManager.Instance.FindControlConnectionByReference(null) == null);
                File.WriteAllText(Path.Combine(host.Folder, "1"), "after");
                Thread.Sleep(500);
                // Still 1: once no connection is left, the host no longer reports folder changes.
                Assert.Equal(1, host.Changes);
            }
        }
    }
}
