/*
 * Restarts collection after a device reboot, but only when collection was running before it.
 * Preferences are loaded first, then the app's integrity state is checked, and the VPN service is
 * started only if VPN consent is already granted; otherwise a notification asks the user to open
 * the app. Any failure is logged and never reaches the system.
 */
using Android.Content;
using Android.OS;

namespace LastWar.Collector.Services
{
    /// <summary>부팅 완료 후 자동 재개. 직전 세션에서 수집 중이었다면(WasCollecting) VPN 서비스를
    /// 다시 띄운다. VPN 권한이 이미 허용돼 있으면 즉시 가동, 권한 프롬프트가 필요하면 앱 실행을
    /// 유도하는 알림으로 대체한다.</summary>
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [Android.App.IntentFilter(new[] { Android.Content.Intent.ActionBootCompleted, "android.intent.action.QUICKBOOT_POWERON" })]
    public sealed class BootReceiver : BroadcastReceiver
    {
        private const string TAG = "LWCollector";
        private const string ChannelId = "lw_boot";

        public override void OnReceive(Context? context, Android.Content.Intent? intent)
        {
            if (context == null) return;
            var act = intent?.Action ?? "";
            // The receiver is exported, so any other action that reaches it is ignored.
            if (act != Android.Content.Intent.ActionBootCompleted && act != "android.intent.action.QUICKBOOT_POWERON") return;

            try
            {
                // Preferences must be loaded before WasCollecting is read, and Loc.Sync runs
                // before any localized notification text is built.
                Alarms.AlarmPrefs.Init(context);
                Loc.Sync();
                if (!Alarms.AlarmPrefs.WasCollecting) return; // 재부팅 전 정지 상태였음 — 자동 가동하지 않음

                Security.Integrity.Init(context);
                if (Security.Integrity.Blocked) return;

                // VpnService.Prepare returns null only when the user has already granted VPN
                // consent, which allows a start without any UI.
                if (Android.Net.VpnService.Prepare(context) == null)
                {
                    // 권한 이미 허용됨 → 무인 자동 가동
                    var svc = new Android.Content.Intent(context, typeof(LwVpnService));
                    // From Android O a background start must use StartForegroundService, and the
                    // service then has to call startForeground itself.
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                        context.StartForegroundService(svc);
                    else
                        context.StartService(svc);
                    Android.Util.Log.Info(TAG, "boot: collector resumed");
                }
                else
                {
                    NotifyResume(context); // 권한 프롬프트 필요 — 앱을 최초 1회 실행해 달라고 알림
                }
            }
            catch (System.Exception ex)
            {
                Android.Util.Log.Warn(TAG, "boot: " + ex.Message);
            }
        }

        private static void NotifyResume(Context ctx)
        {
            try
            {
                var nm = (Android.App.NotificationManager)ctx.GetSystemService(Android.Content.Context.NotificationService)!;
                // Notification channels exist only from Android O; creating the same channel again
                // leaves it as it is.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                    nm.CreateNotificationChannel(new Android.App.NotificationChannel(ChannelId, Loc.T("svcTitle"), Android.App.NotificationImportance.Default));
                var open = new Android.Content.Intent(ctx, typeof(MainActivity)).AddFlags(Android.Content.ActivityFlags.NewTask);
                var flags = Android.App.PendingIntentFlags.UpdateCurrent;
                // Android S and later require an explicit mutability flag on PendingIntents.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.S) flags |= Android.App.PendingIntentFlags.Immutable;
                var pi = Android.App.PendingIntent.GetActivity(ctx, 0, open, flags);
                // The channel-id constructor exists only from Android O.
                var n = (Build.VERSION.SdkInt >= BuildVersionCodes.O ? new Android.App.Notification.Builder(ctx, ChannelId) : new Android.App.Notification.Builder(ctx))
                    .SetContentTitle(Loc.T("svcTitle"))
                    .SetContentText(Loc.T("bootResumeText"))
                    .SetSmallIcon(17301591)
                    .SetContentIntent(pi)
                    .SetAutoCancel(true)
                    .Build();
                // A fixed id, so repeated boots replace the notification rather than stacking it.
                nm.Notify(1001, n);
            }
            catch (System.Exception ex)
            {
                Android.Util.Log.Warn(TAG, "boot notify: " + ex.Message);
            }
        }
    }
}
