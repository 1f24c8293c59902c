using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using LastWar.Collector.Lists;

namespace LastWar.Collector.Alarms;

/// <summary>
/// 알람 설정 — 종류별 on/off·진동·소리 선택/테스트, 볼륨, 게임 위 도우미(투명도/폭/높이/잠금), 라우팅.
/// 바꾸는 즉시 저장하고, 오버레이 값은 떠 있는 창에 바로 반영한다.
/// </summary>
[Android.App.Activity(Label = "알람 설정")]
public sealed class AlarmSettingsActivity : Android.App.Activity
{
    // 팔레트 (위치 목록 화면과 같은 계열)
    static readonly Color Bg0 = Color.Argb(255, 10, 14, 26);
    static readonly Color Bg1 = Color.Argb(255, 14, 20, 40);
    static readonly Color Surface = Color.Argb(255, 22, 31, 52);
    static readonly Color Surface2 = Color.Argb(255, 27, 39, 64);
    static readonly Color Accent = Color.Argb(255, 78, 141, 255);
    static readonly Color AccentD = Color.Argb(255, 47, 107, 255);
    static readonly Color Violet = Color.Argb(255, 155, 107, 255);
    static readonly Color TextPri = Color.Argb(255, 233, 236, 242);
    static readonly Color TextSec = Color.Argb(255, 152, 162, 182);
    static readonly Color TextDim = Color.Argb(255, 107, 117, 144);
    static readonly Color Line = Color.Argb(255, 44, 54, 82);

    static readonly AlarmType[] Types = { AlarmType.Treasure, AlarmType.Gift, AlarmType.Shield };
    /// <summary>소리 선택기 요청 코드 = ReqPick + 종류 번호.</summary>
    const int ReqPick = 2100;

    readonly TextView?[] _soundLbl = new TextView?[3];

    int Dp(int v) => (int)(v * Resources!.DisplayMetrics!.Density);

    protected override void OnCreate(Bundle? b)
    {
        base.OnCreate(b);
        ActionBar?.Hide();
        AlarmPrefs.Init(this);
        Loc.Sync();
        AlarmSound.Init(this);

        var root = new LinearLayout(this) { Orientation = Orientation.Vertical };
        root.Background = Grad(Bg1, Bg0, 0, dir: 0);
        root.SetPadding(Dp(16), Dp(20), Dp(16), Dp(12));

        var title = new TextView(this) { Text = Loc.T("asTitle"), TextSize = 20 };
        title.SetTextColor(TextPri);
        title.SetTypeface(null, TypefaceStyle.Bold);
        root.AddView(title);

        var scroll = new ScrollView(this);
        var content = new LinearLayout(this) { Orientation = Orientation.Vertical };
        content.SetPadding(0, 0, 0, Dp(16));
        scroll.AddView(content);
        root.AddView(scroll, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0, 1f));

        // ── 알람 종류 ──
        content.AddView(Header(Loc.T("asAlarmsSec")));
        foreach (var t in Types) content.AddView(TypeCard(t));

        var volCard = Card();
        var volL = Label(Loc.F("asVolFmt", AlarmPrefs.Volume), 14, TextPri);
        volCard.AddView(volL);
        volCard.AddView(Seek(100, AlarmPrefs.Volume, v =>
        {
            AlarmPrefs.SetVolume(v);
            volL.Text = Loc.F("asVolFmt", v);
        }));
        content.AddView(volCard);

        // ── 게임 위 도우미 ──
        content.AddView(Header(Loc.T("secOverlay")));
        var ov = Card();
        // 진행값 0 부터 = 하한값 (투명도 30~100, 폭 60~100, 높이 50~180)
        AddStyleSeek(ov, "ovOpacity", 30, 100, AlarmPrefs.OverlayAlpha, AlarmPrefs.SetOverlayAlpha);
        AddStyleSeek(ov, "ovSize", 60, 100, AlarmPrefs.OverlayScale, AlarmPrefs.SetOverlayScale);
        AddStyleSeek(ov, "ovHeight", 50, 180, AlarmPrefs.OverlayHeight, AlarmPrefs.SetOverlayHeight);
        ov.AddView(Toggle(Loc.T("ovLock"), AlarmPrefs.OverlayLocked, on =>
        {
            AlarmPrefs.SetOverlayLocked(on);
            OverlayController.ApplyStyleIfShown();
        }));
        content.AddView(ov);

        // ── 수집 라우팅 ──
        content.AddView(Header(Loc.T("secRouting")));
        var rt = Card();
        var rtT = Label(Loc.T("rtTitle"), 15, TextPri);
        rtT.SetTypeface(null, TypefaceStyle.Bold);
        rt.AddView(rtT);
        var rtD = Label(Loc.T("rtDesc"), 12, TextSec);
        rtD.SetPadding(0, Dp(4), 0, Dp(4));
        rt.AddView(rtD);
        rt.AddView(Toggle(Loc.T("rtAll"), AlarmPrefs.RouteAllApps, AlarmPrefs.SetRouteAllApps));
        var rtN = Label(Loc.T("rtNote"), 11, TextDim);
        rtN.SetPadding(0, Dp(4), 0, 0);
        rt.AddView(rtN);
        content.AddView(rt);

        SetContentView(root);
    }

    View TypeCard(AlarmType t)
    {
        var c = Card();
        var name = Label(TypeName(t), 15, TextPri);
        name.SetTypeface(null, TypefaceStyle.Bold);
        c.AddView(name);
        c.AddView(Toggle(Loc.T("asAlarm"), AlarmPrefs.Enabled(t), on => AlarmPrefs.SetEnabled(t, on)));
        c.AddView(Toggle(Loc.T("asVib"), AlarmPrefs.Vibrate(t), on => AlarmPrefs.SetVibrate(t, on)));

        var snd = Label(AlarmSound.Title(this, t) ?? Loc.T("asDefault"), 12, TextSec);
        snd.SetPadding(0, Dp(4), 0, Dp(6));
        _soundLbl[(int)t] = snd;
        c.AddView(snd);

        var btns = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        var pick = Btn(Loc.T("asPick"), true);
        pick.Click += (_, _) => PickSound(t);
        btns.AddView(pick);
        var test = Btn(Loc.T("asTest"), false);
        test.Click += (_, _) => AlarmSound.Play(t);
        btns.AddView(test);
        c.AddView(btns);
        return c;
    }

    static string TypeName(AlarmType t) => t switch
    {
        AlarmType.Treasure => Loc.T("alTreasure"),
        AlarmType.Gift => Loc.T("alGift"),
        AlarmType.Shield => Loc.T("alShield"),
        _ => ""
    };

    // 시스템 소리 선택기 — 결과는 OnActivityResult
    void PickSound(AlarmType t)
    {
        try
        {
            var i = new Intent(RingtoneManager.ActionRingtonePicker);
            i.PutExtra(RingtoneManager.ExtraRingtoneType, (int)RingtoneType.Notification);
            i.PutExtra(RingtoneManager.ExtraRingtoneTitle, Loc.F("asPickTtlFmt", TypeName(t)));
            i.PutExtra(RingtoneManager.ExtraRingtoneShowDefault, true);
            i.PutExtra(RingtoneManager.ExtraRingtoneShowSilent, false);
            i.PutExtra(RingtoneManager.ExtraRingtoneExistingUri, AlarmSound.UriOf(t));
            StartActivityForResult(i, ReqPick + (int)t);
        }
        catch (Exception)
        {
            Toast.MakeText(this, Loc.T("asPickFail"), ToastLength.Short)?.Show();
        }
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        int idx = requestCode - ReqPick;
        if (idx < 0 || idx >= Types.Length || resultCode != Result.Ok) return;
        var t = Types[idx];
        var uri = data?.GetParcelableExtra(RingtoneManager.ExtraRingtonePickedUri) as Android.Net.Uri;
        // 기본음을 고르면 기본 uri 대신 '없음'으로 저장 → 기본 알림음이 바뀌어도 따라간다
        var def = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
        string? s = uri == null || uri.ToString() == def?.ToString() ? null : uri.ToString();
        AlarmPrefs.SetSound(t, s);
        var lbl = _soundLbl[idx];
        if (lbl != null) lbl.Text = AlarmSound.Title(this, t) ?? Loc.T("asDefault");
        Toast.MakeText(this, Loc.T("asSaved"), ToastLength.Short)?.Show();
    }

    void AddStyleSeek(LinearLayout box, string key, int min, int max, int cur, Action<int> save)
    {
        var l = Label($"{Loc.T(key)} {cur}%", 13, TextSec);
        l.SetPadding(0, Dp(6), 0, 0);
        box.AddView(l);
        box.AddView(Seek(max - min, cur - min, p =>
        {
            int v = min + p;
            save(v);
            l.Text = $"{Loc.T(key)} {v}%";
            OverlayController.ApplyStyleIfShown();
        }));
    }

    // ─── 뷰 헬퍼 ───
    SeekBar Seek(int max, int prog, Action<int> onUser)
    {
        var s = new SeekBar(this);
        s.Max = max;
        s.Progress = Math.Clamp(prog, 0, max);
        s.ProgressTintList = Android.Content.Res.ColorStateList.ValueOf(Accent);
        s.ThumbTintList = Android.Content.Res.ColorStateList.ValueOf(Violet);
        s.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(2) };
        // 코드에서 바꾼 값은 저장하지 않는다
        s.ProgressChanged += (_, e) => { if (e.FromUser) onUser(e.Progress); };
        return s;
    }

    Switch Toggle(string text, bool on, Action<bool> save)
    {
        var sw = new Switch(this) { Text = text, TextSize = 14 };
        sw.SetTextColor(TextPri);
        sw.Checked = on;
        sw.SetPadding(0, Dp(6), 0, Dp(6));
        sw.CheckedChange += (_, e) => save(e.IsChecked);
        return sw;
    }

    TextView Btn(string text, bool primary)
    {
        var t = new TextView(this) { Text = text, TextSize = 13 };
        t.SetTextColor(primary ? Color.White : TextPri);
        t.SetPadding(Dp(14), Dp(7), Dp(14), Dp(7));
        t.Background = primary ? Grad(Accent, AccentD, 16, 1) : Round(Surface2, 16, Line);
        t.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent) { RightMargin = Dp(8) };
        return t;
    }

    TextView Label(string text, float size, Color c)
    {
        var t = new TextView(this) { Text = text, TextSize = size };
        t.SetTextColor(c);
        return t;
    }

    TextView Header(string text)
    {
        var t = Label(text, 11, TextDim);
        t.SetTypeface(null, TypefaceStyle.Bold);
        t.LetterSpacing = 0.14f;
        t.SetAllCaps(true);
        t.SetPadding(Dp(4), Dp(18), 0, Dp(4));
        return t;
    }

    LinearLayout Card()
    {
        var c = new LinearLayout(this) { Orientation = Orientation.Vertical };
        c.Background = Grad(Surface2, Surface, 13, 0, Line);
        c.Elevation = Dp(2);
        c.SetPadding(Dp(14), Dp(12), Dp(14), Dp(12));
        c.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(8) };
        return c;
    }

    GradientDrawable Round(Color c, int radius, Color? stroke = null)
    {
        var d = new GradientDrawable();
        d.SetColor(c);
        d.SetCornerRadius(Dp(radius));
        if (stroke != null) d.SetStroke(Dp(1), stroke.Value);
        return d;
    }

    // dir: 0=TopBottom(세로), 1=TlBr(대각), 2=LeftRight(가로)
    GradientDrawable Grad(Color a, Color b, int radius, int dir, Color? stroke = null)
    {
        var orient = dir switch { 1 => GradientDrawable.Orientation.TlBr, 2 => GradientDrawable.Orientation.LeftRight, _ => GradientDrawable.Orientation.TopBottom };
        var d = new GradientDrawable(orient, new[] { a.ToArgb(), b.ToArgb() });
        d.SetCornerRadius(Dp(radius));
        if (stroke != null) d.SetStroke(Dp(1), stroke.Value);
        return d;
    }
}
