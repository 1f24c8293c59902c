// Stand-in for Android: Android.Util (the system log), Android.Runtime (JavaCast) and the platform constants Android.Manifest / Android.Resource.
namespace Android.Util
{
    /// <summary>The system log: lines go to standard error unless Device.Quiet.</summary>
    public static class Log
    {
        static int Write(char level, string? tag, string msg)
        {
            if (!Android.Runtime.Device.Quiet) Console.Error.WriteLine($"{level}/{tag}: {msg}");
            return 0;
        }
        public static int Debug(string? tag, string msg) => Write('D', tag, msg);
        public static int Info(string? tag, string msg) => Write('I', tag, msg);
        public static int Warn(string? tag, string msg) => Write('W', tag, msg);
        public static int Error(string? tag, string msg) => Write('E', tag, msg);
    }
}

namespace Android.Runtime
{
    public static class JavaObjectExtensions
    {
        public static T JavaCast<T>(this Java.Lang.Object? instance) where T : class => (T)(object)instance!;
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission { public const string PostNotifications = "android.permission.POST_NOTIFICATIONS"; }
    }
    public static class Resource
    {
        public static class Drawable { public const int IcDialogInfo = 17301659; }
    }
}
