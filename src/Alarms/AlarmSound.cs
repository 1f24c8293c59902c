using Android.Content;
using Android.Media;
using Android.OS;
using Android.Util;

namespace LastWar.Collector.Alarms;

/// <summary>
/// 알람 소리/진동 — 종류별로 고른 소리(없으면 기본 알림음)를 저장된 볼륨으로 울리고, 그 종류의 진동이
/// 켜져 있으면 진동한다. 알림 채널 소리는 꺼 두었으므로 소리는 여기서만 난다.
/// </summary>
public static class AlarmSound
{
    const string TAG = "LWCollector";
    static Context? _ctx;
    static Ringtone? _current;
    static readonly object _lock = new();

    public static void Init(Context ctx)
    {
        _ctx = ctx.ApplicationContext ?? ctx;
        AlarmPrefs.Init(_ctx);
    }

    /// <summary>저장된 uri 또는 기본 알림음.</summary>
    public static Android.Net.Uri? UriOf(AlarmType type)
    {
        var s = AlarmPrefs.Sound(type);
        return s != null ? Android.Net.Uri.Parse(s) : RingtoneManager.GetDefaultUri(RingtoneType.Notification);
    }

    public static void Play(AlarmType type)
    {
        var ctx = _ctx;
        if (ctx == null) return;
        try
        {
            int vol = AlarmPrefs.Volume;
            var uri = UriOf(type);
            // 볼륨 0 = 소리 끔(진동만)
            if (vol > 0 && uri != null)
            {
                var r = RingtoneManager.GetRingtone(ctx, uri);
                if (r != null)
                {
                    if ((int)Build.VERSION.SdkInt >= 28) r.Volume = vol / 100f;
                    lock (_lock)
                    {
                        // 이전 소리가 울리는 중이면 끊고 새로 울린다
                        try { _current?.Stop(); } catch { }
                        _current = r;
                        r.Play();
                    }
                }
            }
        }
        catch (Exception e) { Log.Warn(TAG, "sound: " + e.Message); }
        if (AlarmPrefs.Vibrate(type)) Vibrate(ctx);
    }

    static void Vibrate(Context ctx)
    {
        try
        {
            if (ctx.GetSystemService(Context.VibratorService) is not Vibrator v || !v.HasVibrator) return;
            v.Vibrate(VibrationEffect.CreateOneShot(400, VibrationEffect.DefaultAmplitude));
        }
        catch (Exception e) { Log.Warn(TAG, "vibrate: " + e.Message); }
    }

    /// <summary>설정 화면에 보일 소리 이름 — 저장된 게 없으면 null(기본음).</summary>
    public static string? Title(Context ctx, AlarmType type)
    {
        var s = AlarmPrefs.Sound(type);
        if (s == null) return null;
        try { return RingtoneManager.GetRingtone(ctx, Android.Net.Uri.Parse(s)!)?.GetTitle(ctx) ?? s; }
        catch { return s; }
    }
}
