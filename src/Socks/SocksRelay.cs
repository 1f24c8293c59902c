/*
 * Runs a loopback SOCKS5 server with no authentication. A CONNECT request opens a protected
 * upstream TCP socket and copies bytes both ways, and every server-to-client chunk is also fed to
 * an Sfs2xStreamDecoder that emits through CollectorEngine.Emit. A UDP ASSOCIATE request binds a
 * loopback UDP socket and strips the SOCKS5 header from each datagram. Each datagram is then
 * forwarded through one protected socket per client/destination pair, and replies are wrapped back
 * with a header. All paths post deduplicated notes through the static Diag set, and Start must run
 * before any client can connect.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using LastWar.Collector.Collector;
using LastWar.Collector.Sfs;

namespace LastWar.Collector.Socks;

/// <summary>
/// 로컬 SOCKS5(비인증) 중계.
///
/// 동작: 127.0.0.1 SOCKS5. TCP CONNECT를 보호된 소켓으로 상행 연결하고 하행(s2c)을 디코더로 탭,
///   UDP_ASSOCIATE는 로컬 UDP relay 소켓 생성. UDP는 SOCKS5 UDP header를 벗겨
///   동일 목적지/클라이언트 flow별 보호 소켓으로 중계한다.
/// </summary>
public sealed class SocksRelay {
    /// <summary>게임 서버 포트.</summary>
    public const int GamePort = 17397;

    /// <summary>
    /// Used only to choose the wording of a diagnostic note; any port from 17000 to 18999 counts,
    /// so GamePort 17397 matches.
    /// </summary>
    private static bool IsGamePort(int p) => p is >= 17000 and <= 18999;

    /// <summary>
    /// Called on every upstream socket before it connects or sends; a false result only logs a
    /// warning for TCP and is ignored for UDP.
    /// </summary>
    private readonly Func<Socket, bool> _protect;
    private readonly int _listenPort;
    private TcpListener? _listener;
    /// <summary>
    /// Volatile so that Stop's write is seen by the accept loop running on another thread.
    /// </summary>
    private volatile bool _running;

    public SocksRelay(int listenPort, Func<Socket, bool> protect) {
        _listenPort = listenPort;
        _protect = protect;
    }

    public void Start() {
        _running = true;
        // The dedup set is static, so clearing it here lets notes from a previous run be posted
        // again.
        lock (_diagSeen) { _diagSeen.Clear(); }
        _listener = new TcpListener(IPAddress.Loopback, _listenPort);
        _listener.Start();
        Android.Util.Log.Info("LWCollector", $"SOCKS5 relay listening on 127.0.0.1:{_listenPort}");
        // The accept loop is not awaited, so Start returns as soon as the listener is bound.
        _ = AcceptLoop();
    }

    public void Stop() {
        _running = false;
        // Stopping the listener makes the pending AcceptSocketAsync throw, which is what breaks
        // the loop.
        try { _listener?.Stop(); } catch { }
    }

    private async Task AcceptLoop() {
        while (_running) {
            Socket client;
            try { client = await _listener!.AcceptSocketAsync(); }
            catch { break; }
            // Not awaited, so each client runs concurrently and a slow handshake never blocks
            // further accepts.
            _ = HandleClient(client);
        }
    }

    private async Task HandleClient(Socket client) {
        Socket? up = null;
        try {
            using var cs = new NetworkStream(client, ownsSocket: true);
            // greeting: VER NMETHODS METHODS
            var hdr = await ReadExact(cs, 2);
            // Any version other than 5 drops the connection without a reply.
            if (hdr[0] != 0x05) return;
            // The method list is read only to consume it; the reply always selects 0x00 even if
            // the client did not offer it.
            await ReadExact(cs, hdr[1]); // methods(무시)
            // 비인증만 응답.
            await cs.WriteAsync(new byte[] { 0x05, 0x00 });

            // request: VER CMD RSV ATYP ADDR PORT
            var r = await ReadExact(cs, 4);
            IPAddress dst;
            // r[1] is the command and r[3] the address type; the reserved byte r[2] is not
            // checked.
            switch (r[3]) {
                case 1: dst = new IPAddress(await ReadExact(cs, 4)); break;
                case 4: dst = new IPAddress(await ReadExact(cs, 16)); break;
                case 3: {
                    int len = (await ReadExact(cs, 1))[0];
                    var name = System.Text.Encoding.ASCII.GetString(await ReadExact(cs, len));
                    // Only the first resolved address is used; an empty result throws, the outer
                    // catch logs it and the client gets no reply.
                    dst = (await Dns.GetHostAddressesAsync(name))[0];
                    break;
                }
                // 0x08 is the SOCKS5 code for an unsupported address type.
                default: await Reply(cs, 0x08); return;
            }
            var pb = await ReadExact(cs, 2);
            // Big-endian, e.g. bytes 0x43 0xF5 give 17397.
            int port = (pb[0] << 8) | pb[1];

            if (r[1] == 0x01) // CONNECT
            {
                Diag(IsGamePort(port)
                    ? $"게임서버 :{port} TCP 연결 시도({(dst.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4")}) — s2c 탭 대상"
                    : $"TCP 연결 포트 {port}");
                // The socket family follows the resolved address, so IPv6 targets get an IPv6
                // socket.
                up = new Socket(dst.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                if (!_protect(up))
                    Android.Util.Log.Warn("LWCollector", "Protect() failed — 루프 위험");
            } else if (r[1] == 0x03) // UDP ASSOCIATE
            {
                // The association lasts until the control TCP stream closes.
                await HandleUdpAssociate(cs);
                return;
            } else {
                // 0x07 means command not supported, e.g. for BIND.
                await Reply(cs, 0x07); return;
            }
            // The failure is rethrown after the note, so no success reply is sent and the client
            // just sees the connection close.
            try { await up.ConnectAsync(new IPEndPoint(dst, port)); }
            catch (Exception ce) { Diag($"상행 연결 실패 :{port} — {ce.Message}"); throw; }
            await Reply(cs, 0x00);

            // 게임서버 판별은 포트가 아니라 s2c 내용으로 한다.
            using var dconn = new NetworkStream(up, ownsSocket: true);
            Android.Util.Log.Info("LWCollector", $"conn → {dst}:{port} (s2c 내용으로 게임 자동 판별)");
            // A fresh decoder per connection keeps stream state separate; only the
            // server-to-client direction is fed to it.
            var tapDecoder = new Sfs2xStreamDecoder(CollectorEngine.Emit);
            var c2s = Pump(cs, dconn, null);
            var s2c = Pump(dconn, cs, tapDecoder);
            // As soon as either direction ends, the handler leaves and the finally block closes
            // both sockets, which ends the other pump.
            await Task.WhenAny(c2s, s2c);
        } catch (Exception e) { Android.Util.Log.Debug("LWCollector", $"relay end: {e.Message}"); }
        finally {
            try { client.Close(); } catch { }
            try { up?.Close(); } catch { }
        }
    }

    // 메시지당 1회 진단 카드.
    private static readonly HashSet<string> _diagSeen = new();
    private static void Diag(string msg) {
        // At most 31 distinct messages are ever posted: once the set holds more than 30, nothing
        // more is shown until the next Start.
        lock (_diagSeen) { if (_diagSeen.Count > 30 || !_diagSeen.Add(msg)) return; }
        // Feed errors are swallowed so diagnostics can never end a relay.
        try { Alarms.EventFeed.Add(Alarms.EventFeed.Kind.Info, "[진단] " + msg); } catch { }
    }

    private async Task HandleUdpAssociate(NetworkStream cs) {
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 lets the system pick an ephemeral port, which the reply below sends big-endian
        // with the address 127.0.0.1.
        udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var local = (IPEndPoint)udp.LocalEndPoint!;
        await cs.WriteAsync(new byte[] {
            0x05, 0x00, 0x00, 0x01,
            127, 0, 0, 1,
            (byte)(local.Port >> 8), (byte)(local.Port & 0xff),
        });

        var sessions = new System.Collections.Concurrent.ConcurrentDictionary<string, UdpSession>();
        using var cts = new CancellationTokenSource();
        var serverLoop = UdpClientLoop(udp, sessions, cts.Token);

        try {
            var ctrl = new byte[512];
            // Control-stream bytes are discarded; only EOF or an error matters.
            while (await cs.ReadAsync(ctrl.AsMemory(0, ctrl.Length)) > 0) { }
        } catch { }
        // Cancelling first, then closing the relay and session sockets, makes every pending
        // receive finish before the client loop is awaited.
        cts.Cancel();
        try { udp.Close(); } catch { }
        foreach (var session in sessions.Values) {
            try { session.Up.Close(); } catch { }
        }
        try { await serverLoop; } catch { }
    }

    private async Task UdpClientLoop(Socket udp,
        System.Collections.Concurrent.ConcurrentDictionary<string, UdpSession> sessions,
        CancellationToken ct) {
        var buf = new byte[65535];
        var any = new IPEndPoint(IPAddress.Any, 0);
        while (!ct.IsCancellationRequested) {
            SocketReceiveFromResult r;
            try { r = await udp.ReceiveFromAsync(buf.AsMemory(), SocketFlags.None, any, ct); }
            catch { break; }
            // Ten bytes is the smallest IPv4 header (RSV 2, FRAG 1, ATYP 1, address 4, port 2); a
            // nonzero FRAG byte at buf[2] drops the datagram.
            if (r.ReceivedBytes < 10 || buf[2] != 0) continue;

            int off = 3;
            byte atyp = buf[off++];
            IPAddress dst;
            if (atyp == 1) {
                dst = new IPAddress(buf.AsSpan(off, 4).ToArray());
                off += 4;
            } else if (atyp == 4) {
                dst = new IPAddress(buf.AsSpan(off, 16).ToArray());
                off += 16;
            } else if (atyp == 3) {
                int len = buf[off++];
                var name = System.Text.Encoding.ASCII.GetString(buf, off, len);
                off += len;
                // Domain targets are resolved for every datagram; a lookup failure drops that
                // datagram.
                try { dst = (await Dns.GetHostAddressesAsync(name))[0]; }
                catch { continue; }
            } else continue;

            if (off + 2 > r.ReceivedBytes) continue;
            int port = (buf[off] << 8) | buf[off + 1];
            off += 2;
            int n = r.ReceivedBytes - off;
            // Datagrams with no payload are dropped.
            if (n <= 0) continue;

            var dstEp = new IPEndPoint(dst, port);
            Diag(port == 53 ? "UDP DNS(:53) 중계" : $"UDP 목적지 포트 {port}");
            var clientEp = r.RemoteEndPoint!;
            var key = clientEp.ToString() + "→" + dstEp;
            var session = sessions.GetOrAdd(key, k => {
                var sock = new Socket(dstEp.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                sock.Bind(new IPEndPoint(dstEp.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
                try { _protect(sock); } catch { }
                var created = new UdpSession { Up = sock, Client = clientEp, Dst = dstEp };
                // The reply loop starts with the session and removes it itself once it ends.
                _ = UdpUpstreamLoop(udp, created, sessions, key, ct);
                return created;
            });
            // Send errors are swallowed and the datagram is lost.
            try { await session.Up.SendToAsync(buf.AsMemory(off, n), SocketFlags.None, dstEp, ct); }
            catch { }
        }
    }

    private async Task UdpUpstreamLoop(Socket udp, UdpSession sess,
        System.Collections.Concurrent.ConcurrentDictionary<string, UdpSession> sessions,
        string key, CancellationToken ct) {
        var buf = new byte[65535];
        // The wildcard endpoint must match the socket's address family for ReceiveFromAsync.
        var any = new IPEndPoint(sess.Dst.AddressFamily == AddressFamily.InterNetworkV6
            ? IPAddress.IPv6Any : IPAddress.Any, 0);
        try {
            while (!ct.IsCancellationRequested) {
                // A new linked source each pass restarts the 60-second idle timer after every
                // reply; cancelling the parent token still stops it at once.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                idle.CancelAfter(60_000);
                SocketReceiveFromResult r;
                try {
                    r = await sess.Up.ReceiveFromAsync(buf.AsMemory(), SocketFlags.None, any, idle.Token);
                } catch { return; }
                if (r.ReceivedBytes <= 0) continue;

                // The header names sess.Dst, not the address the reply actually came from.
                var wrapped = WrapUdp(sess.Dst, buf, r.ReceivedBytes);
                try {
                    await udp.SendToAsync(wrapped.AsMemory(), SocketFlags.None, sess.Client, ct);
                } catch { return; }
            }
        } finally {
            // Removing before closing keeps a closed socket from being reused for new datagrams.
            sessions.TryRemove(key, out _);
            try { sess.Up.Close(); } catch { }
        }
    }

    private static byte[] WrapUdp(IPEndPoint dst, byte[] data, int len) {
        var addr = dst.Address.GetAddressBytes();
        // Bytes 0 to 2 stay zero as RSV and FRAG; e.g. an IPv4 reply with 100 payload bytes gives
        // 4+4+2+100 = 110 bytes.
        byte atyp = addr.Length == 16 ? (byte)4 : (byte)1;
        var outp = new byte[4 + addr.Length + 2 + len];
        outp[3] = atyp;
        Buffer.BlockCopy(addr, 0, outp, 4, addr.Length);
        int off = 4 + addr.Length;
        outp[off] = (byte)(dst.Port >> 8);
        outp[off + 1] = (byte)(dst.Port & 0xff);
        Buffer.BlockCopy(data, 0, outp, off + 2, len);
        return outp;
    }

    private sealed class UdpSession {
        public Socket Up = null!;
        public EndPoint Client = null!;
        public IPEndPoint Dst = null!;
    }

    private static async Task Pump(NetworkStream src, NetworkStream dst, Sfs2xStreamDecoder? tapDecoder) {
        var pool = ArrayPool<byte>.Shared;
        // Rent may return a larger array; reads use its full length.
        var buf = pool.Rent(32768);
        try {
            int n;
            while ((n = await src.ReadAsync(buf.AsMemory())) > 0) {
                // Forwarding happens before decoding, so the client gets the data whatever the
                // decoder does.
                await dst.WriteAsync(buf.AsMemory(0, n));
                if (tapDecoder is not null) {
                    tapDecoder.Feed(buf, n);
                    // Once the decoder is Dead the note stops, and the dedup set posts it only
                    // once anyway.
                    if (!tapDecoder.Dead)
                        Diag("게임 s2c 수신·디코드 진행 중(프레임 수는 상태카드 확인)");
                }
            }
        } catch { }
        finally { pool.Return(buf); }
    }

    private static async Task Reply(NetworkStream s, byte rep) {
        // Always uses the IPv4 address type with a zero address and port.
        await s.WriteAsync(new byte[] { 0x05, rep, 0x00, 0x01, 0, 0, 0, 0, 0, 0 });
    }

    private static async Task<byte[]> ReadExact(NetworkStream s, int n) {
        var b = new byte[n];
        int off = 0;
        while (off < n) {
            int r = await s.ReadAsync(b.AsMemory(off, n - off));
            // EOF before n bytes arrive throws, and HandleClient's catch logs it.
            if (r <= 0) throw new IOException("eof");
            off += r;
        }
        return b;
    }
}
