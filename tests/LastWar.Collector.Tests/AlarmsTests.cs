// Alerts (treasure, gift, shield → notification, live log, sound), relic spots from the shipped asset, the alert settings screen and the list clear dialog.
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Media;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using LastWar.Collector.Alarms;
using LastWar.Collector.Lists;
using Xunit;

namespace LastWar.Collector.Tests;

public sealed class AlarmsTests
{
    const string DefaultSound = "content://settings/system/notification_sound";
    static int _seq;   // fresh treasure points: the engine mutes a point it has already alerted
    readonly Context _ctx = Device.App;

    // a fresh install (default settings: every type on, vibrate on, default sound, volume 80)
    public AlarmsTests()
    {
        TestDevice.Install();
        AlarmSound.Init(_ctx);
        Notifier.Init(_ctx);
    }

    // ── protobuf points as the engine's Pb reads them ──
    static byte[] V(long v)
    {
        var l = new List<byte>();
        do { byte b = (byte)(v & 0x7F); v >>= 7; l.Add(v != 0 ? (byte)(b | 0x80) : b); } while (v != 0);
        return l.ToArray();
    }
    static byte[] F(int field, long v) => [.. V(field << 3), .. V(v)];
    static byte[] F(int field, byte[] sub) => [.. V(field << 3 | 2), .. V(sub.Length), .. sub];
    static string Point(long id, long type, byte[]? sub11 = null) =>
        Convert.ToBase64String([.. F(1, id), .. F(2, type), .. (sub11 == null ? [] : F(11, sub11))]);

    static Dictionary<string, object?> D(params (string K, object? V)[] kv) => kv.ToDictionary(p => p.K, p => p.V);
    static List<EventFeed.Entry> Alarms() => EventFeed.Snapshot().Where(e => e.Kind == EventFeed.Kind.Alarm).ToList();

    [Theory]
    [InlineData(true, true, null)]
    [InlineData(true, false, "content://media/internal/audio/media/7")]
    [InlineData(false, true, null)]
    public void TreasurePush_NotifiesLogsAndSoundsPerTypeSettings(bool on, bool vib, string? sound)
    {
        AlarmPrefs.SetEnabled(AlarmType.Treasure, on);
        AlarmPrefs.SetVibrate(AlarmType.Treasure, vib);
        AlarmPrefs.SetSound(AlarmType.Treasure, sound);
        int x = Interlocked.Increment(ref _seq);
        long id = 456_000 + x, end = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        var push = D(("sid", (long)AlarmEngine.MyServer), ("points", new List<object?> { Point(id, 21, [.. F(3, 25194), .. F(13, end)]) }));
        int before = Alarms().Count;

        AlarmEngine.Handle("push.world.point.update", push);
        AlarmEngine.Handle("push.world.point.update", push);   // the same point again stays quiet

        if (!on)
        {
            Assert.Equal(before, Alarms().Count);
            Assert.Empty(Device.Sounds);
            Assert.Equal(0, Device.Vibrations);
            return;
        }
        Assert.Equal(before + 1, Alarms().Count);
        Assert.Contains($"좌표 ({x}, 456) · 강화석 · 종료", EventFeed.Snapshot()[0].Text);
        Assert.Equal((sound ?? DefaultSound, 0.8f), Assert.Single(Device.Sounds));
        Assert.Equal(vib ? 1 : 0, Device.Vibrations);
        Assert.True(Device.Notifications.ContainsKey(100000 + (int)(id % 50000)));
    }

    [Fact]
    public void TreasurePush_OtherTypesLowCfgAndRemovalsRaiseNothing()
    {
        int x = Interlocked.Increment(ref _seq);
        long sid = AlarmEngine.MyServer;
        int before = Alarms().Count;
        AlarmEngine.Handle("push.world.point.update", D(("sid", sid), ("points", new List<object?> { Point(457_000 + x, 17, F(3, 25194)) })));
        AlarmEngine.Handle("push.world.point.update", D(("sid", sid), ("points", new List<object?> { Point(458_000 + x, 21, F(3, 1234)) })));
        AlarmEngine.Handle("push.world.point.update", D(("sid", sid), ("type", "remove"), ("points", new List<object?> { Point(459_000 + x, 21, F(3, 25194)) })));
        Assert.Equal(before, Alarms().Count);
        Assert.Empty(Device.Sounds);
    }

    [Theory]
    [InlineData("[LW1] Kim", true)]
    [InlineData("[OTH] Lee", false)]
    [InlineData("[lw1] Park", false)]
    public void LuckyGift_AlertsOnlyForOwnAlliance(string para0, bool alerts)
    {
        AlarmEngine.Handle("get.new.user.info", D(("powerDetail", "1"), ("uid", "u1"), ("abbr", "LW1")));
        int before = Alarms().Count;

        AlarmEngine.Handle("push.all.notice", D(("id", "20001"), ("params", D(("para0", para0)))));
        AlarmEngine.Handle("push.all.notice", D(("id", "20013"), ("params", D(("para0", "[LW1] Excluded")))));

        Assert.Equal(before + (alerts ? 1 : 0), Alarms().Count);
        if (alerts)
        {
            Assert.Equal("🎁 행운의 선물 — " + para0, EventFeed.Snapshot()[0].Text);
            Assert.Equal(DefaultSound, Assert.Single(Device.Sounds).Uri);
        }
        else Assert.Empty(Device.Sounds);
    }

    static void ShieldTick() =>
        typeof(AlarmEngine).GetMethod("ShieldTick", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

    [Fact]
    public void ShieldExpiry_AlertsOncePerThreshold_AndNotWhenOff()
    {
        long exp = DateTimeOffset.UtcNow.AddMinutes(4.5).ToUnixTimeMilliseconds();
        AlarmEngine.Handle("shield.info", D(("shieldInfo", D(("expireTime", exp)))));
        Assert.Equal("실드 만료까지 약 4분", EventFeed.Snapshot()[0].Text);

        ShieldTick();
        ShieldTick();   // 10 and 5 are marked together: one alert
        var a = Assert.Single(Alarms(), e => e.Text.StartsWith("🛡️ 실드 만료 임박 — 약 4분 남음"));
        Assert.Single(Device.Sounds);
        Assert.True(Device.Notifications.ContainsKey(300_002));

        AlarmPrefs.SetEnabled(AlarmType.Shield, false);
        AlarmEngine.Handle("shield.info", D(("shieldInfo", D(("expireTime", exp + 1)))));   // new expiry resets the thresholds
        ShieldTick();
        Assert.Single(Alarms(), e => e.Text.StartsWith("🛡️"));
        Assert.Single(Device.Sounds);
    }

    [Fact]
    public void Relics_FromShippedAsset_InViewBox_RemovedStaysRemovedAfterRestart()
    {
        // a new start: the in-memory lists are gone, Init reads the asset and the saved skips again
        static void Restart()
        {
            typeof(MapList).GetField("_prefs", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            ((HashSet<string>)typeof(MapList).GetField("_removed", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
            ((System.Collections.IList)typeof(MapList).GetField("_relics", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        }
        Restart();
        MapList.Init(_ctx);
        MapList.ClearKind(MapKind.Relic);
        // a viewed block around (497..505, 497..503): relics (498,503) (505,497) (500,500) from the asset
        MapList.Handle("world.get.block", new Dictionary<string, object>
        {
            ["serverPointArr"] = new List<object> { new Dictionary<string, object> { ["serverId"] = 1L, ["points"] = new List<object> { Point(497_497, 1), Point(503_505, 1) } } }
        });
        static string Spots() => string.Join(" ", MapList.Snapshot(MapKind.Relic).Select(r => $"{r.X}:{r.Y}:{r.Level}"));
        Assert.Equal("498:503:2 505:497:3 500:500:4", Spots());

        MapList.Remove(MapList.Snapshot(MapKind.Relic).Single(r => r.X == 505));
        Device.Install(Device.DataDir, Device.AppDir, Device.AppAssembly!);
        Restart();
        MapList.Init(_ctx);
        Assert.Equal("498:503:2 500:500:4", Spots());
        MapList.ClearKind(MapKind.Relic);
    }

    // ── screens ──
    static Activity Launch<T>() where T : Activity { var a = Device.Launch(typeof(T)); Device.Settle(); return a; }
    static IEnumerable<T> Views<T>(Activity a) where T : View => a.ContentView!.Walk().OfType<T>();
    static TextView ByText(Activity a, string text) => Views<TextView>(a).First(v => v.Text == text);

    [Fact]
    public void SettingsScreen_SavesWhatItChanges()
    {
        AlarmPrefs.SetOverlayAlpha(90); AlarmPrefs.SetOverlayLocked(false); AlarmPrefs.SetRouteAllApps(false);
        var a = Launch<AlarmSettingsActivity>();

        var alarms = Views<Switch>(a).Where(s => s.Text == Loc.T("asAlarm")).ToList();
        var vibs = Views<Switch>(a).Where(s => s.Text == Loc.T("asVib")).ToList();
        Assert.Equal(3, alarms.Count);
        alarms[1].PerformClick();
        vibs[2].PerformClick();
        ((Switch)ByText(a, Loc.T("ovLock"))).PerformClick();
        ((Switch)ByText(a, Loc.T("rtAll"))).PerformClick();
        var seeks = Views<SeekBar>(a).ToList();   // volume, opacity, width, height
        seeks[0].SetProgressFromUser(35);
        seeks[1].SetProgressFromUser(50);
        seeks[2].SetProgressFromUser(10);
        seeks[3].SetProgressFromUser(130);

        Assert.False(AlarmPrefs.Enabled(AlarmType.Gift));
        Assert.True(AlarmPrefs.Enabled(AlarmType.Treasure));
        Assert.False(AlarmPrefs.Vibrate(AlarmType.Shield));
        Assert.True(AlarmPrefs.OverlayLocked);
        Assert.True(AlarmPrefs.RouteAllApps);
        Assert.Equal((35, 80, 70, 180), (AlarmPrefs.Volume, AlarmPrefs.OverlayAlpha, AlarmPrefs.OverlayScale, AlarmPrefs.OverlayHeight));
        Assert.NotNull(ByText(a, Loc.F("asVolFmt", 35)));
        Assert.NotNull(ByText(a, Loc.T("ovOpacity") + " 80%"));

        // test plays the type's sound at the saved volume
        Views<TextView>(a).Where(v => v.Text == Loc.T("asTest")).First().PerformClick();
        Assert.Equal((DefaultSound, 0.35f), Assert.Single(Device.Sounds));
    }

    [Fact]
    public void SettingsScreen_PickedSoundIsSaved_DefaultPickClearsIt()
    {
        var a = Launch<AlarmSettingsActivity>();
        var picks = Views<TextView>(a).Where(v => v.Text == Loc.T("asPick")).ToList();

        picks[0].PerformClick();
        var i = Device.SystemScreens.Last();
        Assert.Equal(RingtoneManager.ActionRingtonePicker, i.Action);
        AnswerPicker("content://media/internal/audio/media/12");
        Assert.Equal("content://media/internal/audio/media/12", AlarmPrefs.Sound(AlarmType.Treasure));
        Assert.Equal(Loc.T("asSaved"), Device.Toasts.Last());
        Assert.NotNull(ByText(a, "12"));

        picks[0].PerformClick();
        AnswerPicker(DefaultSound);
        Assert.Null(AlarmPrefs.Sound(AlarmType.Treasure));
        Assert.NotNull(ByText(a, Loc.T("asDefault")));
    }

    static void AnswerPicker(string uri) =>
        Assert.True(Device.AnswerResult(true, new Intent().PutExtra(RingtoneManager.ExtraRingtonePickedUri, Android.Net.Uri.Parse(uri))));

    [Fact]
    public void ListClearDialog_UsesConfirmAndDoneKeys()
    {
        var a = Launch<MapListActivity>();
        ByText(a, Loc.T("mlClear")).PerformClick();
        var d = Device.Dialogs.Last();
        Assert.Equal(Loc.T("mlClrOk"), d.Buttons[AlertDialog.ButtonPositive]);
        Assert.True(d.ClickButton(AlertDialog.ButtonPositive));
        Assert.Equal(Loc.T("mlClrDone"), Device.Toasts.Last());
    }
}
