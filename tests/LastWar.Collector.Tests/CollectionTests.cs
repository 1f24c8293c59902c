// Collection: SOCKS5 relay (CONNECT with the s2c tap, UDP ASSOCIATE), SFS2X framing, the collector engine and the VPN service's start paths.
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Android.Content;
using Android.Runtime;
using LastWar.Collector.Collector;
using LastWar.Collector.Lists;
using LastWar.Collector.Services;
using LastWar.Collector.Sfs;
using LastWar.Collector.Socks;
using Xunit;

namespace LastWar.Collector.Tests;

public sealed class CollectionTests : IDisposable
{
    public CollectionTests() => Reset();
    public void Dispose() => Reset();

    static void Reset()
    {
        CollectorEngine.DumpDir = null;
        foreach (var k in Enum.GetValues<MapKind>()) if (k != MapKind.Relic) MapList.ClearKind(k);
    }

    // ── encoders mirroring what SfsReader, Sfs2xFramer and Pb read ──

    // SFSObject: string 8, int 4, long 5, double 7, byte[] 10 (bytes), object[] 17 (tagged elements), dictionary 18.
    static void Val(MemoryStream m, object v)
    {
        switch (v)
        {
            case string s: { var b = Encoding.UTF8.GetBytes(s); m.WriteByte(8); U16(m, b.Length); m.Write(b); break; }
            case int i: m.WriteByte(4); Be(m, i, 4); break;
            case long l: m.WriteByte(5); Be(m, l, 8); break;
            case double d: m.WriteByte(7); Be(m, BitConverter.DoubleToInt64Bits(d), 8); break;
            case byte[] b: m.WriteByte(10); Be(m, b.Length, 4); m.Write(b); break;
            case object[] a: m.WriteByte(17); U16(m, a.Length); foreach (var x in a) Val(m, x); break;
            case Dictionary<string, object> d:
                m.WriteByte(18); U16(m, d.Count);
                foreach (var (k, x) in d) { var kb = Encoding.UTF8.GetBytes(k); U16(m, kb.Length); m.Write(kb); Val(m, x); }
                break;
        }
    }
    static void U16(MemoryStream m, int n) => Be(m, n, 2);
    static void Be(MemoryStream m, long v, int n) { for (int i = n - 1; i >= 0; i--) m.WriteByte((byte)(v >> (8 * i))); }

    // A server message: {"a":12,"p":{"c":cmd,"r":-1,"p":payload}}.
    static byte[] Msg(string cmd, Dictionary<string, object> payload)
    {
        var m = new MemoryStream();
        Val(m, new Dictionary<string, object> { ["a"] = 12, ["p"] = new Dictionary<string, object> { ["c"] = cmd, ["r"] = -1, ["p"] = payload } });
        return m.ToArray();
    }

    // Binary frame: flag, 2-byte length, and for zstd the 4-byte original size before the body.
    static byte[] Frame(byte[] body, bool zstd = false, byte extra = 0)
    {
        var m = new MemoryStream();
        var wire = zstd ? new ZstdSharp.Compressor().Wrap(body).ToArray() : body;
        m.WriteByte((byte)(0x80 | (zstd ? 0x20 : 0) | extra));
        U16(m, wire.Length);
        if (zstd) Be(m, body.Length, 4);
        m.Write(wire);
        return m.ToArray();
    }

    // Protobuf: long → varint field, string → text field, byte[] → nested message.
    static byte[] Pb(params (int f, object v)[] fields)
    {
        var m = new MemoryStream();
        void Var(ulong x) { while (x >= 0x80) { m.WriteByte((byte)(x | 0x80)); x >>= 7; } m.WriteByte((byte)x); }
        foreach (var (f, v) in fields)
        {
            if (v is long l) { Var((ulong)f << 3); Var((ulong)l); continue; }
            var b = v as byte[] ?? Encoding.UTF8.GetBytes((string)v);
            Var((ulong)f << 3 | 2); Var((ulong)b.Length); m.Write(b);
        }
        return m.ToArray();
    }

    static byte[] Block(params byte[][] points) => Msg("world.get.block", new Dictionary<string, object>
    {
        ["serverPointArr"] = new object[] { new Dictionary<string, object> { ["points"] = points.Cast<object>().ToArray() } },
    });

    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    // SOCKS5 no-auth greeting plus a request for 127.0.0.1:port, as tun2socks sends them; returns the reply.
    static async Task<byte[]> Socks(NetworkStream s, byte cmd, int port)
    {
        await s.WriteAsync(new byte[] { 5, 1, 0 });
        Assert.Equal(new byte[] { 5, 0 }, await Read(s, 2));
        await s.WriteAsync(new byte[] { 5, cmd, 0, 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port });
        var r = await Read(s, 10);
        Assert.Equal(0, r[1]);
        return r;
    }

    static async Task<byte[]> Read(NetworkStream s, int n)
    {
        var b = new byte[n];
        using var cts = new CancellationTokenSource(3000);
        await s.ReadExactlyAsync(b, cts.Token);
        return b;
    }

    static async Task WaitFor(Func<bool> cond)
    {
        for (int i = 0; i < 60 && !cond(); i++) await Task.Delay(50);
        Assert.True(cond());
    }

    // ── end to end ──

    [Fact]
    public async Task GameStreamThroughRelay_ReachesClientUnchanged_AndFillsMapLists()
    {
        long shieldEnd = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
        var plain = Frame(Block(
            Pb((1, 771201L), (2, 17L), (10, Pb((2, 6000031L), (3, 99L)))),                       // mission lv 3 at 201:771
            Pb((1, 772202L), (2, 29L), (10, Pb((2, 60303L), (3, 99L)))),                          // ghost, drone parts
            Pb((1, 773203L), (2, 6L), (3, Pb((11, shieldEnd), (14, "Bob"), (15, "ABC")))),        // shield of [ABC]Bob
            Pb((1, 774204L), (2, 7L), (6, Pb((1, 210L))))));                                      // free gold field lv 10
        var zstd = Frame(Msg("push.world.march.new", new Dictionary<string, object>
        {
            ["marches"] = new object[] { new Dictionary<string, object> { ["monsterId"] = 1031010, ["targetPos"] = 776206L, ["ownerName"] = "Zed" } },
        }), zstd: true);
        var stream = Cat(plain, zstd);
        var dump = Directory.CreateTempSubdirectory("lwdump").FullName;
        CollectorEngine.DumpDir = dump;
        long before = CollectorEngine.TotalFrames;

        var game = new TcpListener(IPAddress.Loopback, 0);
        game.Start();
        var server = Task.Run(async () =>
        {
            using var c = await game.AcceptTcpClientAsync();
            var s = c.GetStream();
            // Cuts inside the first header, inside the zstd header and inside the zstd body.
            int[] cuts = { 0, 2, plain.Length + 4, plain.Length + 12, stream.Length };
            for (int i = 0; i + 1 < cuts.Length; i++)
            {
                await s.WriteAsync(stream.AsMemory(cuts[i], cuts[i + 1] - cuts[i]));
                await s.FlushAsync();
                await Task.Delay(40);
            }
        });
        int relayPort = FreePort();
        var relay = new SocksRelay(relayPort, _ => true);
        relay.Start();
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, relayPort);
            var cs = client.GetStream();
            await Socks(cs, 1, ((IPEndPoint)game.LocalEndpoint).Port);
            var got = new MemoryStream();
            using var cts = new CancellationTokenSource(3000);
            await cs.CopyToAsync(got, cts.Token);
            await server;

            Assert.Equal(stream, got.ToArray());
            await WaitFor(() => CollectorEngine.TotalFrames - before >= 2 && MapList.Count(MapKind.Zombie) == 1);
            Assert.Equal(2, CollectorEngine.TotalFrames - before);
            var mission = Assert.Single(MapList.Snapshot(MapKind.Mission));
            Assert.Equal((201, 771, 3), (mission.X, mission.Y, mission.Level));
            Assert.Equal("드론부품", Assert.Single(MapList.Snapshot(MapKind.Ghost)).Info);
            var shield = Assert.Single(MapList.Snapshot(MapKind.Shield));
            Assert.Equal(("[ABC]Bob", shieldEnd * 1000), (shield.Info, shield.EndMs));
            var res = Assert.Single(MapList.Snapshot(MapKind.Resource));
            Assert.Equal((204, 774, 10, "금"), (res.X, res.Y, res.Level, res.Info));
            var zombie = Assert.Single(MapList.Snapshot(MapKind.Zombie));
            Assert.Equal((206, 776, 50), (zombie.X, zombie.Y, zombie.Level));
            // One dump per command, holding that command's latest payload as indented JSON.
            Assert.Contains("\n  \"serverPointArr\":", File.ReadAllText(Path.Combine(dump, "world.get.block.json")));
            Assert.Contains("\"ownerName\":\"Zed\"", File.ReadAllText(Path.Combine(dump, "push.world.march.new.json")));
        }
        finally { relay.Stop(); game.Stop(); Directory.Delete(dump, true); }
    }

    [Fact]
    public void Emit_CountsEveryFrame_ButSkipsEncryptedAndDropsUndecodable()
    {
        long before = CollectorEngine.TotalFrames;
        var hidden = Block(Pb((1, 771302L), (2, 17L), (10, Pb((2, 6000051L)))));
        var seen = Block(Pb((1, 771301L), (2, 17L), (10, Pb((2, 6000041L)))));
        var feed = new Sfs2xStreamDecoder(CollectorEngine.Emit);
        var bytes = Cat(Frame(hidden, extra: 0x40), Frame(new byte[] { 18, 0, 1, 0, 1, (byte)'k', 19 }), Frame(seen));
        feed.Feed(bytes, bytes.Length);
        Assert.Equal(3, CollectorEngine.TotalFrames - before);
        // Only the last frame reached the lists: the encrypted one was skipped, the bad tag 19 dropped.
        Assert.Equal(4, Assert.Single(MapList.Snapshot(MapKind.Mission)).Level);
    }

    [Theory]
    [InlineData("ar-SA")]
    [InlineData("de-DE")]
    public void Dump_IsJson_InCommaDecimalCultures(string culture)
    {
        var dump = Directory.CreateTempSubdirectory("lwdump").FullName;
        var was = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try
        {
            CollectorEngine.DumpDir = dump;
            var f = Frame(Msg("push.test.double", new Dictionary<string, object> { ["y"] = 2.5 }));
            new Sfs2xStreamDecoder(CollectorEngine.Emit).Feed(f, f.Length);
            using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(dump, "push.test.double.json")));
            Assert.Equal(2.5, json.RootElement.GetProperty("y").GetDouble());
        }
        finally { CultureInfo.CurrentCulture = was; Directory.Delete(dump, true); }
    }

    [Fact]
    public async Task UdpAssociate_RelaysDatagramToServerAndBack()
    {
        using var echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int echoPort = ((IPEndPoint)echo.Client.LocalEndPoint!).Port;
        var echoing = Task.Run(async () =>
        {
            var r = await echo.ReceiveAsync();
            await echo.SendAsync(r.Buffer.Reverse().ToArray(), r.RemoteEndPoint);
        });
        int port = FreePort();
        var relay = new SocksRelay(port, _ => true);
        relay.Start();
        try
        {
            using var ctl = new TcpClient();
            await ctl.ConnectAsync(IPAddress.Loopback, port);
            var rep = await Socks(ctl.GetStream(), 3, 0);
            int udpPort = rep[8] << 8 | rep[9];
            using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var hdr = new byte[] { 0, 0, 0, 1, 127, 0, 0, 1, (byte)(echoPort >> 8), (byte)echoPort };
            await u.SendAsync(Cat(hdr, "ping"u8.ToArray()), new IPEndPoint(IPAddress.Loopback, udpPort));
            using var cts = new CancellationTokenSource(3000);
            var back = (await u.ReceiveAsync(cts.Token)).Buffer;
            // The reply is wrapped with a header naming the destination it came from.
            Assert.Equal(Cat(hdr, "gnip"u8.ToArray()), back);
            await echoing;
        }
        finally { relay.Stop(); }
    }

    // ── framing rules ──

    [Theory]
    [InlineData("80 00", FrameStatus.Incomplete)]                    // shorter than the 3-byte header
    [InlineData("88 00 00", FrameStatus.Incomplete)]                 // 4-byte length cut off
    [InlineData("80 00 03 01 02", FrameStatus.Incomplete)]           // body cut off
    [InlineData("A0 00 02 00 00 00", FrameStatus.Incomplete)]        // zstd original size cut off
    [InlineData("40 00 01 01", FrameStatus.Desync)]                  // no binary bit
    [InlineData("80 00 00 01", FrameStatus.Desync)]                  // zero length
    [InlineData("88 80 00 00 01 01", FrameStatus.Desync)]            // negative 4-byte length
    [InlineData("A0 00 01 FF FF FF FF 01", FrameStatus.Desync)]      // negative original size
    [InlineData("88 00 00 00 02 07 08", FrameStatus.Ok)]
    public void Framer_HeaderRules(string hex, FrameStatus want)
    {
        var d = Convert.FromHexString(hex.Replace(" ", ""));
        Assert.Equal(want, Sfs2xFramer.TryParseOne(d, 0, out var f));
        if (want != FrameStatus.Ok) return;
        Assert.Equal(new byte[] { 7, 8 }, f.Raw);
        Assert.Equal(d.Length, f.NextOffset);
    }

    [Fact]
    public void StreamDecoder_KeepsPartialTail_AndSkipsDesyncBytes()
    {
        var got = new List<byte[]>();
        var dec = new Sfs2xStreamDecoder(f => got.Add(f.Body()));
        var a = Frame(new byte[] { 1, 2, 3 });
        var b = Frame(Encoding.UTF8.GetBytes("zstd body zstd body"), zstd: true);
        var all = Cat(a, new byte[] { 0x05 }, b);
        // Split inside b's header, then inside its body.
        foreach (var (o, n) in new[] { (0, a.Length + 3), (a.Length + 3, 6), (a.Length + 9, all.Length - a.Length - 9) })
            dec.Feed(all[o..(o + n)], n);
        Assert.False(dec.Dead);
        Assert.Equal(new[] { "010203", Convert.ToHexString(Encoding.UTF8.GetBytes("zstd body zstd body")) }, got.Select(Convert.ToHexString));
    }

    [Fact]
    public void StreamDecoder_NonBinaryFirstByte_MarksStreamDead()
    {
        int n = 0;
        var dec = new Sfs2xStreamDecoder(_ => n++);
        var http = "GET / HTTP/1.1\r\n"u8.ToArray();
        dec.Feed(http, http.Length);
        var f = Frame(new byte[] { 1 });
        dec.Feed(f, f.Length);
        Assert.True(dec.Dead);
        Assert.Equal(0, n);
    }

    // ── VPN service ──

    [Fact]
    public void VpnService_StopIntent_TearsDown()
    {
        TestDevice.Install();
        int port = FreePort();
        var relay = new SocksRelay(port, _ => true);
        relay.Start();
        try
        {
            // What a running collector holds: the bridge linked to the relay, the shared state up.
            Tun2Socks.Start(3, "127.0.0.1", port, 1500);
            Assert.True(Tun2Socks.IsRunning);
            LwVpnService.Running = true;
            LwVpnService.Health = CollectHealth.Collecting;
            Device.StartService(new Intent(Device.App, typeof(LwVpnService)).SetAction("STOP"));
            Assert.Null(Device.RunningService(typeof(LwVpnService)));
            Assert.False(LwVpnService.Running);
            Assert.Equal(CollectHealth.Starting, LwVpnService.Health);
            Assert.False(Tun2Socks.IsRunning);
        }
        finally { Tun2Socks.Stop(); relay.Stop(); }
    }

    [Fact]
    public void VpnService_StartWhileIntegrityBlocks_StopsWithoutRelay()
    {
        TestDevice.Install();
        Device.VpnConsented = true;
        Device.StartService(new Intent(Device.App, typeof(LwVpnService)));
        Device.Settle();
        Assert.True(Security.Integrity.Blocked);
        Assert.Null(Device.RunningService(typeof(LwVpnService)));
        Assert.False(LwVpnService.Running);
        Assert.False(Tun2Socks.IsRunning);
        Assert.Contains(Alarms.EventFeed.Snapshot(), e => e.Text.StartsWith("무결성 차단"));
        // Nothing listens on the relay's port 10808.
        using var probe = new TcpClient();
        Assert.ThrowsAny<SocketException>(() => probe.Connect(IPAddress.Loopback, 10808));
    }
}
