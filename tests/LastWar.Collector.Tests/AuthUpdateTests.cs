// Sign-in, uploads with the token, the integrity block, and the in-app update, against local HTTP listeners.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Android.Content;
using Android.Runtime;
using LastWar.Collector.Api;
using LastWar.Collector.Security;
using Xunit;

namespace LastWar.Collector.Tests;

public class AuthUpdateTests
{
    /// <summary>A local HTTP service: each request is recorded and answered by the test's handler.</summary>
    sealed class Fake : IDisposable
    {
        readonly HttpListener _l = new();
        public readonly ConcurrentQueue<(string Path, string? Auth, string Body)> Requests = new();
        public readonly string Base;
        public Fake(Func<string, string, (int Status, string Body)> handle)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _l.Prefixes.Add(Base + "/");
            _l.Start();
            _ = Task.Run(async () =>
            {
                while (_l.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await _l.GetContextAsync(); } catch { return; }
                    var body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    var path = c.Request.Url!.AbsolutePath;
                    Requests.Enqueue((path, c.Request.Headers["Authorization"], body));
                    var (status, reply) = handle(path, body);
                    var bytes = Encoding.Latin1.GetBytes(reply);
                    c.Response.StatusCode = status;
                    c.Response.ContentLength64 = bytes.Length;
                    c.Response.OutputStream.Write(bytes);
                    c.Response.Close();
                }
            });
        }
        public void Dispose() => _l.Close();
    }

    static bool Until(Func<bool> cond, int ms = 5000)
    {
        var end = Environment.TickCount64 + ms;
        while (!cond() && Environment.TickCount64 < end) Thread.Sleep(20);
        return cond();
    }

    /// <summary>A sign-in service that answers "pending" twice, then the token (or always "expired").</summary>
    static Fake SignIn(bool expire, bool dev = false)
    {
        int polls = 0;
        return new Fake((path, _) => path switch
        {
            "/auth/device/code" => (200, """{"device_code":"dc1","user_code":"AB12CD34","expires_in":60,"interval":0.05}"""),
            "/auth/device/token" when expire => (400, """{"error":"expired_token"}"""),
            "/auth/device/token" when ++polls < 3 => (400, """{"error":"authorization_pending"}"""),
            "/auth/device/token" => (200, $$"""{"access_token":"tok-1","expires_in":3600,"dev":{{(dev ? "true" : "false")}}}"""),
            _ => (404, ""),
        });
    }

    [Fact]
    public async Task SignIn_Approved_SavesToken_ShowsMinutes_AndDevRight()
    {
        TestDevice.Install();
        using var svc = SignIn(expire: false, dev: true);
        string? code = null, url = null;
        int rc = await Auth.RunAsync(svc.Base, "https://web.example", "en", (c, u) => (code, url) = (c, u));
        Assert.Equal(0, rc);
        Assert.Equal("AB12CD34", code);
        Assert.Equal("https://web.example/en/device?code=AB12CD34", url);
        Assert.Equal("tok-1", Auth.LoadToken()!.AccessToken);
        Assert.InRange(Auth.MinutesLeft()!.Value, 58, 60);
        Assert.True(Dev.IsDev);
    }

    [Fact]
    public async Task SignIn_Expired_FailsWithoutToken()
    {
        TestDevice.Install();
        Dev.Restore();
        using var svc = SignIn(expire: true);
        Assert.Equal(Auth.FailExpired, await Auth.RunAsync(svc.Base, "https://web.example", "ko", (_, _) => { }));
        Assert.Null(Auth.LoadToken());
        Assert.Null(Auth.MinutesLeft());
        Assert.False(Dev.IsDev);
    }

    static Dictionary<string, object> HeroRanking(int server, long src) => new()
    {
        ["serverId"] = (long)server, ["type"] = 13L,
        ["serverRanking"] = new List<object> { new Dictionary<string, object> { ["name"] = "Ann", ["heroPower"] = 900L, ["uid"] = "u1", ["srcServer"] = src } },
    };

    // Behind the integrity check: the ranking handler that Push.Handle calls once the APK is the official one.
    static void OnRank(Dictionary<string, object> payload) =>
        typeof(Push).GetMethod("OnRankPayload", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { payload });

    [Fact]
    public async Task Push_UploadsWithToken_Cooldown_CrossServer_403NotRetried_5xxRetried()
    {
        TestDevice.Install();
        using (var signIn = SignIn(expire: false)) Assert.Equal(0, await Auth.RunAsync(signIn.Base, "https://web.example", "en", (_, _) => { }));
        var answers = new ConcurrentQueue<int>(new[] { 200, 403, 503, 200 });
        using var api = new Fake((_, _) => (answers.TryDequeue(out var s) ? s : 200, "{}"));
        Push.ConfigureLive(api.Base, 10);

        OnRank(HeroRanking(901, 901));
        Assert.True(Until(() => api.Requests.Count == 1));
        var (path, auth, body) = api.Requests.Single();
        Assert.Equal("/api/snapshots/hero-power", path);
        Assert.Equal("Bearer tok-1", auth);
        Assert.Contains("\"serverNo\":901", body);

        OnRank(HeroRanking(901, 901));   // within the cooldown
        OnRank(HeroRanking(902, 17));    // a cross-server view
        OnRank(HeroRanking(903, 903));   // answered 403: not retried
        Assert.True(Until(() => api.Requests.Count == 2));
        OnRank(HeroRanking(904, 904));   // answered 503, then 200
        Assert.True(Until(() => api.Requests.Count == 4));
        Assert.Equal(new[] { "/api/snapshots/hero-power" }, api.Requests.Select(r => r.Path).Distinct());
        Thread.Sleep(300);
        Assert.Equal(4, api.Requests.Count);

        // on this device the APK is not the official one: Handle sends nothing
        Integrity.Init(Device.App);
        Assert.True(Integrity.Blocked);
        Push.Handle("rank.get", HeroRanking(905, 905));
        Thread.Sleep(300);
        Assert.Equal(4, api.Requests.Count);
    }

    static void Call(string method, params object[] args) =>
        typeof(Push).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    static Dictionary<string, object> D(params (string K, object V)[] kv) => kv.ToDictionary(x => x.K, x => x.V);

    [Fact]
    public async Task Push_KillsPlayerChampionThrone_PostWithToken_SelfProfileOnlyUpdatesDev()
    {
        TestDevice.Install();
        using (var signIn = SignIn(expire: false)) Assert.Equal(0, await Auth.RunAsync(signIn.Base, "https://web.example", "en", (_, _) => { }));
        using var api = new Fake((_, _) => (200, "{}"));
        Push.ConfigureLive(api.Base, 10);
        int changed = 0;
        Action onChange = () => changed++;
        Dev.Changed += onChange;
        try
        {
            // type 7 is no power ranking, but its rows carry kills
            OnRank(D(("serverId", 920L), ("type", 7L), ("serverRanking", new List<object> { D(("name", "K"), ("armyKill", 55L), ("uid", "k1")) })));
            Call("OnUserInfo", D(("uid", "p9"), ("name", "Bo"), ("serverId", 920L)));
            Call("OnUserInfo", D(("uid", "me"), ("name", "Me"), ("serverId", 920L), ("abbr", "ABC"), ("powerDetail", 1L)));
            Call("OnChampionActivity", D(("tableId", 77L), ("stageId", 2L), ("serverList", new List<object> { 920L, 921L }), ("beginTime", 100L)));
            Call("OnChampionGroup", D(("self", D(("uid", "a"), ("rank", 1L))), ("rank", new List<object> { D(("uid", "b"), ("rank", 2L)) })));
            typeof(Push).GetField("_throneSched", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null,
                D(("cfgId", 5L), ("curRound", 1L), ("initServerGroup", D(("group", D(("a", new List<object> { 920L }), ("b", new List<object> { 921L })))))));
            typeof(Push).GetField("_throneRound", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null,
                D(("serverKing", D(("920", D(("uid", "king"), ("name", "Rex")))))));
            Call("TrySaveThrone");

            Assert.True(Until(() => api.Requests.Count == 5));
            Assert.Equal(new[] { "/api/champion/activity", "/api/champion/group", "/api/report/player", "/api/snapshots/army-kill", "/api/throne/schedule" },
                api.Requests.Select(r => r.Path).OrderBy(p => p, StringComparer.Ordinal));
            Assert.All(api.Requests, r => Assert.Equal("Bearer tok-1", r.Auth));
            Assert.Contains("\"tableId\":77", api.Requests.Single(r => r.Path == "/api/champion/group").Body);
            Assert.Contains("\"name\":\"Rex\"", api.Requests.Single(r => r.Path == "/api/throne/schedule").Body);
            Assert.Equal(Loc.T("myChar") + ": [ABC] Me · #920", Dev.ProfileLine());
            Assert.Equal(1, changed);
        }
        finally { Dev.Changed -= onChange; }
    }

    [Fact]
    public async Task Update_CheckNewerOlderUnreachable_DownloadProgress_InstallOpensConfirmation()
    {
        TestDevice.Install();
        var apk = new byte[300_000];
        new Random(1).NextBytes(apk);
        long feedVersion = 2;
        Fake? feed = null;
        feed = new Fake((path, _) => path == "/app/latest.json"
            ? (200, $$"""{"versionCode":{{feedVersion}},"versionName":"1.1","notes":"n","apkUrl":"{{feed!.Base}}/app/a.apk"}""")
            : (200, Encoding.Latin1.GetString(apk)));
        using var _ = feed;
        Updater.FeedUrl = feed.Base + "/app/latest.json";

        var info = await Updater.CheckAsync(Device.App);
        Assert.Equal(2, info!.VersionCode);
        feedVersion = 1;   // the installed version
        Assert.Null(await Updater.CheckAsync(Device.App));
        Updater.FeedUrl = "http://127.0.0.1:1/app/latest.json";
        Assert.Null(await Updater.CheckAsync(Device.App));

        var progress = new List<int>();
        var file = await Updater.DownloadAsync(Device.App, info.ApkUrl, progress.Add);
        Assert.Equal(100, progress.Last());
        Assert.Equal(progress.OrderBy(p => p), progress);
        Assert.Null(await Updater.DownloadAsync(Device.App, "http://127.0.0.1:1/a.apk", _ => { }));

        Updater.InstallApk(Device.App, file!);
        Device.Settle();
        var confirm = Device.SystemScreens.Last();
        Assert.Equal(Android.Content.PM.PackageInstaller.ActionConfirmInstall, confirm.Action);
        Assert.Equal(apk, File.ReadAllBytes(Path.Combine(confirm.Data!.ToString()["file://".Length..], "update.apk")));
    }
}
