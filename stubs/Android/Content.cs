// Stand-in for Android: Android.Content — contexts, intents, receivers, file-backed shared preferences, clipboard, resources, assets and the package manager.
namespace Android.Content
{
    using System.Text.Json;
    using Android.Runtime;

    public enum FileCreationMode { Private = 0 }

    [Flags] public enum ActivityFlags { NewTask = 0x10000000 }

    /// <summary>The app's view of the device: services, folders, preferences, and starting other parts.</summary>
    public abstract class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification", ClipboardService = "clipboard", ConnectivityService = "connectivity",
            PowerService = "power", WindowService = "window", InputMethodService = "input_method", VibratorService = "vibrator";

        public virtual Context? ApplicationContext => Device.App;
        public string? PackageName => Device.PackageName;
        public Android.Content.PM.PackageManager? PackageManager => new();
        public Android.Content.Res.Resources? Resources => Android.Content.Res.Resources.System;
        public Android.Content.Res.AssetManager? Assets => new();
        public ContentResolver? ContentResolver => new();
        public Java.IO.File? FilesDir => Dir("files");
        public Java.IO.File? CacheDir => Dir("cache");
        public Java.IO.File? GetExternalFilesDir(string? type) => Dir(type == null ? "external" : Path.Combine("external", type));
        static Java.IO.File Dir(string name) { var f = new Java.IO.File(Path.Combine(Device.DataDir, name)); f.Mkdirs(); return f; }

        public Java.Lang.Object? GetSystemService(string name) => Device.SystemService(name);
        public ISharedPreferences? GetSharedPreferences(string? name, FileCreationMode mode) => SharedPreferences.Open(name ?? "default");

        public virtual void StartActivity(Intent intent) => Device.StartActivity(intent, null, -1);
        public ComponentName? StartService(Intent service) => Device.StartService(intent: service);
        public ComponentName? StartForegroundService(Intent service) => Device.StartService(intent: service);
        public void SendBroadcast(Intent intent) => Device.SendBroadcast(intent);
    }

    public class ContextWrapper : Context { }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string cls) { ClassName = cls; }
        public string ClassName { get; }
    }

    public sealed class ContentResolver : Java.Lang.Object { }

    /// <summary>What to start or say: an action, data, a target class, flags and extras.</summary>
    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW", ActionBootCompleted = "android.intent.action.BOOT_COMPLETED",
            ExtraIntent = "android.intent.extra.INTENT";
        readonly Dictionary<string, object?> _extras = new();

        public Intent() { }
        public Intent(string? action) { Action = action; }
        public Intent(string? action, Android.Net.Uri? uri) { Action = action; Data = uri; }
        public Intent(Context? packageContext, Type type) { Component = type; }

        public string? Action { get; set; }
        public Android.Net.Uri? Data { get; set; }
        public Type? Component { get; set; }
        public ActivityFlags Flags { get; private set; }
        public IReadOnlyDictionary<string, object?> Extras => _extras;

        public Intent SetAction(string? action) { Action = action; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent PutExtra(string name, string? value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, int value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, bool value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, Android.Net.Uri? value) { _extras[name] = value; return this; }
        public Intent PutExtra(string name, Java.Lang.Object? value) { _extras[name] = value; return this; }
        internal void SetExtra(string name, object? value) => _extras[name] = value;
        public int GetIntExtra(string name, int defaultValue) => _extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public Java.Lang.Object? GetParcelableExtra(string name) => _extras.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;
        public override string ToString() => Component?.Name ?? (Action + (Data != null ? " " + Data : ""));
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context? context, Intent? intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    public interface ISharedPreferences
    {
        string? GetString(string? key, string? defValue);
        int GetInt(string? key, int defValue);
        long GetLong(string? key, long defValue);
        bool GetBoolean(string? key, bool defValue);
        ICollection<string>? GetStringSet(string? key, ICollection<string>? defValues);
        ISharedPreferencesEditor? Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor? PutString(string? key, string? value);
        ISharedPreferencesEditor? PutInt(string? key, int value);
        ISharedPreferencesEditor? PutLong(string? key, long value);
        ISharedPreferencesEditor? PutBoolean(string? key, bool value);
        ISharedPreferencesEditor? PutStringSet(string? key, ICollection<string>? values);
        ISharedPreferencesEditor? Remove(string? key);
        ISharedPreferencesEditor? Clear();
        void Apply();
        bool Commit();
    }

    /// <summary>One preferences file (JSON) under the device data folder's shared_prefs.</summary>
    sealed class SharedPreferences : ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> Open_ = new();
        readonly string _path;
        readonly Dictionary<string, JsonElement> _values;

        SharedPreferences(string path)
        {
            _path = path;
            _values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? new() : new();
        }

        public static SharedPreferences Open(string name)
        {
            var path = Path.Combine(Device.DataDir, "shared_prefs", name + ".json");
            lock (Open_)
            {
                if (!Open_.TryGetValue(path, out var p)) Open_[path] = p = new SharedPreferences(path);
                return p;
            }
        }

        internal static void Forget() { lock (Open_) Open_.Clear(); }

        bool Get(string? key, out JsonElement v) { lock (_values) return _values.TryGetValue(key ?? "", out v); }
        public string? GetString(string? key, string? defValue) => Get(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defValue;
        public int GetInt(string? key, int defValue) => Get(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : defValue;
        public long GetLong(string? key, long defValue) => Get(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : defValue;
        public bool GetBoolean(string? key, bool defValue) => Get(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : defValue;
        public ICollection<string>? GetStringSet(string? key, ICollection<string>? defValues) =>
            Get(key, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(e => e.GetString()!).ToList() : defValues;
        public ISharedPreferencesEditor? Edit() => new Editor(this);

        sealed class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences _p;
            readonly Dictionary<string, JsonElement?> _changes = new();
            bool _clear;
            public Editor(SharedPreferences p) { _p = p; }
            ISharedPreferencesEditor Put(string? key, object? value) { _changes[key ?? ""] = JsonSerializer.SerializeToElement(value); return this; }
            public ISharedPreferencesEditor? PutString(string? key, string? value) => Put(key, value);
            public ISharedPreferencesEditor? PutInt(string? key, int value) => Put(key, value);
            public ISharedPreferencesEditor? PutLong(string? key, long value) => Put(key, value);
            public ISharedPreferencesEditor? PutBoolean(string? key, bool value) => Put(key, value);
            public ISharedPreferencesEditor? PutStringSet(string? key, ICollection<string>? values) => Put(key, values?.ToList());
            public ISharedPreferencesEditor? Remove(string? key) { _changes[key ?? ""] = null; return this; }
            public ISharedPreferencesEditor? Clear() { _clear = true; return this; }
            public void Apply() => Commit();
            public bool Commit()
            {
                lock (_p._values)
                {
                    if (_clear) _p._values.Clear();
                    foreach (var (k, v) in _changes)
                        if (v is { } e && e.ValueKind != JsonValueKind.Null) _p._values[k] = e; else _p._values.Remove(k);
                    Directory.CreateDirectory(Path.GetDirectoryName(_p._path)!);
                    File.WriteAllText(_p._path, JsonSerializer.Serialize(_p._values));
                }
                return true;
            }
        }
    }

    public sealed class ClipData : Java.Lang.Object
    {
        ClipData(string text) { Text = text; }
        public string Text { get; }
        public static ClipData NewPlainText(string? label, string? text) => new(text ?? "");
    }

    /// <summary>The device clipboard: the primary clip is the device's ClipText.</summary>
    public sealed class ClipboardManager : Java.Lang.Object
    {
        public ClipData? PrimaryClip { set => Device.ClipText = value?.Text; }
    }
}

namespace Android.Content.Res
{
    public sealed class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; init; } = 2.75f;
    }

    public sealed class Resources : Java.Lang.Object
    {
        public static Resources System { get; } = new();
        public DisplayMetrics? DisplayMetrics { get; } = new();
    }

    /// <summary>The app's bundled assets: files under the app folder's Assets/.</summary>
    public sealed class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(Android.Runtime.Device.AppDir, "Assets", fileName));
    }
}

namespace Android.Content.PM
{
    using Android.Runtime;

    [Flags] public enum PackageInfoFlags { None = 0, SigningCertificates = 0x08000000 }

    public sealed class Signature : Java.Lang.Object
    {
        readonly byte[] _der;
        public Signature(byte[] der) { _der = der; }
        public byte[] ToByteArray() => (byte[])_der.Clone();
    }

    public sealed class SigningInfo : Java.Lang.Object
    {
        readonly Signature[] _signers;
        internal SigningInfo(Signature[] signers) { _signers = signers; }
        public Signature[]? GetApkContentsSigners() => _signers;
    }

    public sealed class PackageInfo : Java.Lang.Object
    {
        public string? PackageName { get; init; }
        public string? VersionName { get; init; }
        public long LongVersionCode { get; init; }
        public SigningInfo? SigningInfo { get; init; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>The installed app's package info. The device's build is not signed: it reports no signing certificate.</summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) => packageName == Device.PackageName
            ? new PackageInfo { PackageName = packageName, VersionName = Device.VersionName, LongVersionCode = Device.VersionCode,
                SigningInfo = flags.HasFlag(PackageInfoFlags.SigningCertificates) ? new SigningInfo(Array.Empty<Signature>()) : null }
            : throw new NameNotFoundException(packageName);
        public bool CanRequestPackageInstalls() => Device.CanRequestPackageInstalls;
        public PackageInstaller PackageInstaller => new();
        public sealed class NameNotFoundException : Java.Lang.Throwable { public NameNotFoundException(string name) : base(name) { } }
    }

    public enum PackageInstallMode { FullInstall = 1 }

    /// <summary>Install sessions: the APK written into a session is kept under the device data folder; Commit asks the user to confirm, by sending the status intent with the confirmation screen.</summary>
    public sealed class PackageInstaller : Java.Lang.Object
    {
        public const string ExtraStatus = "android.content.pm.extra.STATUS", ActionConfirmInstall = "android.content.pm.action.CONFIRM_INSTALL";
        public const int StatusPendingUserAction = -1;
        static int _nextId;

        public sealed class SessionParams : Java.Lang.Object { public SessionParams(PackageInstallMode mode) { } }

        public int CreateSession(SessionParams prm) => Interlocked.Increment(ref _nextId);
        public Session OpenSession(int sessionId) => new(Path.Combine(Device.DataDir, "installer", sessionId.ToString()));

        public sealed class Session : Java.Lang.Object
        {
            readonly string _dir;
            internal Session(string dir) { _dir = dir; Directory.CreateDirectory(dir); }
            public Stream OpenWrite(string name, long offsetBytes, long lengthBytes) => File.Create(Path.Combine(_dir, name));
            public void Fsync(Stream output) => output.Flush();
            public void Commit(Android.App.IntentSender statusReceiver)
            {
                var status = new Intent();
                status.SetExtra(ExtraStatus, StatusPendingUserAction);
                status.SetExtra(Intent.ExtraIntent, new Intent(ActionConfirmInstall, Android.Net.Uri.Parse("file://" + _dir)));
                statusReceiver.Pending.Send(status);
            }
            public void Close() { }
        }
    }
}
