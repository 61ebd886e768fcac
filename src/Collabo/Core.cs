/*
 * Runs a relay hub. Start opens a TCP listener whose accept loop reads each newcomer's handshake
 * and registers it as a Peer. Each peer then gets its own relay loop that forwards its frames to
 * all the other registered peers. ConnectToRouter adds an outgoing link to another hub as one more
 * peer, so frames also pass between hubs. An optional UDP loop separately copies datagrams to
 * every other endpoint seen so far. All loops share the peer list, guarded by locking on it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Collabo
{
    /// <summary>
    /// Its numeric value is the handshake's first byte: Client is 0 and Router is 1.
    /// </summary>
    enum ClientType
    {
        Client,
        Router
    }

    /// <summary>
    /// A snapshot of one peer, built by Peer.Sample; the bandwidths are bytes per second and the
    /// total is received plus sent bytes.
    /// </summary>
    class ClientStats
    {
        public int Id { get; set; }
        public string ClientName { get; set; }
        public ClientType Type { get; set; }
        public int BandWidthReceived { get; set; }
        public int BandWidthSend { get; set; }
        public long TotalBytesTransfered { get; set; }
    }

    /// <summary>
    /// The router. A peer first sends a handshake (one byte for its ClientType, then its name as 64
    /// bytes of NUL-padded UTF-8); after it every frame (4-byte little-endian length, then that many
    /// bytes) is relayed whole to every other peer.
    /// </summary>
    class Core
    {
        /// <summary>
        /// Size of the handshake's name field in bytes; longer names are cut and shorter ones
        /// padded with zeros.
        /// </summary>
        private const int NameLength = 64;

        /// <summary>
        /// Null means no limit, because AcceptLoop's comparison with a null value is false.
        /// </summary>
        public int? ClientLimit { get; set; }
        public string ClientName { get; set; }

        /// <summary>
        /// Where BroadcastAddresses sends its announcement.
        /// </summary>
        public IPAddress BroadcastAddress { get; set; } = IPAddress.Broadcast;

        private readonly List<Peer> m_peers = new List<Peer>();
        /// <summary>
        /// Every endpoint that has sent a datagram; this class only adds entries, so later
        /// datagrams go to all of them.
        /// </summary>
        private readonly HashSet<IPEndPoint> m_udpEndPoints = new HashSet<IPEndPoint>();
        private TcpListener m_listener;
        private UdpClient m_udp;
        /// <summary>
        /// Set by Start and reused by BroadcastAddresses as both the announced port and the
        /// destination port, so Start must run first.
        /// </summary>
        private int m_port;
        private int m_lastId;
        /// <summary>
        /// Read and written only under the m_peers lock, so AddPeer can't add a peer once Stop has
        /// cleared the list.
        /// </summary>
        private bool m_stopped;

        public void Start(int port, bool udpServer, string fileDropFolder)
        {
            m_port = port;
            m_listener = new TcpListener(IPAddress.Any, port);
            m_listener.Start();
            _ = AcceptLoop(m_listener);
            if (udpServer)
            {
                m_udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                _ = UdpLoop(m_udp);
            }
            Utils.Log($"Router listening on port {port}", false);
        }

        public bool ConnectToRouter(string ip, int port)
        {
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(ip, port);
                // Uses the same layout a peer sends, so the receiving hub registers this hub as a
                // Router.
                var handshake = new byte[1 + NameLength];
                handshake[0] = (byte)ClientType.Router;
                var name = Encoding.UTF8.GetBytes(ClientName ?? "");
                Array.Copy(name, 0, handshake, 1, Math.Min(name.Length, NameLength));
                tcp.GetStream().Write(handshake);
            }
            catch (Exception e)
            {
                Utils.Log($"Could not connect to router {ip}:{port}: {e.Message}", false);
                tcp.Dispose();
                return false;
            }
            // Registered locally as a Router named by its address; from here on it is relayed like
            // any other peer.
            AddPeer(tcp, ClientType.Router, $"{ip}:{port}");
            return true;
        }

        /// <summary>
        /// Announces this machine's IPv4 addresses as "address:port" entries joined by ';'.
        /// </summary>
        public void BroadcastAddresses()
        {
            // Gathers the IPv4 unicast addresses of every interface, including loopback where the
            // system lists it.
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => $"{a.Address}:{m_port}");
            var message = Encoding.UTF8.GetBytes(string.Join(";", addresses));
            using (var udp = new UdpClient { EnableBroadcast = true })
            {
                udp.Send(message, message.Length, new IPEndPoint(BroadcastAddress, m_port));
            }
            Utils.Log($"Announced {Encoding.UTF8.GetString(message)} to {BroadcastAddress}", false);
        }

        public List<ClientStats> ReturnClientStatsList()
        {
            lock (m_peers)
            {
                // Sample moves each peer's rate baseline, so each call reports rates since the
                // previous call.
                return m_peers.Select(p => p.Sample()).ToList();
            }
        }

        public void Stop()
        {
            // Stopping the listener and disposing the UDP client make their pending receives
            // throw, which ends AcceptLoop and UdpLoop.
            m_listener?.Stop();
            m_udp?.Dispose();
            lock (m_peers)
            {
                m_stopped = true;
                foreach (var peer in m_peers)
                    peer.Tcp.Dispose();
                m_peers.Clear();
            }
            Utils.Log("Router stopped", false);
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                int count;
                // Counts only registered peers; connections still in their handshake aren't
                // included.
                lock (m_peers) count = m_peers.Count;
                // E.g. with a limit of 1 and one registered peer, 1 >= 1, so the newcomer is
                // closed before any handshake is read.
                if (count >= ClientLimit)
                {
                    Utils.Log($"Refused {tcp.Client.RemoteEndPoint}: the limit of {ClientLimit} peers is reached", false);
                    tcp.Dispose();
                    continue;
                }
                _ = ReadHandshake(tcp);
            }
        }

        private async Task ReadHandshake(TcpClient tcp)
        {
            var handshake = new byte[1 + NameLength];
            try
            {
                // A connection closed before all 65 bytes arrive throws and is dropped without
                // being registered.
                await tcp.GetStream().ReadExactlyAsync(handshake);
            }
            catch (Exception)
            {
                tcp.Dispose();
                return;
            }
            // Any first byte other than Router's value is taken as a Client.
            var type = handshake[0] == (byte)ClientType.Router ? ClientType.Router : ClientType.Client;
            // The name keeps its NUL padding; only the log line trims it, so the stats carry the
            // padded name.
            AddPeer(tcp, type, Encoding.UTF8.GetString(handshake, 1, NameLength));
        }

        private void AddPeer(TcpClient tcp, ClientType type, string name)
        {
            // The Id is taken before the stop check, so a peer refused after Stop still uses up a
            // number.
            var peer = new Peer { Id = Interlocked.Increment(ref m_lastId), Name = name, Type = type, Tcp = tcp };
            lock (m_peers)
            {
                if (m_stopped)
                {
                    tcp.Dispose();
                    return;
                }
                m_peers.Add(peer);
            }
            Utils.Log($"{type} {peer.Id} '{name.TrimEnd('\0')}' connected", false);
            _ = RelayFrames(peer);
        }

        private async Task RelayFrames(Peer peer)
        {
            var stream = peer.Tcp.GetStream();
            var header = new byte[4];
            try
            {
                while (true)
                {
                    // Any read failure, including end of stream when the peer hangs up, throws and
                    // ends the loop.
                    await stream.ReadExactlyAsync(header);
                    // The buffer keeps the header so the frame is forwarded byte for byte; a
                    // 10-byte payload gives 14 bytes, which is what Received grows by.
                    var frame = new byte[4 + BinaryPrimitives.ReadInt32LittleEndian(header)];
                    header.CopyTo(frame, 0);
                    await stream.ReadExactlyAsync(frame, 4, frame.Length - 4);
                    Interlocked.Add(ref peer.Received, frame.Length);

                    Peer[] others;
                    // The other peers are copied under the lock but sent to outside it, so a slow
                    // write doesn't hold the list; a peer joining after the copy misses this
                    // frame.
                    lock (m_peers) others = m_peers.Where(p => p != peer).ToArray();
                    foreach (var other in others)
                        other.Send(frame);
                }
            }
            catch (Exception)
            { }

            bool removed;
            // Returns false when Stop already cleared the list, which keeps the hang-up message
            // from being logged then.
            lock (m_peers) removed = m_peers.Remove(peer);
            peer.Tcp.Dispose();
            if (removed)
                Utils.Log($"{peer.Type} {peer.Id} hung up", false);
        }

        private async Task UdpLoop(UdpClient udp)
        {
            while (true)
            {
                try
                {
                    var received = await udp.ReceiveAsync();
                    IPEndPoint[] others;
                    lock (m_udpEndPoints)
                    {
                        // A sender is registered by its first datagram, which therefore reaches
                        // only the endpoints seen before it.
                        m_udpEndPoints.Add(received.RemoteEndPoint);
                        others = m_udpEndPoints.Where(e => !e.Equals(received.RemoteEndPoint)).ToArray();
                    }
                    foreach (var endPoint in others)
                        await udp.SendAsync(received.Buffer, received.Buffer.Length, endPoint);
                }
                catch (SocketException)
                {
                    // Windows reports an endpoint that went away as a reset on the next receive.
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        private class Peer
        {
            public int Id;
            public string Name;
            public ClientType Type;
            public TcpClient Tcp;
            /// <summary>
            /// These are fields so that Interlocked can take them by reference; relay loops of
            /// several peers add to Sent at once.
            /// </summary>
            public long Received;
            public long Sent;
            /// <summary>
            /// The totals and the time at the last Sample, which form the baseline for the next
            /// rates; Sample runs under the m_peers lock.
            /// </summary>
            private long m_sampledReceived;
            private long m_sampledSent;
            private DateTime m_sampledAt = DateTime.UtcNow;

            /// <summary>
            /// A peer that can't take the frame is closed; its own relay loop then removes it.
            /// </summary>
            public void Send(byte[] frame)
            {
                try
                {
                    // Counted before the write, so the bytes of a frame whose write fails are
                    // still in Sent.
                    Interlocked.Add(ref Sent, frame.Length);
                    // Several relay loops can send to one peer at once; the lock stops their
                    // frames from interleaving on the stream.
                    lock (this)
                        Tcp.GetStream().Write(frame);
                }
                catch (Exception)
                {
                    Tcp.Dispose();
                }
            }

            /// <summary>
            /// The rates are bytes per second since the previous sample.
            /// </summary>
            public ClientStats Sample()
            {
                var now = DateTime.UtcNow;
                // The 1 ms floor avoids dividing by zero when two samples come at the same
                // instant.
                var seconds = Math.Max((now - m_sampledAt).TotalSeconds, 0.001);
                long received = Interlocked.Read(ref Received), sent = Interlocked.Read(ref Sent);
                // E.g. 14 new bytes over 0.5 s give 28 bytes per second; the baseline then moves
                // to the current totals.
                var stats = new ClientStats
                {
                    Id = Id,
                    ClientName = Name,
                    Type = Type,
                    BandWidthReceived = (int)((received - m_sampledReceived) / seconds),
                    BandWidthSend = (int)((sent - m_sampledSent) / seconds),
                    TotalBytesTransfered = received + sent
                };
                m_sampledReceived = received;
                m_sampledSent = sent;
                m_sampledAt = now;
                return stats;
            }
        }
    }
}
