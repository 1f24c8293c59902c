/*
 * Posts game alarms as Android notifications and plays their sound. Init stores the application
 * context and creates a silent, high-importance channel for each alarm type. Show checks that
 * type's preference, then posts the notification on the type's channel, logs it, records it in
 * EventFeed and has AlarmSound play it. Before Init, Show still logs, records and plays sound but
 * posts nothing. NextGiftId hands out rotating ids for gift alarms.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Util;

namespace LastWar.Collector.Alarms;

public enum AlarmType
{
    Treasure = 0,
    Gift = 1,
    Shield = 2
}

public static class Notifier
{
    // 알람별 채널 — OS 가 채널별 사운드 기억
    private const string ChTreasure = "lw_treasure_v3";
    private const string ChGift     = "lw_gift_v3";
    private const string ChShield   = "lw_shield_v3";
    private const string ChAttackOld = "lw_attack_v3"; // legacy — 삭제용
    private const string TAG = "LWCollector";

    private static Context _ctx;
    private static int _giftSeq;

    public static void Init(Context ctx)
    {
        _ctx = ctx.ApplicationContext ?? ctx;
        EnsureChannels();
    }

    private static void EnsureChannels()
    {
        // Channels exist only from API 26, so older systems skip this, as does a missing context.
        if ((int)Android.OS.Build.VERSION.SdkInt < 26 || _ctx == null) return;
        var nm = (NotificationManager)_ctx.GetSystemService(Context.NotificationService);
        void Ch(string id, string name)
        {
            var c = new NotificationChannel(id, name, NotificationImportance.High);
            // Channel sound and vibration stay off so the notification itself stays silent.
            c.SetSound(null, null);
            c.EnableVibration(false);
            nm.CreateNotificationChannel(c);
        }
        Ch(ChTreasure, Loc.T("alTreasure"));
        Ch(ChGift, Loc.T("alGift"));
        Ch(ChShield, Loc.T("alShield"));
        // The old channel is removed, and any failure here is ignored.
        try { nm.DeleteNotificationChannel(ChAttackOld); } catch { }
    }

    /// <summary>
    /// Any unlisted value falls back to the treasure channel.
    /// </summary>
    private static string ChannelOf(AlarmType t) => t switch
    {
        AlarmType.Treasure => ChTreasure,
        AlarmType.Gift => ChGift,
        AlarmType.Shield => ChShield,
        _ => ChTreasure
    };

    public static void Show(AlarmType type, int id, string title, string text)
    {
        if (!AlarmPrefs.Enabled(type)) return; // 알림 OFF 면 소리 재생도 없음
        try
        {
            if (_ctx != null)
            {
                var b = ((int)Android.OS.Build.VERSION.SdkInt >= 26 ? new Notification.Builder(_ctx, ChannelOf(type)) : new Notification.Builder(_ctx))
                    .SetContentTitle(title)
                    .SetContentText(text)
                    .SetStyle(new Notification.BigTextStyle().BigText(text))
                    .SetSmallIcon(Android.Resource.Drawable.IcDialogInfo)
                    .SetAutoCancel(true);
                var nm = (NotificationManager)_ctx.GetSystemService(Context.NotificationService);
                // Posting with an id that is already shown replaces that notification.
                nm.Notify(id, b.Build());
            }
            Log.Info(TAG, $"🔔 alarm [{type}] {title} — {text}");
            EventFeed.Add(EventFeed.Kind.Alarm, title + " — " + text);
            // 소리는 AlarmSound 만 재생 — 채널 소리는 꺼 둠.
            AlarmSound.Play(type);
        }
        catch (System.Exception ex) { Log.Warn(TAG, "notify fail: " + ex.Message); }
    }

    /// <summary>
    /// Ids cycle through 200000–200049. The first call gives 200001, the 50th gives 200000 and the
    /// 51st gives 200001 again, replacing the earlier notification.
    /// </summary>
    public static int NextGiftId() => 200000 + System.Threading.Interlocked.Increment(ref _giftSeq) % 50;
}
