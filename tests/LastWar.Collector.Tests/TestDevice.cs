using Android.Runtime;

namespace LastWar.Collector.Tests;

/// <summary>Installs the app afresh on the stand-in device, in a new data folder, as the device host does.</summary>
static class TestDevice
{
    public static void Install()
    {
        Device.Quiet = true;
        Device.CanDrawOverlays = Device.IgnoringBatteryOptimizations = Device.CanRequestPackageInstalls = Device.VpnConsented = false;
        Device.Install(Path.Combine(Path.GetTempPath(), "lwc-test-" + Guid.NewGuid().ToString("N")), AppContext.BaseDirectory, typeof(MainActivity).Assembly);
        Alarms.AlarmPrefs.Init(Device.App);
        Loc.Sync();
    }
}
