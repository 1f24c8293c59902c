// Stand-in for the native tun2socks library (the .so bridge that moves tun packets into a SOCKS5 server).
using System.Net.Sockets;

namespace LastWar.Collector
{
    /// <summary>
    /// No tun device exists here, so Start only opens a link to the SOCKS5 endpoint, checks with a
    /// no-auth greeting that a SOCKS5 server answers there and keeps the link until Stop. Stats
    /// counts what went over that link, in the native order (tx = towards the tun, rx = into SOCKS).
    /// </summary>
    public static class Tun2Socks
    {
        private static readonly object _lock = new();
        private static TcpClient? _link;
        private static long _txPackets, _txBytes, _rxPackets, _rxBytes;

        public static bool IsRunning { get { lock (_lock) return _link?.Connected == true; } }

        public static void Start(int fd, string host, int port, int mtu)
        {
            Stop();
            Interlocked.Exchange(ref _txPackets, 0); Interlocked.Exchange(ref _txBytes, 0);
            Interlocked.Exchange(ref _rxPackets, 0); Interlocked.Exchange(ref _rxBytes, 0);
            var c = new TcpClient { ReceiveTimeout = 2000, SendTimeout = 2000 };
            try
            {
                if (!c.ConnectAsync(host, port).Wait(2000)) throw new TimeoutException("connect");
                var s = c.GetStream();
                var hello = new byte[] { 0x05, 0x01, 0x00 };
                s.Write(hello);
                Interlocked.Increment(ref _rxPackets); Interlocked.Add(ref _rxBytes, hello.Length);
                var reply = new byte[2];
                int n = 0, r;
                while (n < 2 && (r = s.Read(reply, n, 2 - n)) > 0) n += r;
                Interlocked.Increment(ref _txPackets); Interlocked.Add(ref _txBytes, n);
                if (n < 2 || reply[0] != 0x05 || reply[1] != 0x00) throw new IOException("not a SOCKS5 no-auth server");
                lock (_lock) _link = c;
            }
            catch (Exception e)
            {
                c.Dispose();
                Android.Util.Log.Warn("LWCollector", $"tun2socks fd={fd} mtu={mtu} → {host}:{port}: {e.GetBaseException().Message}");
            }
        }

        public static void Stop()
        {
            lock (_lock) { _link?.Dispose(); _link = null; }
        }

        /// <summary>(txPackets, txBytes, rxPackets, rxBytes).</summary>
        public static (ulong, ulong, ulong, ulong) Stats() =>
            ((ulong)Interlocked.Read(ref _txPackets), (ulong)Interlocked.Read(ref _txBytes),
             (ulong)Interlocked.Read(ref _rxPackets), (ulong)Interlocked.Read(ref _rxBytes));
    }
}
