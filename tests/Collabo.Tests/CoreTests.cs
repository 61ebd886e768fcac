/*
 * Drives a real Core over loopback sockets. Each test starts a hub on a free port, connects raw
 * TCP or UDP clients that speak the handshake and the length-prefixed frame format by hand, and
 * checks relaying, the peer limit, statistics, hang-ups, linking two hubs, UDP fan-out and the
 * address announcement. Peers are registered asynchronously, so tests poll ReturnClientStatsList
 * through WaitFor before sending. Each hub is stopped at the end, mostly in a finally block.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Collabo.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Lets the system pick a free loopback port, then releases it so the test can bind that
        /// number.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Core StartCore(int port, int? limit = null, bool udp = false)
        {
            var core = new Core { ClientLimit = limit, ClientName = Constants.ClientName };
            core.Start(port, udp, null);
            return core;
        }

        private static TcpClient Connect(int port, string name)
        {
            // The 5 s receive timeout makes a missing frame fail the test rather than hang it.
            var tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
            // Byte 0 stays 0, so the router registers this as a Client; the name follows, zero
            // padded to 64 bytes.
            var handshake = new byte[65];
            Encoding.UTF8.GetBytes(name).CopyTo(handshake, 1);
            tcp.GetStream().Write(handshake);
            return tcp;
        }

        private static void SendFrame(TcpClient tcp, string text)
        {
            var payload = Encoding.UTF8.GetBytes(text);
            var frame = new byte[4 + payload.Length];
            // The length prefix counts only the payload, not the 4 header bytes.
            BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
            payload.CopyTo(frame, 4);
            tcp.GetStream().Write(frame);
        }

        private static string ReadFrame(TcpClient tcp)
        {
            var header = new byte[4];
            tcp.GetStream().ReadExactly(header);
            var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
            tcp.GetStream().ReadExactly(payload);
            return Encoding.UTF8.GetString(payload);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms and fails the test after 5 s.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void FramesAreRelayedBetweenPeersBothWays()
        {
            var port = FreePort();
            var core = StartCore(port);
            try
            {
                using var a = Connect(port, "a");
                using var b = Connect(port, "b");
                // Frames only reach peers already in the list, so both must be registered before
                // sending.
                WaitFor(() => core.ReturnClientStatsList().Count == 2);

                SendFrame(a, "from a");
                Assert.Equal("from a", ReadFrame(b));
                SendFrame(b, "from b");
                Assert.Equal("from b", ReadFrame(a));
            }
            finally
            {
                core.Stop();
            }
        }

        [Fact]
        public void PeerPastClientLimitIsClosed()
        {
            var port = FreePort();
            var core = StartCore(port, limit: 1);
            try
            {
                using var first = Connect(port, "first");
                WaitFor(() => core.ReturnClientStatsList().Count == 1);

                // No handshake is sent because the router refuses at accept; Read returning 0
                // shows the connection was closed.
                using var second = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
                Assert.Equal(0, second.GetStream().Read(new byte[1]));
                Assert.Single(core.ReturnClientStatsList());
            }
            finally
            {
                core.Stop();
            }
        }

        [Fact]
        public void StatsCountEachPeersBytesAndEmptyAfterStop()
        {
            var port = FreePort();
            var core = StartCore(port);
            using var a = Connect(port, "alice");
            using var b = Connect(port, "bob");
            WaitFor(() => core.ReturnClientStatsList().Count == 2);
            // This first sample moves the rate baseline past the connection setup, so the next
            // rates cover only the frame.
            core.ReturnClientStatsList();

            SendFrame(a, "0123456789");
            ReadFrame(b);
            var stats = core.ReturnClientStatsList();

            // Names come back with their NUL padding, hence the trim.
            var alice = stats.Single(s => s.ClientName.TrimEnd('\0') == "alice");
            var bob = stats.Single(s => s.ClientName.TrimEnd('\0') == "bob");
            Assert.Equal(ClientType.Client, alice.Type);
            // 14 is 4 header bytes plus 10 payload bytes: the router received them from alice and
            // sent them to bob.
            Assert.Equal(14, alice.TotalBytesTransfered);
            Assert.Equal(14, bob.TotalBytesTransfered);
            // Rates are seen from the router's side: alice only sent, so she has a receive rate
            // and bob a send rate.
            Assert.True(alice.BandWidthReceived > 0 && alice.BandWidthSend == 0);
            Assert.True(bob.BandWidthSend > 0 && bob.BandWidthReceived == 0);
            Assert.NotEqual(alice.Id, bob.Id);

            core.Stop();
            // Stop clears the list, so no peer remains.
            Assert.Empty(core.ReturnClientStatsList());
        }

        [Fact]
        public void PeerThatHangsUpLeavesTheList()
        {
            var port = FreePort();
            var core = StartCore(port);
            try
            {
                using var a = Connect(port, "a");
                var b = Connect(port, "b");
                WaitFor(() => core.ReturnClientStatsList().Count == 2);

                // Closing b ends its relay loop's read, which removes it from the list.
                b.Dispose();
                WaitFor(() => core.ReturnClientStatsList().Count == 1);
                Assert.Equal("a", core.ReturnClientStatsList()[0].ClientName.TrimEnd('\0'));
            }
            finally
            {
                core.Stop();
            }
        }

        [Fact]
        public void ConnectToRouterLinksTwoCores()
        {
            int remotePort = FreePort(), localPort = FreePort();
            var remote = StartCore(remotePort);
            var local = StartCore(localPort);
            try
            {
                using var remotePeer = Connect(remotePort, "remote peer");
                using var localPeer = Connect(localPort, "local peer");
                WaitFor(() => remote.ReturnClientStatsList().Count == 1 && local.ReturnClientStatsList().Count == 1);

                // local now holds remote as a Router peer named by address, and remote sees local
                // as a Router named by the ClientName sent in its handshake.
                Assert.True(local.ConnectToRouter("127.0.0.1", remotePort));
                WaitFor(() => remote.ReturnClientStatsList().Count == 2);
                Assert.Contains(local.ReturnClientStatsList(), s => s.Type == ClientType.Router);
                Assert.Contains(remote.ReturnClientStatsList(),
                    s => s.Type == ClientType.Router && s.ClientName.TrimEnd('\0') == Constants.ClientName);

                // The frame goes from localPeer to the local core, across the router link to the
                // remote core, and on to remotePeer; the reply takes the reverse path.
                SendFrame(localPeer, "out");
                Assert.Equal("out", ReadFrame(remotePeer));
                SendFrame(remotePeer, "back");
                Assert.Equal("back", ReadFrame(localPeer));

                // Nothing listens on a fresh free port, so the connect fails and returns false.
                Assert.False(local.ConnectToRouter("127.0.0.1", FreePort()));
            }
            finally
            {
                local.Stop();
                remote.Stop();
            }
        }

        [Fact]
        public void UdpDatagramsGoToEveryOtherEndpoint()
        {
            var port = FreePort();
            var core = StartCore(port, udp: true);
            try
            {
                using var a = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                using var b = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                a.Client.ReceiveTimeout = b.Client.ReceiveTimeout = 5000;
                var router = new IPEndPoint(IPAddress.Loopback, port);

                // b registers first; with no other endpoint known yet, its byte goes nowhere.
                b.Send(new byte[] { 1 }, 1, router);
                a.Send(new byte[] { 2, 3 }, 2, router);
                IPEndPoint from = null;
                // a's datagram goes to b, the only other known endpoint.
                Assert.Equal(new byte[] { 2, 3 }, b.Receive(ref from));

                // The sender doesn't get its own datagram back: the next one a receives is b's.
                b.Send(new byte[] { 4 }, 1, router);
                Assert.Equal(new byte[] { 4 }, a.Receive(ref from));
            }
            finally
            {
                core.Stop();
            }
        }

        [Fact]
        public void BroadcastAddressesAnnouncesThePort()
        {
            var port = FreePort();
            // The core runs without UDP, so this listener alone holds the UDP port with the
            // router's port number.
            using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            listener.Client.ReceiveTimeout = 5000;
            var core = StartCore(port);
            // Aims the announcement at loopback so the local listener receives it.
            core.BroadcastAddress = IPAddress.Loopback;
            try
            {
                core.BroadcastAddresses();

                IPEndPoint from = null;
                var message = Encoding.UTF8.GetString(listener.Receive(ref from));
                // The entries are separated by ';', and the loopback address must appear among
                // them with the router's port.
                Assert.Contains($"127.0.0.1:{port}", message.Split(';'));
            }
            finally
            {
                core.Stop();
            }
        }
    }
}
