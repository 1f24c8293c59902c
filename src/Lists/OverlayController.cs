/*
 * Keeps one floating window over other apps that switches between a small round bubble and a wider
 * panel listing collected map items of the selected kind. Show stores a context and posts window
 * creation to the main looper. AddView builds the view tree, adds it through the window manager,
 * then starts a refresh loop that runs every 4 seconds while the window is shown. All state is
 * held in static fields shared by the touch handlers, chip clicks and sliders, so view work is
 * routed through _handler onto the main thread. Style settings read from AlarmPrefs are applied by
 * resizing layout params rather than scaling the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using LastWar.Collector.Alarms;
using Orientation = Android.Widget.Orientation;

namespace LastWar.Collector.Lists
{
    /// 수집 통합 목록의 "떠있는 윈도우" (알람 목록 디자인 계승).
    /// 접힘 = 동기화 도우미 플로팅 🎯, 펼침 = 수집 목록 패널(유형 필터·목록).
    /// 카드를 누르면 좌표창 이동, ✕로 삭제. 투명도/크기/잠금/드래그 이동.
    public static class OverlayController
    {
        /// <summary>
        /// Tag for the Warn log calls made when the window cannot be shown.
        /// </summary>
        const string TAG = "LWCollector";
        const long ImminentMin = 20;
        /// <summary>
        /// Set by Show; AddView, RefreshData and Dp all depend on it being non-null.
        /// </summary>
        static Context? _ctx;
        /// <summary>
        /// Obtained in AddView and reused by ApplyStyle, the drag handlers and Hide's removal.
        /// </summary>
        static IWindowManager? _wm;
        /// <summary>
        /// Created on the first Show that has permission; until then Hide and ApplyStyleIfShown
        /// return without doing anything.
        /// </summary>
        static Handler? _handler;
        static View? _root;
        /// <summary>
        /// The window's layout params; X and Y are the window's offset from the top-left corner,
        /// rewritten by both drag handlers.
        /// </summary>
        static WindowManagerLayoutParams? _lp;
        /// <summary>
        /// _shown blocks a second AddView and stops the refresh loop when false; _expanded picks
        /// bubble or panel and decides whether RefreshData rebuilds the list.
        /// </summary>
        static bool _shown, _expanded;
        /// <summary>
        /// Selected kind; drives the header text, which chip is highlighted and which items are
        /// listed.
        /// </summary>
        static MapKind _kind = MapKind.Zombie;
        /// <summary>
        /// Each chip paired with its kind so RepaintChips can restyle all of them after a
        /// selection.
        /// </summary>
        static readonly List<(TextView View, MapKind Kind)> _chips = new();

        /// <summary>
        /// Kept after BuildRoot so SetExpanded, ApplyStyle and RefreshData can reach these views
        /// later.
        /// </summary>
        static LinearLayout? _panel, _listBox, _settingsBox;
        static FrameLayout? _bubble;
        static TextView? _header, _badge, _bubbleText;
        static ScrollView? _scroll;

        /// <summary>
        /// One set of gesture state shared by the header drag and the bubble touch handlers: the
        /// raw touch-down point, the window position at touch-down, and whether the bubble passed
        /// the drag threshold.
        /// </summary>
        static float _downX, _downY;
        static int _origX, _origY;
        static bool _moved;

        // Settings 매칭 팔레트.
        static readonly Color OvAccent2 = Color.Argb(255, 122, 169, 255);
        /// <summary>
        /// Red marks expired rows, amber marks rows ending within five minutes, dim is used for
        /// labels and the empty message.
        /// </summary>
        static readonly Color OvAmber = Color.Argb(255, 255, 184, 77);
        static readonly Color OvRed = Color.Argb(255, 236, 92, 92);
        static readonly Color OvDim = Color.Argb(255, 150, 160, 180);

        /// <summary>
        /// True from a successful AddView until Hide's posted removal runs.
        /// </summary>
        public static bool IsShown => _shown;

        /// <summary>
        /// MapList.Init runs before the permission check, so it happens even when the overlay
        /// cannot be drawn. Without overlay permission only a warning is logged and no handler is
        /// created.
        /// </summary>
        public static void Show(Context ctx)
        {
            _ctx = ctx.ApplicationContext ?? ctx;
            MapList.Init(_ctx);
            if (!Settings.CanDrawOverlays(_ctx))
            {
                Android.Util.Log.Warn(TAG, "overlay 권한 없음");
                return;
            }
            // The handler is made once and reused; AddView is posted so Show may be called off the
            // main thread, and an exception inside it is only logged, leaving _shown false.
            _handler ??= new Handler(Looper.MainLooper!);
            _handler.Post(() =>
            {
                try { AddView(); }
                catch (Exception ex) { Android.Util.Log.Warn(TAG, "overlay show: " + ex.Message); }
            });
        }

        public static void Hide()
        {
            // Removal is posted to the same handler, so it runs after any Show still queued; a
            // failing RemoveView is ignored and the fields are cleared anyway, which also ends the
            // refresh loop on its next tick.
            var h = _handler;
            if (h == null) return;
            h.Post(() =>
            {
                try { if (_root != null && _wm != null) _wm.RemoveView(_root); }
                catch { }
                _root = null;
                _shown = false;
            });
        }

        /// 설정(투명도/크기/잠금) 변경을 창에 즉시 반영.
        public static void ApplyStyleIfShown()
        {
            // Skips the post when the window is not shown; exceptions from ApplyStyle are
            // swallowed.
            var h = _handler;
            if (h == null || !_shown) return;
            h.Post(() => { try { ApplyStyle(); } catch { } });
        }

        /// <summary>
        /// Multiplies by display density and truncates toward zero; with density 2.75, Dp(56) gives
        /// 154 pixels.
        /// </summary>
        static int Dp(int v) => (int)(v * _ctx!.Resources!.DisplayMetrics!.Density);

        static void AddView()
        {
            // Returning when already shown means repeated Show calls add only one window.
            if (_shown || _ctx == null) return;
            _wm = _ctx.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();

            _root = BuildRoot();
            // WrapContent sizes the window to whichever of bubble or panel is visible.
            // NotFocusable keeps key input with the app underneath, and LayoutNoLimits lets
            // dragging move the window partly off screen. The first position is 8dp from the left
            // and 120dp from the top.
            _lp = new WindowManagerLayoutParams(
                ViewGroup.LayoutParams.WrapContent,
                ViewGroup.LayoutParams.WrapContent,
                WindowManagerTypes.ApplicationOverlay,
                WindowManagerFlags.NotFocusable | WindowManagerFlags.LayoutNoLimits,
                Format.Translucent)
            {
                Gravity = GravityFlags.Left | GravityFlags.Top,
                X = Dp(8),
                Y = Dp(120),
            };
            _wm.AddView(_root, _lp);
            _shown = true;

            // These steps need _wm and _lp, so they follow AddView: collapse to the bubble, which
            // also fills the badge, then apply size and lock flags, then start the refresh loop.
            SetExpanded(false);
            ApplyStyle();
            ScheduleRefresh();
        }

        static View BuildRoot()
        {
            // Bubble and panel are siblings in one vertical layout; SetExpanded hides one of them
            // so the window wraps the other.
            var root = new LinearLayout(_ctx!) { Orientation = Orientation.Vertical };

            // 접힘: 플로팅 도우미 🎯
            _bubble = new FrameLayout(_ctx!);
            // Diagonal two-color gradient, clipped to an oval for the round bubble.
            var bbg = new GradientDrawable(GradientDrawable.Orientation.TlBr, new int[] {
                unchecked((int)0xFF4E8DFF), unchecked((int)0xFF9B6BFF) });
            bbg.SetShape(ShapeType.Oval);
            _bubble.Background = bbg;
            _bubble.Elevation = Dp(6);
            _bubble.LayoutParameters = new LinearLayout.LayoutParams(Dp(56), Dp(56));
            _bubbleText = new TextView(_ctx!) { Text = "🎯", TextSize = 22 };
            _bubbleText.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent)
            { Gravity = GravityFlags.Center };
            _bubbleText.Gravity = GravityFlags.Center;
            _bubble.AddView(_bubbleText);
            // The badge starts empty and hidden and sits at the bubble's top-right corner;
            // UpdateBadge fills it and makes it visible.
            _badge = new TextView(_ctx!) { Text = "", TextSize = 10 };
            _badge.SetTextColor(Color.White);
            _badge.SetTypeface(null, TypefaceStyle.Bold);
            _badge.Gravity = GravityFlags.Center;
            _badge.SetPadding(Dp(5), Dp(1), Dp(5), Dp(1));
            var bb = new GradientDrawable();
            bb.SetShape(ShapeType.Oval);
            bb.SetColor(OvRed);
            bb.SetStroke(Dp(1), Color.Argb(255, 14, 20, 40));
            _badge.Background = bb;
            _badge.Visibility = ViewStates.Gone;
            _badge.LayoutParameters = new FrameLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
            { Gravity = GravityFlags.Right | GravityFlags.Top };
            _bubble.AddView(_badge);
            // The bubble gets a touch handler that tells a tap from a drag instead of a Click
            // handler, so it can be moved and opened with one view.
            AttachBubbleTouch(_bubble);
            root.AddView(_bubble);

            // 펼침: 수집 목록 패널
            _panel = new LinearLayout(_ctx!) { Orientation = Orientation.Vertical };
            _panel.Background = RoundBg(0xF20E1428L, radius: 20, stroke: 0x22FFFFFFL);
            _panel.SetPadding(Dp(14), Dp(13), Dp(14), Dp(13));
            _panel.Elevation = Dp(8);
            // Base panel width of 304dp; ApplyStyle rewrites it from the width setting.
            _panel.LayoutParameters = new LinearLayout.LayoutParams(Dp(304), ViewGroup.LayoutParams.WrapContent);

            // 머리: 도우미 / 제목 .. ⚙ 설정 ⌄ 접기
            var head = new LinearLayout(_ctx!) { Orientation = Orientation.Horizontal };
            head.SetGravity(GravityFlags.CenterVertical);
            var pill = new TextView(_ctx!) { Text = "도우미", TextSize = 10 };
            pill.SetTextColor(OvAccent2);
            pill.SetTypeface(null, TypefaceStyle.Bold);
            pill.SetPadding(Dp(8), Dp(3), Dp(8), Dp(3));
            pill.Background = RoundBg(0x284E8DFF, radius: 8);
            {
                var lpb = new LinearLayout.LayoutParams(
                    ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                lpb.RightMargin = Dp(8);
                pill.LayoutParameters = lpb;
            }
            head.AddView(pill);
            _header = new TextView(_ctx!) { Text = "임박 항목", TextSize = 14 };
            _header.SetTextColor(Color.White);
            _header.SetTypeface(null, TypefaceStyle.Bold);
            // Weight 1 lets the header take the leftover width, pushing the gear and fold controls
            // to the right edge.
            head.AddView(_header, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));
            var gear = new TextView(_ctx!) { Text = "⚙", TextSize = 15 };
            gear.SetTextColor(OvAccent2);
            gear.SetPadding(Dp(6), 0, Dp(10), 0);
            gear.Click += (_, _) =>
            {
                // Toggles the settings sliders below the list between visible and gone.
                if (_settingsBox != null)
                    _settingsBox.Visibility = _settingsBox!.Visibility == ViewStates.Visible
                        ? ViewStates.Gone : ViewStates.Visible;
            };
            head.AddView(gear);
            var fold = new TextView(_ctx!) { Text = "⌄ 접기", TextSize = 13 };
            fold.SetTextColor(OvAccent2);
            fold.Click += (_, _) => SetExpanded(false);
            head.AddView(fold);
            // Dragging on the header row moves the whole window.
            AttachDrag(head);
            _panel.AddView(head);

            // 분류 칩
            _chips.Clear();
            var chips = new LinearLayout(_ctx!) { Orientation = Orientation.Horizontal };
            chips.SetPadding(0, Dp(6), 0, Dp(6));
            chips.AddView(Chip("좀비킹", MapKind.Zombie));
            chips.AddView(Chip("유령", MapKind.Ghost));
            chips.AddView(Chip("임무", MapKind.Mission));
            chips.AddView(Chip("실드", MapKind.Shield));
            chips.AddView(Chip("채집", MapKind.Resource));
            chips.AddView(Chip("관심", MapKind.Watch));
            chips.AddView(Chip("유물", MapKind.Relic));
            // Horizontal scrolling lets all seven chips fit inside the panel's width.
            var hscroll = new HorizontalScrollView(_ctx!) { HorizontalScrollBarEnabled = false };
            hscroll.AddView(chips);
            _panel.AddView(hscroll);

            // 목록 스크롤(고정 높이, 크기 적용에서 재조정)
            var scroll = new ScrollView(_ctx!);
            // Full panel width and a base height of 240dp; ApplyStyle rescales the height.
            scroll.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, Dp(240));
            _scroll = scroll;
            _listBox = new LinearLayout(_ctx!) { Orientation = Orientation.Vertical };
            scroll.AddView(_listBox);
            _panel.AddView(scroll);

            // 설정(알람 스타일 슬라이더, 펼침 시 설정 버튼으로 토글)
            _settingsBox = new LinearLayout(_ctx!) { Orientation = Orientation.Vertical };
            _settingsBox.SetPadding(0, Dp(8), 0, 0);
            // Hidden until the gear is tapped.
            _settingsBox.Visibility = ViewStates.Gone;

            var opL = new TextView(_ctx!) { Text = $"투명도 {AlarmPrefs.OverlayAlpha}%", TextSize = 12 };
            opL.SetTextColor(OvDim);
            _settingsBox.AddView(opL);
            // Progress 0 to 70 maps to opacity 30 to 100 percent: a stored 85 starts the bar at
            // 55, and dragging to 40 saves 70.
            var opS = OvSeek(70, AlarmPrefs.OverlayAlpha - 30);
            opS.ProgressChanged += (_, e) =>
            {
                // Only changes made by the user are saved and applied; setting progress from code
                // is ignored.
                if (!e.FromUser) return;
                int v = 30 + e.Progress;
                AlarmPrefs.SetOverlayAlpha(v);
                opL.Text = $"투명도 {v}%";
                ApplyStyle();
            };
            _settingsBox.AddView(opS);

            // 크기 = 좌우 폭 + 상하 높이 (루트 X/Y 배율은 실측상 전혀 안 커졌음 →
            // 코드가 이미 갖고 있던 리플로우 폭/높이 방식으로 확실하게 조절)
            var szL = new TextView(_ctx!) { Text = $"좌우 폭 {AlarmPrefs.OverlayScale}%", TextSize = 12 };
            szL.SetTextColor(OvDim);
            szL.SetPadding(0, Dp(6), 0, 0);
            _settingsBox.AddView(szL);
            // Progress 0 to 40 maps to width 60 to 100 percent; 25 saves 85.
            var szS = OvSeek(40, AlarmPrefs.OverlayScale - 60);
            szS.ProgressChanged += (_, e) =>
            {
                if (!e.FromUser) return;
                int v = 60 + e.Progress;
                AlarmPrefs.SetOverlayScale(v);
                szL.Text = $"좌우 폭 {v}%";
                ApplyStyle();
            };
            _settingsBox.AddView(szS);

            var htL = new TextView(_ctx!) { Text = $"상하 높이 {AlarmPrefs.OverlayHeight}%", TextSize = 12 };
            htL.SetTextColor(OvDim);
            htL.SetPadding(0, Dp(6), 0, 0);
            _settingsBox.AddView(htL);
            // Progress 0 to 130 maps to list height 50 to 180 percent; 100 saves 150.
            var htS = OvSeek(130, AlarmPrefs.OverlayHeight - 50);
            htS.ProgressChanged += (_, e) =>
            {
                if (!e.FromUser) return;
                int v = 50 + e.Progress;
                AlarmPrefs.SetOverlayHeight(v);
                htL.Text = $"상하 높이 {v}%";
                ApplyStyle();
            };
            _settingsBox.AddView(htS);

            _panel.AddView(_settingsBox);

            root.AddView(_panel);
            return root;
        }

        /// <summary>
        /// The starting progress is clamped to 0..max, so a stored value outside the slider's range
        /// pins the thumb at an end.
        /// </summary>
        static SeekBar OvSeek(int max, int prog)
        {
            var s = new SeekBar(_ctx!);
            s.Max = max;
            s.Progress = Math.Clamp(prog, 0, max);
            s.ProgressTintList = ColorStateList.ValueOf(Color.Argb(255, 0x4e, 0x8d, 0xff));
            s.ThumbTintList = ColorStateList.ValueOf(Color.Argb(255, 0x9b, 0x6b, 0xff));
            s.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            return s;
        }

        /// <summary>
        /// Registers the chip in _chips before painting it, so selection can restyle it. A tap
        /// selects its kind, repaints every chip so only one is highlighted, and rebuilds the list.
        /// </summary>
        static TextView Chip(string label, MapKind kind)
        {
            var t = new TextView(_ctx!) { Text = label, TextSize = 13 };
            t.SetPadding(Dp(12), Dp(6), Dp(12), Dp(6));
            var lp = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            lp.RightMargin = Dp(6);
            t.LayoutParameters = lp;
            _chips.Add((t, kind));
            PaintChip(t, kind);
            t.Click += (_, _) => { _kind = kind; RepaintChips(); RefreshData(); };
            return t;
        }

        static void PaintChip(TextView t, MapKind kind)
        {
            // The selected chip gets a gradient and a little elevation; the others get a
            // translucent fill with a thin outline.
            bool sel = _kind == kind;
            t.SetTextColor(sel ? Color.White : Color.Argb(255, 0xA5, 0xAC, 0xBC));
            t.Background = sel
                ? GradBg(0xFF4E8DFFL, 0xFF2F6BFFL, 13, 1)
                : RoundBg(0x14FFFFFFL, 13, stroke: 0x1AFFFFFFL);
            t.Elevation = sel ? Dp(2) : 0;
        }

        static void RepaintChips()
        {
            foreach (var (t, kind) in _chips) PaintChip(t, kind);
        }

        /// <summary>
        /// Colors are packed ARGB in a long with the radius in dp. The fill is cast to int, keeping
        /// the low 32 bits. The stroke is split into bytes by shifting: alpha from bits 24 to 31,
        /// then red, green and blue. A stroke of zero means no outline.
        /// </summary>
        static GradientDrawable RoundBg(long argb, int radius = 14, long stroke = 0)
        {
            var d = new GradientDrawable();
            d.SetCornerRadius(Dp(radius));
            d.SetColor((int)argb);
            if (stroke != 0)
                d.SetStroke(Dp(1), Color.Argb((int)((stroke >> 24) & 0xFF),
                    (int)((stroke >> 16) & 0xFF), (int)((stroke >> 8) & 0xFF), (int)(stroke & 0xFF)));
            return d;
        }

        static GradientDrawable GradBg(long a, long b, int radius, int dir)
        {
            // A dir of 2 runs left to right and 1 runs diagonally from top-left; any other value
            // runs top to bottom.
            var orient = dir == 2 ? GradientDrawable.Orientation.LeftRight
                : dir == 1 ? GradientDrawable.Orientation.TlBr : GradientDrawable.Orientation.TopBottom;
            var d = new GradientDrawable(orient, new[] { (int)a, (int)b });
            d.SetCornerRadius(Dp(radius));
            return d;
        }

        // ---------- 크기/잠금 적용(알람 OverlayController 기법 이식) ----------
        // 좌우=창 폭 + 상하=목록 높이로 전체 높이까지 반응.
        static void ApplyStyle()
        {
            // Does nothing before the view tree exists.
            if (_root == null)
                return;
            // Opacity is clamped to 30..100 and divided by 100, so 85 becomes 0.85.
            _root.Alpha = Math.Clamp(AlarmPrefs.OverlayAlpha, 30, 100) / 100f;
            // Scale is reset to 1 so only layout sizes change the window's size.
            _root.ScaleX = 1f;
            _root.ScaleY = 1f;

            // The width factor drives the bubble, its icon and the panel; at 75 percent w is 0.75,
            // the bubble becomes Dp(42), the icon text 16.5 and the panel Dp(228). Rounding
            // happens before the dp conversion.
            float w = Math.Clamp(AlarmPrefs.OverlayScale, 60, 100) / 100f;
            if (_bubble != null)
            {
                int dim = Dp((int)Math.Round(56f * w));
                var bLp = _bubble.LayoutParameters;
                if (bLp != null)
                {
                    bLp.Width = dim;
                    bLp.Height = dim;
                    _bubble.LayoutParameters = bLp;
                }
            }
            if (_bubbleText != null)
                _bubbleText.TextSize = 22f * w;

            if (_panel != null)
            {
                var pLp = _panel.LayoutParameters;
                if (pLp != null)
                {
                    pLp.Width = Dp((int)Math.Round(304f * w));
                    _panel.LayoutParameters = pLp;
                }
            }
            if (_scroll != null)
            {
                // The height factor only changes the list area; at 150 percent the list is 360dp
                // tall.
                float h = Math.Clamp(AlarmPrefs.OverlayHeight, 50, 180) / 100f;
                var sLp = _scroll.LayoutParameters;
                if (sLp != null)
                {
                    sLp.Height = Dp((int)Math.Round(240f * h));
                    _scroll.LayoutParameters = sLp;
                }
            }

            // Flags are rebuilt from the base set on each call so unlocking can remove
            // NotTouchable. While locked, touches pass through the window, so drags and taps on it
            // do nothing. A failed window update is ignored.
            _root.RequestLayout();
            if (_lp != null && _wm != null)
            {
                var baseFlags = WindowManagerFlags.NotFocusable | WindowManagerFlags.LayoutNoLimits;
                _lp.Flags = AlarmPrefs.OverlayLocked
                    ? baseFlags | WindowManagerFlags.NotTouchable
                    : baseFlags;
                try { _wm.UpdateViewLayout(_root, _lp); }
                catch { /* 창 갱신 실패 무시 */ }
            }
        }

        static void SetExpanded(bool expanded)
        {
            // Shows exactly one of bubble and panel, then refreshes; when collapsed the refresh
            // still updates the badge and header but skips the list.
            _expanded = expanded;
            if (_bubble != null) _bubble.Visibility = expanded ? ViewStates.Gone : ViewStates.Visible;
            if (_panel != null) _panel.Visibility = expanded ? ViewStates.Visible : ViewStates.Gone;
            RefreshData();
        }

        /// 머리줄 드래그로 오버레이 이동(화면 좌표 기준).
        static void AttachDrag(View v)
        {
            // Moves the window by the raw screen distance from the touch-down point, with no tap
            // threshold, and marks every event handled.
            v.Touch += (_, e) =>
            {
                switch (e.Event!.Action)
                {
                    case MotionEventActions.Down:
                        _downX = e.Event.RawX; _downY = e.Event.RawY;
                        _origX = _lp!.X; _origY = _lp.Y; _moved = false;
                        e.Handled = true;
                        break;
                    case MotionEventActions.Move:
                        _lp!.X = _origX + (int)(e.Event.RawX - _downX);
                        _lp.Y = _origY + (int)(e.Event.RawY - _downY);
                        try { _wm!.UpdateViewLayout(_root, _lp); } catch { }
                        e.Handled = true;
                        break;
                    default:
                        e.Handled = true;
                        break;
                }
            };
        }

        /// <summary>
        /// Uses the same move logic as the header drag, but also tracks whether the finger went
        /// more than 6dp on either axis. At density 3 the threshold is 18 pixels, so a 10-pixel
        /// wobble still counts as a tap on release. The window follows the finger even below the
        /// threshold.
        /// </summary>
        static void AttachBubbleTouch(View v)
        {
            v.Touch += (_, e) =>
            {
                switch (e.Event!.Action)
                {
                    case MotionEventActions.Down:
                        _downX = e.Event.RawX; _downY = e.Event.RawY;
                        _origX = _lp!.X; _origY = _lp.Y; _moved = false;
                        e.Handled = true;
                        break;
                    case MotionEventActions.Move:
                        int dx = (int)(e.Event.RawX - _downX);
                        int dy = (int)(e.Event.RawY - _downY);
                        if (Math.Abs(dx) > Dp(6) || Math.Abs(dy) > Dp(6)) _moved = true;
                        _lp!.X = _origX + dx;
                        _lp.Y = _origY + dy;
                        try { _wm!.UpdateViewLayout(_root, _lp); } catch { }
                        e.Handled = true;
                        break;
                    case MotionEventActions.Up:
                        // Only a release without a drag opens the panel; _moved is reset on each
                        // touch-down.
                        if (!_moved) SetExpanded(true);
                        e.Handled = true;
                        break;
                    default:
                        e.Handled = true;
                        break;
                }
            };
        }

        /// <summary>
        /// Repeats every 4000 ms by scheduling itself again after each run; a tick that finds
        /// _shown false stops the chain. Exceptions during a refresh are swallowed so the loop
        /// keeps going.
        /// </summary>
        static void ScheduleRefresh()
        {
            _handler?.PostDelayed(() =>
            {
                if (!_shown) return;
                try { RefreshData(); } catch { }
                ScheduleRefresh();
            }, 4000);
        }

        static void UpdateBadge()
        {
            if (_badge == null) return;
            // Each kind's filter set comes from AlarmPrefs under the kind's name, and only items
            // passing it are counted.
            var mSubs = AlarmPrefs.KindFilterSet("Mission");
            var gSubs = AlarmPrefs.KindFilterSet("Ghost");
            // Counts imminent Mission and Ghost items; three missions and two ghosts show "5", and
            // anything above 9 shows "9+".
            int n = MapList.Snapshot(MapKind.Mission).Count(it => Imminent(it.EndMs) && MapList.MatchesFilter(it, mSubs))
                  + MapList.Snapshot(MapKind.Ghost).Count(it => Imminent(it.EndMs) && MapList.MatchesFilter(it, gSubs));
            _badge.Visibility = n > 0 ? ViewStates.Visible : ViewStates.Gone;
            _badge.Text = n > 9 ? "9+" : n.ToString();
        }

        static void RefreshData()
        {
            if (_ctx == null) return;
            UpdateBadge();
            if (_header != null)
                _header.Text = _kind switch
                {
                    MapKind.Zombie => "좀비킹",
                    MapKind.Ghost => "유령임무",
                    MapKind.Mission => "반짝이는임무",
                    MapKind.Shield => "실드",
                    MapKind.Resource => "채집지",
                    MapKind.Watch => "관심기지",
                    _ => "유물",
                };
            // When collapsed, only the badge and header are updated.
            if (!_expanded || _listBox == null) return;

            // The list is rebuilt from scratch on every refresh.
            _listBox.RemoveAllViews();
            var subs = AlarmPrefs.KindFilterSet(_kind.ToString());
            var rows = MapList.Snapshot(_kind).Where(it => MapList.MatchesFilter(it, subs));
            // Only Mission and Ghost items are ordered by time left; the other kinds keep the
            // order Snapshot returns.
            if (_kind == MapKind.Mission || _kind == MapKind.Ghost)
                rows = rows.OrderBy(it => RemainRank(it.EndMs)); // 시간순, 시간 없는 것 뒤로
            var list = rows.ToList();
            if (list.Count == 0)
            {
                _listBox.AddView(EmptyText("수집된 항목 없음 — 지도를 열면 채워집니다"));
                return;
            }
            // At most 15 rows: the check runs before the increment, so the sixteenth item stops
            // the loop.
            int shown = 0;
            foreach (var it in list)
            {
                if (shown++ >= 15) break;
                _listBox.AddView(RowView(it));
            }
        }

        /// <summary>
        /// Imminent means at most ImminentMin minutes left. Items with no end time, a non-positive end
        /// time, or an end already past also count as imminent.
        /// </summary>
        static bool Imminent(long? endMs) =>
            endMs is not { } e || e <= 0 || e - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() <= ImminentMin * 60_000;

        /// <summary>
        /// Missing or non-positive end times rank at long.MaxValue, so they sort last; items
        /// already past have a negative rank and sort first.
        /// </summary>
        static long RemainRank(long? endMs) =>
            endMs is not { } e || e <= 0 ? long.MaxValue : e - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        static TextView EmptyText(string text)
        {
            var t = new TextView(_ctx!) { Text = text, TextSize = 12 };
            t.SetTextColor(OvDim);
            t.SetPadding(Dp(4), Dp(12), Dp(4), Dp(10));
            return t;
        }

        /// 카드: 이모지 · (제목/좌표) · 남은시간 · ➤(이동/복사) · ✕(삭제).
        static View RowView(MapItem it)
        {
            var row = new LinearLayout(_ctx!) { Orientation = Orientation.Horizontal };
            row.SetGravity(GravityFlags.CenterVertical);
            row.Background = RoundBg(0x0DFFFFFFL, radius: 12, stroke: 0x14FFFFFFL);
            row.SetPadding(Dp(10), Dp(9), Dp(10), Dp(9));
            var rlp = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            rlp.TopMargin = Dp(7);
            row.LayoutParameters = rlp;

            var emoji = new TextView(_ctx!) { Text = Emoji(it.Kind), TextSize = 16 };
            { var lp2 = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
              lp2.RightMargin = Dp(9); emoji.LayoutParameters = lp2; }
            row.AddView(emoji);

            var col = new LinearLayout(_ctx!) { Orientation = Orientation.Vertical };
            var title = new TextView(_ctx!) { Text = Title(it), TextSize = 13 };
            title.SetTextColor(Color.Argb(255, 0xE4, 0xE8, 0xF0));
            title.SetTypeface(null, TypefaceStyle.Bold);
            col.AddView(title);
            // The server suffix appears only when the server number is positive.
            string srv = it.Server > 0 ? $"   ·   s{it.Server}" : "";
            var coord = new TextView(_ctx!) { Text = $"({it.X}, {it.Y}){srv}", TextSize = 11 };
            coord.SetTextColor(OvAccent2);
            col.AddView(coord);
            row.AddView(col, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));

            // Remain returns an empty string when there is no end time, and then no time label is
            // added.
            var remain = Remain(it.EndMs);
            if (remain.Length > 0)
            {
                // The expired marker is replaced with another word and colored red. Other values
                // lose their suffix and turn amber within five minutes, white otherwise. The
                // under-a-minute text is amber.
                var tv = new TextView(_ctx!) { Text = remain == "만료" ? "완료" : remain.Replace(" 남음", ""), TextSize = 12 };
                tv.SetTypeface(null, TypefaceStyle.Bold);
                bool expired = remain == "만료";
                tv.SetTextColor(expired ? OvRed : IsSoon(it.EndMs) ? OvAmber : Color.White);
                var tlp = new LinearLayout.LayoutParams(
                    ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                tlp.LeftMargin = Dp(6);
                tv.LayoutParameters = tlp;
                row.AddView(tv);
            }

            var go = new TextView(_ctx!) { Text = "➤", TextSize = 13, Gravity = GravityFlags.Center };
            go.SetTextColor(Color.White);
            go.Background = GradBg(0xFF4E8DFFL, 0xFF2F6BFFL, 9, 1);
            var glp = new LinearLayout.LayoutParams(Dp(30), Dp(30));
            glp.LeftMargin = Dp(8);
            go.LayoutParameters = glp;
            row.AddView(go);

            var del = new TextView(_ctx!) { Text = "✕", TextSize = 13, Gravity = GravityFlags.Center };
            del.SetTextColor(Color.White);
            del.Background = RoundBg(0xE6EC5C5CL, radius: 9, stroke: 0x33FFFFFFL);
            var dlp = new LinearLayout.LayoutParams(Dp(30), Dp(30));
            dlp.LeftMargin = Dp(6);
            del.LayoutParameters = dlp;
            // Deletes only this row's item.
            del.Click += (_, _) => DeleteItem(it);
            row.AddView(del);

            // 카드 본체 탭과 ➤ 모두 이동(또는 복사).
            row.Click += (_, _) => JumpOrCopy(it);
            go.Click += (_, _) => JumpOrCopy(it);
            return row;
        }

        static void DeleteItem(MapItem it)
        {
            // Removes the item, shows a short toast built by Loc.F with its coordinates, and
            // rebuilds the list. Any exception is swallowed, so a failed removal leaves the list
            // unchanged and shows no message.
            try
            {
                MapList.Remove(it);
                Toast.MakeText(_ctx, Loc.F("mlDeletedFmt", it.X, it.Y), ToastLength.Short)?.Show();
                RefreshData();
            }
            catch { }
        }

        /// <summary>
        /// Kinds not listed get a plain bullet.
        /// </summary>
        static string Emoji(MapKind k) => k switch
        {
            MapKind.Zombie => "🧟",
            MapKind.Ghost => "👻",
            MapKind.Mission => "✨",
            MapKind.Shield => "🛡️",
            MapKind.Resource => "⛏️",
            MapKind.Watch => "⭐",
            MapKind.Relic => "🏺",
            _ => "•",
        };

        /// <summary>
        /// Trim drops the trailing space when Info is empty, so a Watch item with no Info shows
        /// just its prefix; the Ghost title is not trimmed.
        /// </summary>
        static string Title(MapItem it) => it.Kind switch
        {
            MapKind.Zombie => $"좀비킹 Lv{it.Level}",
            MapKind.Ghost => "유령임무 · " + it.Info,
            MapKind.Mission => $"반짝이는임무 {it.Level}렙",
            MapKind.Shield => ("실드 기지 " + it.Info).Trim(),
            MapKind.Resource => $"채집 Lv{it.Level} {it.Info}".Trim(),
            MapKind.Watch => ("관심 " + it.Info).Trim(),
            MapKind.Relic => $"유물 Lv{it.Level}",
            _ => "",
        };

        static bool IsSoon(long? endMs)
        {
            // True only when time is left and it is at most 300,000 ms (5 minutes); no end time
            // and already-expired items are false.
            if (endMs is not { } e || e <= 0) return false;
            long left = e - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return left > 0 && left <= 300000;
        }

        /// 자동이동이 켜져 있으면 좌표 이동, 아니면 좌표 복사.
        static void JumpOrCopy(MapItem it)
        {
            try
            {
                // Jumping needs both AutoMoveOn and Calibrated; otherwise the coordinates are
                // copied as "X:Y". If both flags are set but the accessibility service instance is
                // null, only a long toast is shown and nothing is copied. Exceptions are
                // swallowed.
                if (Alarms.AlarmPrefs.AutoMoveOn && Alarms.AlarmPrefs.Calibrated)
                {
                    var svc = LwAccessibilityService.Instance;
                    if (svc != null)
                    {
                        svc.PerformJump(it.X, it.Y);
                        Toast.MakeText(_ctx, $"이동 → ({it.X}, {it.Y})", ToastLength.Short)?.Show();
                    }
                    else
                        Toast.MakeText(_ctx, "접근성 서비스가 꺼져 있어요 — 설정 > 접근성에서 'Last War 좌표이동'을 켜세요",
                            ToastLength.Long)?.Show();
                }
                else
                {
                    var clip = (ClipboardManager)_ctx!.GetSystemService(Context.ClipboardService)!;
                    clip.PrimaryClip = ClipData.NewPlainText("coord", $"{it.X}:{it.Y}");
                    Toast.MakeText(_ctx, $"좌표 복사됨 ({it.X}, {it.Y})", ToastLength.Short)?.Show();
                }
            }
            catch { }
        }

        static string Remain(long? endMs)
        {
            // No end time, or a non-positive one, gives an empty string, which RowView treats as
            // showing no time.
            if (endMs is not { } e || e <= 0) return "";
            long left = e - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (left <= 0) return "만료";
            // Whole minutes by integer division: 8,100,000 ms left gives m = 135 and the
            // hours-and-minutes form shows 2 and 15; 30,000 ms gives m = 0 and the under-a-minute
            // text.
            long m = left / 60000;
            if (m < 60) return m < 1 ? "곧 만료" : $"{m}분 남음";
            return $"{m / 60}시간 {m % 60}분 남음";
        }
    }
}
