/*
 * In-app update: reads the update feed, and when it offers a higher version code than the
 * installed one, downloads the APK (reporting percent) and hands it to the system installer
 * through a PackageInstaller session whose status goes to InstallReceiver.
 */
using System.Net.Http.Json;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace LastWar.Collector.Api;

public static class Updater
{
    // Internal so the tests can point it at a local feed.
    internal static string FeedUrl = "https://api.mapservice.example/app/latest.json";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public sealed class UpdateInfo
    {
        public long VersionCode { get; set; }
        public string VersionName { get; set; } = "";
        public string Notes { get; set; } = "";
        public string ApkUrl { get; set; } = "";
    }

    /// <summary>The feed's release when it is newer than the installed one, else null (also on any error).</summary>
    public static async Task<UpdateInfo?> CheckAsync(Context ctx)
    {
        try
        {
            var info = await Http.GetFromJsonAsync<UpdateInfo>(FeedUrl, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            long installed = ctx.PackageManager!.GetPackageInfo(ctx.PackageName!, PackageInfoFlags.None).LongVersionCode;
            return info != null && info.VersionCode > installed && info.ApkUrl.Length > 0 ? info : null;
        }
        catch (Exception ex)
        {
            Android.Util.Log.Warn("LWCollector", "update check: " + ex.Message);
            return null;
        }
    }

    public static bool CanInstall(Context ctx) => ctx.PackageManager!.CanRequestPackageInstalls();

    /// <summary>Downloads to the cache folder, reporting each new whole percent; null on failure.</summary>
    public static async Task<Java.IO.File?> DownloadAsync(Context ctx, string url, Action<int> progress)
    {
        try
        {
            var file = new Java.IO.File(ctx.CacheDir!, "update.apk");
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? -1, got = 0;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(file.AbsolutePath);
            var buf = new byte[64 * 1024];
            int n, last = -1;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                got += n;
                int p = total > 0 ? (int)(got * 100 / total) : 0;
                if (p != last) progress(last = p);
            }
            return got > 0 ? file : null;
        }
        catch (Exception ex)
        {
            Android.Util.Log.Warn("LWCollector", "update download: " + ex.Message);
            return null;
        }
    }

    /// <summary>Writes the APK into an installer session and commits it; InstallReceiver gets the status.</summary>
    public static void InstallApk(Context ctx, Java.IO.File file)
    {
        try
        {
            var installer = ctx.PackageManager!.PackageInstaller;
            int id = installer.CreateSession(new PackageInstaller.SessionParams(PackageInstallMode.FullInstall));
            using var session = installer.OpenSession(id);
            using (var input = File.OpenRead(file.AbsolutePath))
            using (var output = session.OpenWrite("update.apk", 0, input.Length))
            {
                input.CopyTo(output);
                session.Fsync(output);
            }
            var pi = PendingIntent.GetBroadcast(ctx, id, new Intent(ctx, typeof(InstallReceiver)),
                PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable);
            session.Commit(pi.IntentSender);
        }
        catch (Exception ex) { Android.Util.Log.Warn("LWCollector", "update install: " + ex.Message); }
    }
}
