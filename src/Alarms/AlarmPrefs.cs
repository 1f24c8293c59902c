using Android.Content;

namespace LastWar.Collector.Alarms;

/// <summary>
/// 앱 설정 저장소 — 언어, 수집/오버레이/자동이동 상태, 보정 좌표, 알람 종류별 on/off·진동·소리, 볼륨,
/// 목록 부 필터, 오버레이 스타일, 라우팅. Init 전에는 기본값을 돌려주고 저장은 하지 않는다.
/// </summary>
public static class AlarmPrefs
{
    const string File = "lw_alarm_prefs";
    static volatile ISharedPreferences? _p;

    /// <summary>시스템이 같은 파일에 같은 객체를 주므로 여러 번 불러도 된다.</summary>
    public static void Init(Context ctx) =>
        _p = (ctx.ApplicationContext ?? ctx).GetSharedPreferences(File, FileCreationMode.Private);

    static bool B(string k, bool def) => _p?.GetBoolean(k, def) ?? def;
    static int I(string k, int def) => _p?.GetInt(k, def) ?? def;
    static string? S(string k, string? def) => _p != null ? _p.GetString(k, def) : def;
    static void PutB(string k, bool v) => _p?.Edit()?.PutBoolean(k, v)?.Apply();
    static void PutI(string k, int v) => _p?.Edit()?.PutInt(k, v)?.Apply();
    static void PutS(string k, string? v)
    {
        var e = _p?.Edit();
        if (e == null) return;
        (v == null ? e.Remove(k) : e.PutString(k, v))?.Apply();
    }

    // ── 언어 (Loc.LangNames 인덱스, 0 = 한국어) ──
    public static int Lang => I("lang", 0);
    public static void SetLang(int i) => PutI("lang", i);

    // ── 수집/오버레이/자동 이동 ──
    public static bool WasCollecting => B("was_collecting", false);
    public static void SetWasCollecting(bool on) => PutB("was_collecting", on);
    public static bool OverlayOn => B("overlay_on", false);
    public static void SetOverlayOn(bool on) => PutB("overlay_on", on);
    public static bool AutoMoveOn => B("automove_on", false);
    public static void SetAutoMoveOn(bool on) => PutB("automove_on", on);
    public static bool RouteAllApps => B("route_all", false);
    public static void SetRouteAllApps(bool on) => PutB("route_all", on);

    // ── 보정(자동 이동 탭 위치, 화면 픽셀) ──
    public static bool Calibrated => B("calibrated", false);
    public static void SetCalibrated(bool on) => PutB("calibrated", on);
    public static (int X, int Y)? CalibSpot(string key)
    {
        // 저장 안 된 좌표는 null — 둘 중 하나라도 없으면 없음
        int x = I("calib_" + key + "_x", -1), y = I("calib_" + key + "_y", -1);
        return x < 0 || y < 0 ? null : (x, y);
    }
    public static void SetCalibSpot(string key, int x, int y) =>
        _p?.Edit()?.PutInt("calib_" + key + "_x", x)?.PutInt("calib_" + key + "_y", y)?.Apply();

    // ── 알람 종류별 ──
    public static bool Enabled(AlarmType t) => B("on_" + t, true);
    public static void SetEnabled(AlarmType t, bool on) => PutB("on_" + t, on);
    public static bool Vibrate(AlarmType t) => B("vib_" + t, true);
    public static void SetVibrate(AlarmType t, bool on) => PutB("vib_" + t, on);
    /// <summary>고른 소리의 uri — null 이면 기본 알림음.</summary>
    public static string? Sound(AlarmType t) => S("snd_" + t, null);
    public static void SetSound(AlarmType t, string? uri) => PutS("snd_" + t, string.IsNullOrEmpty(uri) ? null : uri);
    /// <summary>알람 볼륨 0~100.</summary>
    public static int Volume => Math.Clamp(I("volume", 80), 0, 100);
    public static void SetVolume(int v) => PutI("volume", Math.Clamp(v, 0, 100));

    // ── 목록 부 필터 (종류 이름별 CSV) ──
    public static string KindFilter(string kind) => S("kf_" + kind, "") ?? "";
    public static void SetKindFilter(string kind, string csv) => PutS("kf_" + kind, csv);
    public static ICollection<string> KindFilterSet(string kind) =>
        new HashSet<string>(KindFilter(kind).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    // ── 오버레이 스타일 (투명도 30~100, 폭 60~100, 높이 50~180 %) ──
    public static int OverlayAlpha => I("ov_alpha", 90);
    public static void SetOverlayAlpha(int v) => PutI("ov_alpha", Math.Clamp(v, 30, 100));
    public static int OverlayScale => I("ov_scale", 100);
    public static void SetOverlayScale(int v) => PutI("ov_scale", Math.Clamp(v, 60, 100));
    public static int OverlayHeight => I("ov_height", 100);
    public static void SetOverlayHeight(int v) => PutI("ov_height", Math.Clamp(v, 50, 180));
    public static bool OverlayLocked => B("ov_locked", false);
    public static void SetOverlayLocked(bool on) => PutB("ov_locked", on);
}
