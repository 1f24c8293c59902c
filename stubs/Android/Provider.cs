// Stand-in for Android: Android.Provider — system settings (overlay permission, Settings.Global values, settings-screen actions) held by the device.
namespace Android.Provider
{
    using Android.Content;
    using Android.Runtime;

    public static class Settings
    {
        public const string ActionManageOverlayPermission = "android.settings.action.MANAGE_OVERLAY_PERMISSION",
            ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS",
            ActionManageUnknownAppSources = "android.settings.MANAGE_UNKNOWN_APP_SOURCES",
            ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS",
            ActionAccessibilitySettings = "android.settings.ACCESSIBILITY_SETTINGS";

        public static bool CanDrawOverlays(Context? context) => Device.CanDrawOverlays;

        /// <summary>Global system settings held by the device (Device.GlobalSettings); unset keys read as null.</summary>
        public static class Global
        {
            public static string? GetString(ContentResolver? resolver, string? name) =>
                name != null && Device.GlobalSettings.TryGetValue(name, out var v) ? v : null;
        }
    }
}
