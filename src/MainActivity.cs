/*
 * Builds the app's single main screen in code and keeps it in step with the background collector
 * service. OnCreate builds the whole view tree once, reading every label through Loc, so a
 * language change needs a full Recreate. The _collecting flag is the central state: start, stop,
 * VPN results and a 4-second status tick all write it, and UpdateUi then redraws the toggle, the
 * status dot and the menu gate, and shows or hides the overlay. OnResume subscribes to EventFeed
 * and Dev change events and starts the tick, and OnPause undoes both, so the two calls must stay
 * paired. Update checks, sign-in and downloads run as async void methods that hop back with
 * RunOnUiThread before they touch views.
 */
using System;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Widget;
using LastWar.Collector.Alarms;
using LastWar.Collector.Api;
using LastWar.Collector.Lists;
using LastWar.Collector.Security;
using LastWar.Collector.Services;
using Android.Graphics;
using Android.Provider;
using Android.Views;
using Android.Graphics.Drawables;
using System.Text;

namespace LastWar.Collector;

// 앱 화면.
// 로그인·수집 시작/정지·지도·오버레이·자동이동·보정·알림 메뉴를 Android View 로 그린다. ActionBar 는 숨기고
// 헤더 카드가 앱 제목·상태를 맡는다.
// 진단 로그 카드는 Dev.IsDev 때만 보인다.
[Activity(Label = "Last War 수집기", MainLauncher = true)]
public sealed class MainActivity : Activity
{
    // ─── 팔레트 ───
    static readonly Color Bg0    = Color.Argb(255, 0x0a, 0x0e, 0x1a);
    static readonly Color Bg1    = Color.Argb(255, 0x0e, 0x14, 0x28);
    static readonly Color Surf   = Color.Argb(255, 0x16, 0x1f, 0x34);
    static readonly Color Surf2  = Color.Argb(255, 0x1b, 0x27, 0x40);
    static readonly Color SurfHi = Color.Argb(255, 0x22, 0x30, 0x4e);
    static readonly Color Accent = Color.Argb(255, 0x4e, 0x8d, 0xff);
    static readonly Color AccentD= Color.Argb(255, 0x2f, 0x6b, 0xff);
    static readonly Color Violet = Color.Argb(255, 0x9b, 0x6b, 0xff);
    static readonly Color TextPri= Color.Argb(255, 0xe9, 0xec, 0xf2);
    static readonly Color TextSec= Color.Argb(255, 0x98, 0xa2, 0xb6);
    static readonly Color TextDim= Color.Argb(255, 0x6b, 0x75, 0x90);
    static readonly Color Green  = Color.Argb(255, 0x2e, 0xc4, 0x7a);
    static readonly Color GreenD = Color.Argb(255, 0x20, 0x96, 0x5c);
    static readonly Color Red    = Color.Argb(255, 0xec, 0x5c, 0x5c);
    static readonly Color RedD   = Color.Argb(255, 0xc8, 0x3c, 0x3c);
    static readonly Color Amber  = Color.Argb(255, 0xff, 0xb8, 0x4d);
    static readonly Color Pink   = Color.Argb(255, 0xff, 0x5f, 0x8f);
    static readonly Color PinkD  = Color.Argb(255, 0xff, 0x7a, 0xc0);
    static readonly Color Line   = Color.Argb(255, 0x2c, 0x36, 0x52);
    static readonly Color Accent2= Color.Argb(255, 0x7a, 0xa9, 0xff);

    /// <summary>
    /// Request codes let OnActivityResult tell the VPN consent result apart; only ReqVpn is handled
    /// there, and ReqNotif is only passed to RequestPermissions.
    /// </summary>
    const int ReqVpn = 1000, ReqNotif = 1001;
    const string BannerUrl = "https://www.gamsgo.com/ko/top-up/last-war-survival?promote=PROMO_CODE";

    /// <summary>
    /// Assigned in OnCreate, so they are null before it runs; UpdateUi and RefreshFeed check for
    /// null before using them.
    /// </summary>
    TextView _status, _feed;
    View _dot;
    TextView? _selfProfile;  // 상태 카드 프로필 행(Dev.ProfileLine 이 있을 때만 표시)
    Button _toggle;
    // 진단 로그는 관리자(Dev)에게만 보이게.
    LinearLayout? _logSection;
    const bool ShowLogToAll = false; // 엔드유저에게는 진단 로그 UI 를 보이지 않는다.

    // 메뉴 항목(부제·pill 은 RefreshNavs 가 갱신)
    sealed class Nav { public LinearLayout Root = null!; public TextView Sub = null!; public TextView Pill = null!; }
    /// <summary>
    /// Nav handles are kept so RefreshNavs and RefreshGate can rewrite subtitles, pills and alpha
    /// after the rows are built; _langNav is kept but never refreshed or gated here.
    /// </summary>
    Nav? _authNav, _overlayNav, _autoMoveNav, _langNav, _mapNav, _calibNav, _alarmNav;

    /// <summary>
    /// Besides locking menus, this flag picks the toggle action (stop when true, start when false)
    /// and is rewritten from LwVpnService.Running by SyncCollecting.
    /// </summary>
    bool _collecting; // 지도/오버레이/보정 메뉴 잠금(수집 시작 전엔 회색)

    /// <summary>
    /// Static, so it survives Recreate after a language change; it is set before the check starts,
    /// which means a failed check is not retried until the process restarts.
    /// </summary>
    static bool _updateChecked; // 프로세스 수명 동안 업데이트 확인은 한 번만(Activity 재생성 시 중복 방지)

    Handler? _statusHandler;
    Action? _statusTick;
    /// <summary>
    /// Wall-clock milliseconds of the last auto-resume attempt; EnsureCollectingIfIntended refuses
    /// another attempt within 8000 ms of it.
    /// </summary>
    long _lastAutoResumeMs;
    /// <summary>
    /// Set when a start is requested; it begins the StartGraceMs window in SyncCollecting. It
    /// starts at 0, so after a Recreate no grace applies until a new start is requested.
    /// </summary>
    long _startRequestedMs;
    const long StartGraceMs = 15000;

    /// <summary>
    /// Converts dp to pixels and truncates toward zero: at density 2.75, Dp(16) is 44 and Dp(3) is
    /// 8 (8.25 truncated).
    /// </summary>
    int Dp(int v) => (int)(v * Resources!.DisplayMetrics!.Density);

    // ─── UI 팩토리 ───
    LinearLayout Card()
    {
        // Each card takes the full width with a 12dp top gap, so stacked cards space themselves
        // without extra spacer views.
        var c = new LinearLayout(this) { Orientation = Orientation.Vertical, Background = Grad(Surf2, Surf, 18, 0, Line) };
        c.SetPadding(Dp(17), Dp(16), Dp(17), Dp(16));
        c.Elevation = Dp(3);
        c.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(12) };
        return c;
    }

    /// <summary>
    /// Section headings are small, dimmed, spaced and forced to upper case; the 22dp top padding is
    /// what separates one menu group from the next.
    /// </summary>
    TextView Header(string text)
    {
        var t = new TextView(this) { Text = text, TextSize = 11 };
        t.SetTextColor(TextDim);
        t.SetTypeface(null, TypefaceStyle.Bold);
        t.LetterSpacing = 0.14f;
        t.SetAllCaps(true);
        t.SetPadding(Dp(4), Dp(22), 0, Dp(4));
        return t;
    }

    // 원형 아이콘 타일 + 제목/보조 + pill/chevron
    Nav BuildNav(string icon, string title, string subtitle, Action? onClick, Color? c1 = null, Color? c2 = null, bool pill = false)
    {
        // Row click is wired only when onClick is given; the overlay and auto-move rows pass null
        // and attach their own Click handler after creation.
        var row = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        row.SetGravity(GravityFlags.CenterVertical);
        row.Background = Grad(Surf2, Surf, 15, 0, Line);
        row.SetPadding(Dp(13), Dp(13), Dp(15), Dp(13));
        row.Elevation = Dp(2);
        row.Clickable = true;
        row.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) { TopMargin = Dp(9) };
        if (onClick != null) row.Click += (_, _) => onClick();

        var tile = new TextView(this) { Text = icon, TextSize = 16, Gravity = GravityFlags.Center };
        tile.Background = Grad(c1 ?? Accent, c2 ?? AccentD, 11, 1);
        tile.LayoutParameters = new LinearLayout.LayoutParams(Dp(36), Dp(36)) { RightMargin = Dp(13) };
        row.AddView(tile);

        var col = new LinearLayout(this) { Orientation = Orientation.Vertical };
        var t = new TextView(this) { Text = title, TextSize = 15 };
        t.SetTextColor(TextPri);
        t.SetTypeface(null, TypefaceStyle.Bold);
        col.AddView(t);
        var s = new TextView(this) { Text = subtitle, TextSize = 12 };
        s.SetTextColor(TextDim);
        s.Visibility = subtitle.Length > 0 ? ViewStates.Visible : ViewStates.Gone;
        col.AddView(s);
        row.AddView(col, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));

        // A pill row starts with empty trailing text and stays blank until SetPill fills it from
        // RefreshNavs; a non-pill row shows a dimmed chevron.
        var trailing = new TextView(this) { Text = pill ? "" : "›", TextSize = pill ? 12 : 20 };
        if (pill) { trailing.SetTypeface(null, TypefaceStyle.Bold); trailing.SetPadding(Dp(10), Dp(5), Dp(10), Dp(5)); }
        else trailing.SetTextColor(TextDim);
        row.AddView(trailing);

        return new Nav { Root = row, Sub = s, Pill = trailing };
    }
    /// <summary>
    /// The pill fill and border use the same colour at alpha 36 and 110, so one token yields a
    /// tinted badge with a stronger outline.
    /// </summary>
    void SetPill(Nav n, string text, Color color)
    {
        n.Pill.Text = text;
        n.Pill.SetTextColor(color);
        n.Pill.Background = Round(Color.Argb(36, color.R, color.G, color.B), 20, Color.Argb(110, color.R, color.G, color.B));
    }
    /// <summary>
    /// An empty subtitle collapses the line (Gone), so a row without subtitle centres its title
    /// vertically.
    /// </summary>
    void SetSub(Nav n, string text) { n.Sub.Text = text; n.Sub.Visibility = text.Length > 0 ? ViewStates.Visible : ViewStates.Gone; }

    /// <summary>
    /// Only the sign-in, overlay and auto-move rows carry live state; the other rows keep the text
    /// they were built with.
    /// </summary>
    void RefreshNavs()
    {
        if (_authNav != null)
        {
            var left = Auth.MinutesLeft();
            if (left is null) { SetSub(_authNav, Loc.T("authTapSub")); SetPill(_authNav, Loc.T("authPending"), Amber); }
            else
            {
                // Minutes left become hours and minutes once at or above 60, for example 135 gives
                // hFmt(2, 15), while 45 gives mFmt(45).
                var m = left.Value;
                var leftText = m >= 60 ? Loc.F("hFmt", m / 60, m % 60) : Loc.F("mFmt", m);
                SetSub(_authNav, Loc.T("authOnSub")); SetPill(_authNav, Loc.F("authLeftFmt", leftText), Green);
            }
        }
        if (_overlayNav != null)
        {
            bool on = AlarmPrefs.OverlayOn;
            SetSub(_overlayNav, on ? Loc.T("ovOnSub") : Loc.T("ovOffSub"));
            SetPill(_overlayNav, on ? Loc.T("on") : Loc.T("off"), on ? Green : TextDim);
        }
        if (_autoMoveNav != null)
        {
            // Auto-move reads as on only when the saved preference is set and the accessibility
            // service instance exists, so a saved "on" with the service off shows as off.
            bool on = AlarmPrefs.AutoMoveOn && LwAccessibilityService.Instance != null;
            SetSub(_autoMoveNav, on ? Loc.T("amOnSub") : Loc.T("amOffSub"));
            SetPill(_autoMoveNav, on ? Loc.T("on") : Loc.T("off"), on ? Green : TextDim);
        }
    }

    // 제휴 배너 — 메인 레이아웃 최상단의 전용 틀. 가로는 화면폭에 채우고 세로는 비율 유지.
    View BuildBanner()
    {
        // The image and the label below it open the same URL through OpenUrl, which swallows the
        // failure when no app can handle it.
        var host = new LinearLayout(this) { Orientation = Orientation.Vertical };
        host.SetBackgroundColor(Bg0);
        var img = new ImageView(this);
        img.SetImageResource(Resource.Drawable.lastwar_banner);
        img.SetAdjustViewBounds(true);
        // FitCenter = 비율 유지(잘림 없이 가로 최대).
        img.SetScaleType(ImageView.ScaleType.FitCenter);
        img.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
        img.Click += (_, _) => OpenUrl(BannerUrl);
        host.AddView(img);
        var lbl = new TextView(this) { Text = Loc.T("bannerCode"), TextSize = 12 };
        lbl.SetTextColor(Color.Argb(255, 0xff, 0xc8, 0x3d));
        lbl.Gravity = GravityFlags.Center;
        lbl.SetPadding(Dp(14), Dp(6), Dp(14), Dp(9));
        lbl.Click += (_, _) => OpenUrl(BannerUrl);
        host.AddView(lbl);
        return host;
    }

    /// <summary>
    /// Setup order matters: preferences and Loc must be ready before any Loc.T call builds text,
    /// and Integrity must be set up before the Blocked check near the end.
    /// </summary>
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        ActionBar?.Hide(); // 앱 크롬은 헤더 카드가 맡는다

        AlarmPrefs.Init(this);
        Loc.Sync();       // 저장된 언어로 동기화 — 이 화면의 모든 텍스트에 적용
        AlarmSound.Init(this);
        Integrity.Init(this); // 변조 감지 초기화

        // 개발자 권한 복원. OnResume 에서도 로그 카드 표시 여부를 다시 맞춘다.
        Dev.Restore();

        // 루트 — 페이지 배경(그라디언트: 상단 청남색→하단 더 어두운 남색)
        var root = new LinearLayout(this) { Orientation = Orientation.Vertical };
        // Banner goes in first and stays outside the ScrollView, so it does not scroll with the
        // menus.
        root.Background = Grad(Bg1, Bg0, 0, 0);
        root.AddView(BuildBanner()); // 제휴 배너 — 화면 최상단 고정
        var scroll = new ScrollView(this);
        scroll.SetClipToPadding(false);
        var content = new LinearLayout(this) { Orientation = Orientation.Vertical };
        content.SetClipToPadding(false);
        content.SetPadding(Dp(16), Dp(18), Dp(16), Dp(28));

        // ── 앱 헤더 ──
        var headRow = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        headRow.SetGravity(GravityFlags.CenterVertical);
        var mark = new TextView(this) { Text = "⚔️", TextSize = 16, Gravity = GravityFlags.Center };
        mark.Background = Grad(Accent, Violet, 9, 1);
        mark.LayoutParameters = new LinearLayout.LayoutParams(Dp(30), Dp(30)) { RightMargin = Dp(9) };
        headRow.AddView(mark);
        var headText = new LinearLayout(this) { Orientation = Orientation.Vertical };
        var title = new TextView(this) { Text = Loc.T("appTitle"), TextSize = 21 };
        title.SetTextColor(TextPri);
        title.SetTypeface(null, TypefaceStyle.Bold);
        headText.AddView(title);
        var byLine = new TextView(this) { Text = Loc.T("by"), TextSize = 12 };
        byLine.SetTextColor(TextDim);
        headText.AddView(byLine);
        headRow.AddView(headText, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));
        // 언어 pill — 탭하면 언어 선택(ShowLangPicker)
        var langBtn = new TextView(this) { Text = "🌐 " + Loc.LangNames[Loc.Lang], TextSize = 12 };
        // The pill shows the current language name once; after a change the whole activity is
        // recreated, not this label updated.
        langBtn.SetTextColor(TextSec);
        langBtn.SetPadding(Dp(11), Dp(6), Dp(11), Dp(6));
        langBtn.Background = Round(Surf, 16, Line);
        langBtn.Click += (_, _) => ShowLangPicker();
        headRow.AddView(langBtn);
        content.AddView(headRow);

        // ── 연결 상태 카드 ──
        var card = Card();
        var statusRow = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        statusRow.SetGravity(GravityFlags.CenterVertical);
        _dot = new View(this);
        _dot.LayoutParameters = new LinearLayout.LayoutParams(Dp(12), Dp(12)) { RightMargin = Dp(12) };
        statusRow.AddView(_dot);
        var statusText = new LinearLayout(this) { Orientation = Orientation.Vertical };
        var sLbl = new TextView(this) { Text = Loc.T("statusLabel"), TextSize = 12 };
        sLbl.SetTextColor(TextSec);
        statusText.AddView(sLbl);
        _status = new TextView(this) { Text = Loc.T("stopped"), TextSize = 16 };
        _status.SetTextColor(TextPri);
        _status.SetTypeface(null, TypefaceStyle.Bold);
        statusText.AddView(_status);
        // 프로필 행 — 표시 여부는 RefreshProfile 이 정한다.
        _selfProfile = new TextView(this) { TextSize = 12, Visibility = ViewStates.Gone };
        _selfProfile.SetTextColor(Accent2);
        _selfProfile.SetPadding(0, Dp(2), 0, 0);
        statusText.AddView(_selfProfile);
        statusRow.AddView(statusText);
        card.AddView(statusRow);
        _toggle = new Button(this) { TextSize = 16 };
        _toggle.SetAllCaps(false); // 대문자 변환 금지
        _toggle.SetTextColor(Color.White);
        _toggle.SetTypeface(null, TypefaceStyle.Bold);
        _toggle.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, Dp(54)) { TopMargin = Dp(14) };
        // The toggle reads _collecting at tap time, so the same button starts or stops depending
        // on the last synced state.
        _toggle.Click += (_, _) => { if (_collecting) StopCollector(); else StartCollector(); };
        card.AddView(_toggle);
        content.AddView(card);

        // ── 데이터 ──
        content.AddView(Header(Loc.T("secTransfer")));
        // Sign-in is not gated by GateOk, since a valid session is required before collecting can
        // start at all.
        _authNav = BuildNav("🔑", Loc.T("navAuth"), "", DoAuth, pill: true);
        content.AddView(_authNav.Root);
        // 지도 도구: 지도 목록·오버레이·자동 이동·보정
        content.AddView(Header(Loc.T("secMapTools")));
        _mapNav = BuildNav("📍", Loc.T("navMapList"), Loc.T("navMapListSub"),
            () => { if (GateOk()) StartActivity(new Intent(this, typeof(MapListActivity))); }, Accent, Violet);
        content.AddView(_mapNav.Root);
        // Gated rows are dimmed by RefreshGate but stay clickable; the lock is enforced by GateOk
        // inside each click path.
        _overlayNav = BuildNav("🎮", Loc.T("navOverlay"), "", null, Green, Accent, pill: true);
        _overlayNav.Root.Click += (_, _) => ToggleOverlay();
        content.AddView(_overlayNav.Root);
        _autoMoveNav = BuildNav("♿", Loc.T("navAutoMove"), "", null, Violet, Accent, pill: true);
        _autoMoveNav.Root.Click += (_, _) => ToggleAutoMove();
        content.AddView(_autoMoveNav.Root);
        _calibNav = BuildNav("🎯", Loc.T("navCalib"), Loc.T("navCalibSub"),
            () => { if (GateOk()) StartCalibration(); }, Accent, Violet);
        content.AddView(_calibNav.Root);

        // ── 알림 ──
        content.AddView(Header(Loc.T("secAlarm")));
        _alarmNav = BuildNav("🔔", Loc.T("navAlarm"), Loc.T("navAlarmSub"),
            () => { if (GateOk()) StartActivity(new Intent(this, typeof(LastWar.Collector.Alarms.AlarmSettingsActivity))); }, Pink, Violet);
        content.AddView(_alarmNav.Root);

        // ── 이 앱 ──
        content.AddView(Header(Loc.T("secApp")));
        _langNav = BuildNav("🌐", Loc.T("navLang"), Loc.LangNames[Loc.Lang], ShowLangPicker, Accent, Violet);
        content.AddView(_langNav.Root);
        var support = new Button(this) { Text = Loc.T("support") };
        support.SetAllCaps(false);
        support.SetTextColor(Color.White);
        support.SetTypeface(null, TypefaceStyle.Bold);
        support.TextSize = 15;
        support.Background = Grad(Pink, PinkD, 16, 2);
        support.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, Dp(52)) { TopMargin = Dp(20) };
        // 지원 페이지를 연다.
        support.Click += (_, _) => OpenUrl("https://mapservice.example/ko/support/");
        content.AddView(support);

        // 진단 로그 카드 — Dev 일 때만 보인다(ApplyDevLogVisibility).
        _logSection = new LinearLayout(this) { Orientation = Orientation.Vertical };
        _logSection.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        _logSection.AddView(Header(Loc.T("secLog")));
        var logCard = Card();
        _feed = new TextView(this) { TextSize = 12, Text = Loc.T("logIdle") };
        _feed.SetTextColor(TextSec);
        _feed.SetLineSpacing(Dp(3), 1f);
        logCard.AddView(_feed);
        _logSection.AddView(logCard);
        content.AddView(_logSection);
        // Runs once here for the first layout; OnResume and OnDevChanged call it again when Dev
        // status may have changed.
        ApplyDevLogVisibility();

        // 푸터
        var footer = new TextView(this) { Text = Loc.T("footer"), TextSize = 11 };
        footer.SetTextColor(TextDim);
        footer.Gravity = GravityFlags.Center;
        footer.SetPadding(0, Dp(18), 0, 0);
        content.AddView(footer);

        scroll.AddView(content);
        // 스크롤 영역 weight=1 → 배너 아래 남은 높이를 채운다
        root.AddView(scroll, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0, 1f));
        // 선택 언어가 RTL(5)이면 오른쪽→왼쪽 배치
        root.LayoutDirection = Loc.Lang == 5 ? Android.Views.LayoutDirection.Rtl : Android.Views.LayoutDirection.Ltr;
        // Permission request, auto-start and UI refresh come after SetContentView, so the views
        // they touch already exist.
        SetContentView(root);

        // 알림 권한(Android 13+)
        if ((int)Build.VERSION.SdkInt >= 33)
            RequestPermissions(new[] { Android.Manifest.Permission.PostNotifications }, ReqNotif);

        // 변조가 감지되면 자동 시작하지 않고 안내만 띄운다.
        if (Integrity.Blocked)
            Android.Widget.Toast.MakeText(this, Loc.T("tamperToast"), ToastLength.Long)?.Show();
        // 인앱 로그인: 저장된 세션이 있으면 바로 시작. 없으면 로그인부터(자동 시작 안 함)
        else if (Auth.MinutesLeft() != null) StartCollector();
        // UpdateUi runs whether or not StartCollector ran, which sets the toggle, dot and gate for
        // the initial stopped or starting state.
        UpdateUi();
        RefreshNavs();
        RefreshProfile();

        // 자동 업데이트: 시작 시 조용히 1회 확인. 새 버전이 있으면 설치 안내.
        if (!_updateChecked) { _updateChecked = true; CheckUpdate(); }
    }

    /// <summary>
    /// Returns silently when Updater reports nothing; the await may resume off the UI thread, hence
    /// RunOnUiThread before showing the dialog.
    /// </summary>
    async void CheckUpdate()
    {
        var info = await Updater.CheckAsync(this);
        if (info == null) return;
        RunOnUiThread(() => PromptUpdate(info));
    }

    void PromptUpdate(Updater.UpdateInfo info)
    {
        // Falls back to the numeric version code when the version name is empty; notes, when
        // present, are appended after a blank line.
        var ver = string.IsNullOrEmpty(info.VersionName) ? info.VersionCode.ToString() : info.VersionName;
        var msg = Loc.F("updAvailableFmt", ver);
        if (!string.IsNullOrEmpty(info.Notes)) msg += "\n\n" + info.Notes;
        new Android.App.AlertDialog.Builder(this)
            .SetTitle(Loc.T("updTitle")).SetMessage(msg)
            .SetPositiveButton(Loc.T("updNow"), (_, _) => DoUpdate(info))
            .SetNegativeButton(Loc.T("updLater"), (_, _) => { })
            .Show();
    }

    /// <summary>
    /// Two-step flow: without install permission it only opens the settings page and returns, and
    /// the user must tap update again afterwards.
    /// </summary>
    async void DoUpdate(Updater.UpdateInfo info)
    {
        if (!Updater.CanInstall(this))
        {
            // 출처 불명 앱 설치 권한 → 설정 화면 안내 후, 돌아와서 다시 누르면 진행
            Android.Widget.Toast.MakeText(this, Loc.T("updNeedPerm"), ToastLength.Long)?.Show();
            try
            {
                StartActivity(new Intent(Android.Provider.Settings.ActionManageUnknownAppSources,
                    Android.Net.Uri.Parse("package:" + PackageName)).AddFlags(ActivityFlags.NewTask));
            }
            catch { }
            return;
        }
        // Non-cancelable dialog starts at 0 percent and is rewritten from each progress callback
        // p.
        var dlg = new Android.App.AlertDialog.Builder(this)
            .SetTitle(Loc.T("updTitle"))
            .SetMessage(Loc.F("updDownloadingFmt", 0))
            .SetCancelable(false)
            .Create();
        dlg.Show();
        // Progress callbacks are posted to the UI thread, and each SetMessage is wrapped so a
        // failed update of the dialog cannot break the download.
        var file = await Updater.DownloadAsync(this, info.ApkUrl, p =>
            RunOnUiThread(() => { try { dlg.SetMessage(Loc.F("updDownloadingFmt", p)); } catch { } }));
        try { dlg.Dismiss(); } catch { }
        // A null file means the download failed; the dialog is already dismissed above, so only
        // the toast is shown.
        if (file == null)
        {
            Android.Widget.Toast.MakeText(this, Loc.T("updFail"), ToastLength.Long)?.Show();
            return;
        }
        Android.Widget.Toast.MakeText(this, Loc.T("updInstalling"), ToastLength.Short)?.Show();
        Updater.InstallApk(this, file);
    }

    // 진단 로그 카드 표시 여부 — Dev 만 본다.
    void ApplyDevLogVisibility()
    {
        // Gone rather than Invisible, so the hidden log card takes no space in the scroll content.
        if (_logSection != null) _logSection.Visibility = Dev.IsDev ? ViewStates.Visible : ViewStates.Gone;
    }

    /// <summary>
    /// Dialog item indexes are used directly as language indexes, so Loc.LangNames order must match
    /// what AlarmPrefs.SetLang and Loc expect.
    /// </summary>
    void ShowLangPicker()
    {
        // 선택 → 저장 → Loc 동기화 → 화면 재생성
        new Android.App.AlertDialog.Builder(this)
            .SetTitle(Loc.T("langTitle"))
            .SetItems(Loc.LangNames, (_, e) =>
            {
                // Picking the current language does nothing, which avoids a needless Recreate.
                if (e.Which == Loc.Lang) return;
                AlarmPrefs.SetLang(e.Which);
                Loc.Sync();
                Recreate();
            })
            .SetNegativeButton(Loc.T("cancel"), (_, _) => { })
            .Show();
    }

    // 색 토큰 → 그라디언트/라운드 드로어블
    Android.Graphics.Drawables.GradientDrawable Grad(Color a, Color b, int radius, int dir, Color? stroke = null)
    {
        // dir: 0=위→아래, 1=좌상→우하, 2=왼쪽→오른쪽
        var o = dir == 2 ? Android.Graphics.Drawables.GradientDrawable.Orientation.LeftRight
             : dir == 1 ? Android.Graphics.Drawables.GradientDrawable.Orientation.TlBr
             : Android.Graphics.Drawables.GradientDrawable.Orientation.TopBottom;
        // Any dir other than 1 or 2 falls through to top-to-bottom; the stroke, when given, is
        // always 1dp wide.
        var g = new Android.Graphics.Drawables.GradientDrawable(o, new[] { a.ToArgb(), b.ToArgb() });
        g.SetCornerRadius(Dp(radius));
        if (stroke.HasValue) g.SetStroke(Dp(1), stroke.Value);
        return g;
    }
    /// <summary>
    /// Solid rounded shape used for pills and the language button; the radius is in dp and
    /// converted with Dp.
    /// </summary>
    Android.Graphics.Drawables.GradientDrawable Round(Color c, int radius, Color? stroke = null)
    {
        var g = new Android.Graphics.Drawables.GradientDrawable();
        g.SetColor(c.ToArgb());
        g.SetCornerRadius(Dp(radius));
        if (stroke.HasValue) g.SetStroke(Dp(1), stroke.Value);
        return g;
    }
    /// <summary>
    /// Used only for the status dot, recoloured green or red on every UpdateUi.
    /// </summary>
    Android.Graphics.Drawables.GradientDrawable Oval(Color c)
    {
        var g = new Android.Graphics.Drawables.GradientDrawable();
        g.SetShape(Android.Graphics.Drawables.ShapeType.Oval);
        g.SetColor(c.ToArgb());
        return g;
    }

    /// <summary>
    /// Any launch failure is swallowed, so a tap simply does nothing when no handler exists.
    /// </summary>
    void OpenUrl(string url)
    {
        try { StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)).AddFlags(ActivityFlags.NewTask)); } catch { }
    }

    /// <summary>
    /// Resume rebuilds everything from shared state, since preferences, Dev status and service
    /// state may have changed while another screen or settings page was shown.
    /// </summary>
    protected override void OnResume()
    {
        base.OnResume();
        // Subscribed here and removed in OnPause; a missing unsubscribe would stack a duplicate
        // handler on every resume.
        EventFeed.Changed += OnFeedChanged;
        Dev.Changed += OnDevChanged;
        SyncCollecting();
        RefreshFeed();
        RefreshNavs();
        RefreshProfile();
        ApplyDevLogVisibility();
        StartStatusTick();
        // 수집 중이면 저장된 설정대로 오버레이를 붙인다(권한 허용 후 돌아온 경우 포함)
        if (_collecting && AlarmPrefs.OverlayOn && Settings.CanDrawOverlays(this) && !OverlayController.IsShown)
            OverlayController.Show(this);
    }

    /// <summary>
    /// Unsubscribing first stops feed or Dev events from updating views while the activity is in
    /// the background.
    /// </summary>
    protected override void OnPause()
    {
        EventFeed.Changed -= OnFeedChanged;
        Dev.Changed -= OnDevChanged;
        StopStatusTick();
        base.OnPause();
    }

    /// <summary>
    /// Handler and tick are created once and reused, so RemoveCallbacks can find the exact same
    /// delegate.
    /// </summary>
    void StartStatusTick()
    {
        _statusHandler ??= new Handler(Looper.MainLooper!);
        // The tick reschedules itself every 4000 ms until StopStatusTick removes it; status text
        // is only refreshed while collecting.
        _statusTick ??= () =>
        {
            SyncCollecting();
            if (_collecting) UpdateUi(); // 수집 중에는 4초마다 상태 문구를 새로고침
            _statusHandler?.PostDelayed(_statusTick!, 4000);
        };
        // Clearing any pending tick before posting keeps a single chain running when OnResume
        // repeats.
        _statusHandler!.RemoveCallbacks(_statusTick);
        _statusHandler.PostDelayed(_statusTick, 4000);
    }

    /// <summary>
    /// Removes only the pending post; the handler and delegate are kept for the next
    /// StartStatusTick.
    /// </summary>
    void StopStatusTick()
    {
        if (_statusHandler != null && _statusTick != null) _statusHandler.RemoveCallbacks(_statusTick);
    }

    /// <summary>
    /// Feed events may come from other threads, so every refresh is posted to the UI thread.
    /// </summary>
    void OnFeedChanged() => RunOnUiThread(RefreshFeed);

    /// <summary>
    /// A Dev change can affect three things at once: log card visibility, log contents and the
    /// profile row.
    /// </summary>
    void OnDevChanged() => RunOnUiThread(() =>
    {
        ApplyDevLogVisibility();
        RefreshFeed();
        RefreshProfile();
    });

    // Dev.ProfileLine 이 있을 때만 프로필 행을 띄운다(없으면 행째 숨김)
    void RefreshProfile()
    {
        // Returns before OnCreate has built the row; an empty or null line hides the row entirely.
        if (_selfProfile == null) return;
        var line = Dev.ProfileLine();
        if (string.IsNullOrEmpty(line))
        {
            _selfProfile.Visibility = ViewStates.Gone;
            return;
        }
        _selfProfile.Text = "👤 " + line;
        _selfProfile.Visibility = ViewStates.Visible;
    }

    // 잠금 가드: 수집 시작 전이면 안내 후 false(탭 진행 금지)
    bool GateOk()
    {
        // Returns true without any message while collecting; otherwise shows the lock toast so the
        // caller can abort.
        if (_collecting) return true;
        Android.Widget.Toast.MakeText(this, Loc.T("gateLocked"), ToastLength.Short)?.Show();
        return false;
    }

    /// <summary>
    /// Only alpha changes (full or 0.45); the row stays clickable.
    /// </summary>
    void SetNavEnabled(Nav n, bool en) { if (n != null) n.Root.Alpha = en ? 1f : 0.45f; }
    // 수집 상태가 곧 기능 잠금 스위치.
    void RefreshGate()
    {
        // Besides dimming, this is where the overlay follows collection: shown on start when saved
        // on and permitted, hidden on stop.
        bool on = _collecting;
        SetNavEnabled(_mapNav, on);
        SetNavEnabled(_overlayNav, on);
        SetNavEnabled(_autoMoveNav, on);
        SetNavEnabled(_calibNav, on);
        SetNavEnabled(_alarmNav, on);
        if (on)
        {
            // 수집 중이면 저장된 설정대로 오버레이를 띄운다.
            if (AlarmPrefs.OverlayOn && Settings.CanDrawOverlays(this) && !OverlayController.IsShown)
                OverlayController.Show(this);
        }
        else
        {
            // 수집을 멈추면 오버레이를 숨긴다.
            try { OverlayController.Hide(); } catch { }
        }
    }

    /// <summary>
    /// A failed query counts as unrestricted, so EnsureBatteryExempt opens no settings page when
    /// the check itself throws.
    /// </summary>
    bool IsBatteryUnrestricted()
    {
        try
        {
            var pm = (Android.OS.PowerManager)GetSystemService(PowerService)!;
            return pm.IsIgnoringBatteryOptimizations(PackageName!);
        }
        catch { return true; }
    }

    /// <summary>
    /// Called after each manual start; once the exemption is granted it returns at once without any
    /// UI.
    /// </summary>
    void EnsureBatteryExempt()
    {
        // 제약 없이 실행(배터리 최적화 예외) 상태가 아니면 설정 화면을 띄운다.
        try
        {
            if (IsBatteryUnrestricted()) return; // 이미 부여됨 — 불필요한 창을 띄우지 않음
            var intent = new Intent(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations,
                Android.Net.Uri.Parse("package:" + PackageName));
            StartActivity(intent);
        }
        catch { }
    }

    // dev 전용 수집 로그 갱신(일반 사용자에게는 숨김).
    void RefreshFeed()
    {
        // The feed stays unchanged for non-Dev users, even when events arrive.
        if (_feed == null || !Dev.IsDev) return;
        var items = EventFeed.Snapshot();
        if (items.Count == 0) { _feed.Text = Loc.T("logEmpty"); return; }
        var sb = new StringBuilder();
        int n = 0;
        foreach (var e in items)
        {
            // The post-increment check caps output at the first 40 snapshot entries (n 0 to 39);
            // the 41st stops the loop.
            if (n++ >= 40) break;
            var t = DateTimeOffset.FromUnixTimeMilliseconds(e.WhenMs).ToLocalTime().ToString("HH:mm:ss");
            string tag = e.Kind == EventFeed.Kind.Alarm ? "🔔" : e.Kind == EventFeed.Kind.Push ? "↑" : "·";
            sb.Append(t).Append("  ").Append(tag).Append(' ').Append(e.Text).AppendLine();
        }
        _feed.Text = sb.ToString();
    }

    // ─── 수집 시작/정지 ───

    void StartCollector()
    {
        // 변조가 감지되면 시작하지 않는다.
        if (Integrity.Blocked)
        {
            Android.Widget.Toast.MakeText(this, Loc.T("tamperToast"), ToastLength.Long)?.Show();
            return;
        }
        // 유효 세션이 없으면 자동 시작하지 않고 로그인을 연다
        if (Auth.MinutesLeft() is null)
        {
            Android.Widget.Toast.MakeText(this, Loc.T("authNeedToast"), ToastLength.Long)?.Show();
            DoAuth();
            return;
        }
        // Prepare returns null when VPN consent is already held; otherwise the system consent
        // screen returns through OnActivityResult with ReqVpn.
        var intent = Android.Net.VpnService.Prepare(this);
        if (intent != null) StartActivityForResult(intent, ReqVpn);
        else OnVpnGranted();
    }

    /// <summary>
    /// Only the VPN consent request is handled; other request codes go only to the base call.
    /// </summary>
    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        if (requestCode != ReqVpn) return;
        if (resultCode == Result.Ok) OnVpnGranted();
        else
        {
            // A denied consent clears WasCollecting so SyncCollecting will not try to auto-resume
            // a start the user refused.
            _collecting = false;
            AlarmPrefs.SetWasCollecting(false); // 자동 재개 대상에서 제외
            UpdateUi();
            Android.Widget.Toast.MakeText(this, Loc.T("vpnDenied"), ToastLength.Long)?.Show();
        }
    }

    /// <summary>
    /// API 26 and up must use StartForegroundService; the flag is set at once without waiting for
    /// LwVpnService.Running.
    /// </summary>
    void OnVpnGranted()
    {
        var i = new Intent(this, typeof(LwVpnService));
        if ((int)Build.VERSION.SdkInt >= 26) StartForegroundService(i); else StartService(i);
        _collecting = true;
        // Start time opens the 15000 ms grace window in SyncCollecting, covering the gap before
        // the service reports Running.
        _startRequestedMs = Java.Lang.JavaSystem.CurrentTimeMillis();
        AlarmPrefs.SetWasCollecting(true);
        EventFeed.Add(EventFeed.Kind.Info, Loc.T("evStart"));
        UpdateUi();
        EnsureBatteryExempt();
    }

    // 서비스가 스스로 내려간 경우에도 화면 상태가 맞게 따라감 — 단, 의도적 시작(WasCollecting=true)이면
    // 시작 유예 시간 동안 Running 이 아직 false 여도 강제 해제하지 않는다.
    void SyncCollecting()
    {
        // Example: a start at t=0 with Running still false at t=4000 stays collecting; at t=16000
        // it is past the grace, so _collecting drops and an auto-resume may follow.
        bool running = LwVpnService.Running;
        long now = Java.Lang.JavaSystem.CurrentTimeMillis();

        // 시작 요청 직후 유예(StartGraceMs) — WasCollecting=true면 running false 여도 수집 중으로 유지
        if (!running && AlarmPrefs.WasCollecting && now - _startRequestedMs < StartGraceMs)
        {
            if (!_collecting) { _collecting = true; UpdateUi(); }
            return;
        }

        // Redraws only when the service state and the flag differ, so regular ticks do no layout
        // work.
        if (running != _collecting) { _collecting = running; UpdateUi(); }

        // Any not-running state past the grace window is handed to the resume check, which applies
        // its own guards.
        if (!running) EnsureCollectingIfIntended();
    }

    /// <summary>
    /// Guards run cheapest first; any failed condition leaves the service stopped without a
    /// message.
    /// </summary>
    void EnsureCollectingIfIntended()
    {
        if (!AlarmPrefs.WasCollecting) return;
        if (LwVpnService.Running) return;
        if (Integrity.Blocked) return;
        if (Auth.MinutesLeft() is null) return; // 세션 만료 — 재로그인 전엔 시작 불가
        long now = Java.Lang.JavaSystem.CurrentTimeMillis();
        if (now - _lastAutoResumeMs < 8000) return; // 서비스의 자동 재시작 간격보다 넉넉히
        // When VPN consent has been revoked no consent screen is shown here; the user must press
        // start to see it.
        if (Android.Net.VpnService.Prepare(this) != null) return; // VPN 권한 없으면 조용히 넘김
        // Both timestamps are updated, so the next tick sees a fresh grace window and the 8000 ms
        // throttle starts again.
        _lastAutoResumeMs = now;
        _startRequestedMs = now;
        var i = new Intent(this, typeof(LwVpnService));
        if ((int)Build.VERSION.SdkInt >= 26) StartForegroundService(i); else StartService(i);
        EventFeed.Add(EventFeed.Kind.Info, Loc.T("evResume"));
    }

    /// <summary>
    /// Stopping sends the STOP action to the service by StartService instead of stopping it
    /// directly.
    /// </summary>
    void StopCollector()
    {
        var intent = new Intent(this, typeof(LwVpnService));
        intent.SetAction("STOP");
        StartService(intent);
        _collecting = false;
        // Clearing WasCollecting before the next tick keeps SyncCollecting from holding the grace
        // state or auto-resuming.
        AlarmPrefs.SetWasCollecting(false);
        EventFeed.Add(EventFeed.Kind.Info, Loc.T("evStop"));
        UpdateUi();
    }

    /// <summary>
    /// Used as the main redraw after any _collecting change; it ends in RefreshGate, so calling it
    /// also shows or hides the overlay.
    /// </summary>
    void UpdateUi()
    {
        if (_toggle != null)
        {
            _toggle.Text = _collecting ? Loc.T("btnStop") : Loc.T("btnStart");
            _toggle.Background = _collecting
                ? Grad(Red, RedD, 14, 2) : Grad(Green, GreenD, 14, 2);
        }
        // Health is read even when stopped but is only used for the status text while collecting.
        var health = LwVpnService.Health;
        if (_status != null)
        {
            _status.Text = _collecting ? CollectingStatusText(health) : Loc.T("stopped");
            _status.SetTextColor(_collecting ? TextPri : TextSec);
        }
        if (_dot != null) _dot.Background = Oval(_collecting ? Green : Red);
        RefreshGate(); // 수집 상태에 따라 메뉴 활성/비활성
    }

    /// <summary>
    /// Any health value not listed, including normal operation, shows the plain collecting text.
    /// </summary>
    static string CollectingStatusText(CollectHealth h) => h switch
    {
        CollectHealth.WaitingGame => Loc.T("stWaitGame"),
        CollectHealth.NoTraffic => Loc.T("stNoTraffic"),
        CollectHealth.NativeFail => Loc.T("svcHealthNative"),
        _ => Loc.T("collecting"),
    };

    /// <summary>
    /// Sign-in progress, approval code and failure all go to the status text, which the next
    /// UpdateUi overwrites.
    /// </summary>
    async void DoAuth()
    {
        // 로그인 진행 상태는 상태 카드에 표시한다.
        if (_status != null) _status.Text = Loc.T("authStart");
        try
        {
            // The callback gets the approval code and the page URL; the code is shown on the
            // status card and the URL is opened in a browser.
            int rc = await Auth.RunAsync("https://api.mapservice.example", "https://mapservice.example", Loc.LangCodes[Loc.Lang], (code, url) =>
            {
                // 상태 카드에 승인 코드를 띄우고 브라우저로 인증 페이지를 연다.
                RunOnUiThread(() =>
                {
                    if (_status != null) _status.Text = Loc.F("authCodeFmt", code);
                });
                try { StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)).AddFlags(ActivityFlags.NewTask)); } catch { }
            });
            RunOnUiThread(() =>
            {
                // A result of 0 counts as success and starts collecting if not already running;
                // any other code is shown with authFailFmt.
                if (rc == 0)
                {
                    RefreshNavs();
                    if (!_collecting) StartCollector();
                    else UpdateUi();
                }
                else if (_status != null) _status.Text = Loc.F("authFailFmt", rc);
            });
        }
        catch (Exception ex)
        {
            RunOnUiThread(() => { if (_status != null) _status.Text = Loc.F("authErrFmt", ex.Message); });
        }
    }

    /// <summary>
    /// Permission is checked only when switching on; switching off always proceeds and hides the
    /// overlay.
    /// </summary>
    void ToggleOverlay()
    {
        if (!GateOk()) return;
        bool on = !AlarmPrefs.OverlayOn;
        if (on && !Android.Provider.Settings.CanDrawOverlays(this))
        {
            // 다른 앱 위에 표시 권한이 없으면 켜짐으로 저장만 하고 설정 화면을 안내한다
            // (권한을 허용하고 돌아오면 OnResume 에서 오버레이를 붙인다).
            AlarmPrefs.SetOverlayOn(true);
            RefreshNavs();
            Android.Widget.Toast.MakeText(this, Loc.T("ovPermToast"), ToastLength.Long)?.Show();
            try
            {
                StartActivity(new Intent(Android.Provider.Settings.ActionManageOverlayPermission,
                    Android.Net.Uri.Parse("package:" + PackageName)));
            }
            catch { }
            return;
        }
        AlarmPrefs.SetOverlayOn(on);
        RefreshNavs();
        if (on) OverlayController.Show(this);
        else OverlayController.Hide();
        Android.Widget.Toast.MakeText(this, on ? Loc.T("ovOnToast") : Loc.T("ovOffToast"), ToastLength.Short)?.Show();
    }

    // 자동 이동 켬/끔. 켤 땐 접근성 서비스 확인 + 권한 안내
    void ToggleAutoMove()
    {
        if (!GateOk()) return;
        // Current state is judged like RefreshNavs: with the preference saved on but no service, a
        // tap counts as turning on and leads to the accessibility prompt.
        bool on = !(AlarmPrefs.AutoMoveOn && LwAccessibilityService.Instance != null);
        if (!on)
        {
            AlarmPrefs.SetAutoMoveOn(false);
            RefreshNavs();
            Android.Widget.Toast.MakeText(this, Loc.T("amOffToast"), ToastLength.Short)?.Show();
            return;
        }
        AlarmPrefs.SetAutoMoveOn(true);
        if (LwAccessibilityService.Instance == null) PromptAccessibility();
        else if (!AlarmPrefs.Calibrated) Android.Widget.Toast.MakeText(this, Loc.T("amNeedCalib"), ToastLength.Long)?.Show();
        else Android.Widget.Toast.MakeText(this, Loc.T("amOnToast"), ToastLength.Short)?.Show();
        RefreshNavs();
    }

    /// <summary>
    /// On Android 13 and up the dialog offers app info first, with accessibility settings as the
    /// neutral button; older versions get only the accessibility button.
    /// </summary>
    void PromptAccessibility()
    {
        bool restricted = (int)Build.VERSION.SdkInt >= 33; // Android 13+ = 제한된 설정 대상
        var b = new Android.App.AlertDialog.Builder(this)
            .SetTitle(Loc.T("accTitle"))
            .SetMessage(restricted ? Loc.T("accRestrictedMsg") : Loc.T("accPlainMsg"))
            .SetNegativeButton(Loc.T("cancel"), (_, _) => { });
        if (restricted)
            b.SetPositiveButton(Loc.T("accOpenAppInfo"), (_, _) => OpenAppInfo())
             .SetNeutralButton(Loc.T("accOpenAcc"), (_, _) => OpenAccessibility());
        else
            b.SetPositiveButton(Loc.T("accOpenAcc"), (_, _) => OpenAccessibility());
        b.Show();
    }

    /// <summary>
    /// Opens this app's details page; launch failures are ignored.
    /// </summary>
    void OpenAppInfo()
    {
        try
        {
            StartActivity(new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings,
                Android.Net.Uri.Parse("package:" + PackageName)).AddFlags(ActivityFlags.NewTask));
        }
        catch { }
    }

    /// <summary>
    /// Opens the system accessibility list; the user must find and enable the service there.
    /// </summary>
    void OpenAccessibility()
    {
        try { StartActivity(new Intent(Android.Provider.Settings.ActionAccessibilitySettings).AddFlags(ActivityFlags.NewTask)); } catch { }
    }

    // 화면 좌표 보정(오버레이 권한 필요). 도구 메뉴에서 실행
    void StartCalibration()
    {
        // Calibration needs overlay permission; without it the user gets the permission dialog
        // instead, and must start calibration again afterwards.
        if (!Android.Provider.Settings.CanDrawOverlays(this))
        {
            PromptOverlayPermission();
            return;
        }
        Android.Widget.Toast.MakeText(this, Loc.T("calibStart"), ToastLength.Long)?.Show();
        CalibrationOverlay.Start(this);
    }

    /// <summary>
    /// The dialog only leads to settings; nothing here resumes calibration once permission is
    /// granted.
    /// </summary>
    void PromptOverlayPermission()
    {
        new Android.App.AlertDialog.Builder(this)
            .SetTitle(Loc.T("ovPermTitle"))
            .SetMessage(Loc.T("ovPermMsg"))
            .SetPositiveButton(Loc.T("goSettings"), (_, _) => OpenOverlaySettings())
            .SetNegativeButton(Loc.T("cancel"), (_, _) => { })
            .Show();
    }

    /// <summary>
    /// The first attempt targets this package's own permission page.
    /// </summary>
    void OpenOverlaySettings()
    {
        try
        {
            StartActivity(new Intent(Android.Provider.Settings.ActionManageOverlayPermission,
                Android.Net.Uri.Parse("package:" + PackageName)).AddFlags(ActivityFlags.NewTask));
        }
        catch
        {
            // The fallback drops the package URI and the NewTask flag and opens the general
            // overlay permission screen; a second failure is ignored.
            try { StartActivity(new Intent(Android.Provider.Settings.ActionManageOverlayPermission)); } catch { }
        }
    }
}
