using System;
using System.IO;
using System.Threading;
using Xunit;

namespace PhServer.Tests
{
    /// <summary>
    /// The host against the viewer stand-in, both watching their clipboards with autoshare.
    /// </summary>
    public class ViewerTests
    {
        [Fact]
        public void ServerSideNotifiesAndTakesThePushedClipboard()
        {
            using (Host host = new Host())
            {
                string viewer = host.StartViewer("sCL");

                File.WriteAllText(Path.Combine(host.Folder, "1"), "from the host");
                // Polling ends once the viewer's folder holds the same bytes under the same name.
                Host.WaitFor(() => Host.Same(Path.Combine(host.Folder, "1"), Path.Combine(viewer, "1")));

                // Bytes 0, 255, 13 and 10 check that binary data crosses unchanged.
                File.WriteAllBytes(Path.Combine(viewer, "FileContents.0"), new byte[] { 0, 1, 255, 13, 10 });
                Host.WaitFor(() => Host.Same(Path.Combine(viewer, "FileContents.0"), Path.Combine(host.Folder, "FileContents.0")));
            }
        }

        [Fact]
        public void ClientSideAutoSharesBothWaysOnce()
        {
            using (Host host = new Host(autoshare: true))
            {
                string viewer = host.StartViewer("rev-cCL");

                File.WriteAllText(Path.Combine(host.Folder, "1"), "from the host");
                Host.WaitFor(() => Host.Same(Path.Combine(host.Folder, "1"), Path.Combine(viewer, "1")));

                File.WriteAllText(Path.Combine(viewer, "13"), "from the viewer");
                Host.WaitFor(() => Host.Same(Path.Combine(viewer, "13"), Path.Combine(host.Folder, "13")));
                // After a pause, Changes is still 1: the host's own write counted, but the copy
                // written from the viewer did not.
                Thread.Sleep(1000);
                Assert.Equal(1, host.Changes);
            }
        }
    }
}
