using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using LastWar.Collector.Services;
using Xunit;

namespace LastWar.Collector.Tests;

public class DeviceTests
{
    static IEnumerable<string> Texts(View root) => root.Walk().OfType<TextView>().Select(t => t.Text);
    static TextView Find(string text) => Device.Top!.ContentView!.Walk().OfType<TextView>().First(t => t.Text == text);

    [Fact]
    public void MainScreen_BuildsFromLoc_StartIsBlockedByIntegrity_LanguagePickRecreates()
    {
        TestDevice.Install();
        var main = Device.Launch(typeof(MainActivity));
        Device.Settle();
        var texts = Texts(main.ContentView!).ToList();
        foreach (var key in new[] { "statusLabel", "stopped", "navAuth", "navMapList", "navAlarm", "footer" })
            Assert.Contains(Loc.T(key), texts);
        // the stand-in device reports no signing certificate: the start ends in the tamper toast
        Assert.Equal(Loc.T("tamperToast"), Device.Toasts.Last());
        Device.Toasts.Clear();
        Device.RunOnMain(() => Find(Loc.T("btnStart")).PerformClick());
        Assert.Equal(new[] { Loc.T("tamperToast") }, Device.Toasts);
        Assert.Null(Device.RunningService(typeof(LwVpnService)));

        Device.RunOnMain(() => Find(Loc.T("navLang")).Tap());
        var picker = Device.Dialogs.Last();
        Device.RunOnMain(() => picker.ClickItem(5));
        Device.Settle();
        Assert.NotSame(main, Device.Top);
        Assert.Equal(5, Loc.Lang);
        Assert.Equal(LayoutDirection.Rtl, Device.Top!.ContentView!.LayoutDirection);
        Assert.Contains(Loc.T("stopped"), Texts(Device.Top.ContentView));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Boot_ResumesOnlyWhatWasCollecting_AndStaysBlockedByIntegrity(bool wasCollecting)
    {
        TestDevice.Install();
        Device.VpnConsented = true;
        Alarms.AlarmPrefs.SetWasCollecting(wasCollecting);
        Device.SendBroadcast(new Intent(Intent.ActionBootCompleted));
        Device.Settle();
        Assert.Null(Device.RunningService(typeof(LwVpnService)));
        Assert.False(LwVpnService.Running);
        Assert.Empty(Device.Notifications);
    }

    // Behind the integrity check: the notification the receiver posts when VPN consent is still needed.
    [Theory]
    [InlineData(25)]
    [InlineData(34)]
    public void Boot_ResumeNotification_IsShownBelowAndFromAndroidO(int sdk)
    {
        TestDevice.Install();
        Device.SdkInt = sdk;
        try { typeof(BootReceiver).GetMethod("NotifyResume", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, new object[] { Device.App }); }
        finally { Device.SdkInt = 34; }
        Assert.Equal(Loc.T("bootResumeText"), Device.Notifications[1001].Text);
    }
}
