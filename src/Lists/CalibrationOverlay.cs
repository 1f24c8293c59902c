/*
 * Calibration for auto-move: puts one small draggable ✛ window per spot that
 * LwAccessibilityService.PerformJump taps (coordinate search, X field, Y field, Go) and a small box
 * with [Save] and cancel over the game. Each ✛ and the box are separate small windows that do not
 * take focus, so touches anywhere else still reach the game underneath and the user can open the
 * game's coordinate dialog while aligning. Save stores each ✛'s screen centre in AlarmPrefs, marks
 * the app calibrated and closes all windows; cancel only closes them. Start is called on the main
 * thread (MainActivity's menu).
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using LastWar.Collector.Alarms;
using Orientation = Android.Widget.Orientation;

namespace LastWar.Collector.Lists
{
    /// 좌표 자동이동 보정: 위치마다 ✛를 끌어 맞추고 [저장].
    public static class CalibrationOverlay
    {
        const string TAG = "LWCollector";
        /// <summary>
        /// Side of each ✛ window in dp; the saved point is the window's centre, so the glyph is
        /// drawn centred in a window of fixed size.
        /// </summary>
        const int MarkDp = 56;

        static Context? _ctx;
        static IWindowManager? _wm;
        /// <summary>Every window added by Start, removed together by Close.</summary>
        static readonly List<View> _windows = new();
        /// <summary>Each spot key with its ✛ window's layout params (X/Y = top-left on screen).</summary>
        static readonly List<(string Key, WindowManagerLayoutParams Lp)> _marks = new();

        /// <summary>Caption shown at the corner of each ✛, matching LwAccessibilityService.Spots.</summary>
        static string Caption(string key) => key switch
        {
            LwAccessibilityService.SpotSearch => "🔍",
            LwAccessibilityService.SpotX => "X",
            LwAccessibilityService.SpotY => "Y",
            _ => "GO",
        };

        static int Dp(int v) => (int)(v * _ctx!.Resources!.DisplayMetrics!.Density);

        public static void Start(Context ctx)
        {
            // A second Start replaces the windows of the first.
            Close();
            _ctx = ctx.ApplicationContext ?? ctx;
            try
            {
                _wm = _ctx.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
                int size = Dp(MarkDp);
                for (int i = 0; i < LwAccessibilityService.Spots.Length; i++)
                {
                    var key = LwAccessibilityService.Spots[i];
                    // Starts from the saved spot so a re-calibration only needs small fixes;
                    // unsaved spots start in a row near the top-left.
                    var saved = AlarmPrefs.CalibSpot(key);
                    int x = saved is { } s ? s.X - size / 2 : Dp(40) + i * Dp(72);
                    int y = saved is { } s2 ? s2.Y - size / 2 : Dp(160);
                    AddMark(key, x, y, size);
                }
                AddBox();
            }
            catch (Exception ex)
            {
                Log.Warn(TAG, "calibration: " + ex.Message);
                Close();
            }
        }

        /// <summary>
        /// LayoutInScreen makes X/Y screen coordinates (the same space gestures use), and
        /// NotFocusable leaves key input and outside touches with the game.
        /// </summary>
        static WindowManagerLayoutParams Params(int w, int h) => new WindowManagerLayoutParams(
            w, h,
            WindowManagerTypes.ApplicationOverlay,
            WindowManagerFlags.NotFocusable | WindowManagerFlags.LayoutNoLimits | WindowManagerFlags.LayoutInScreen,
            Format.Translucent);

        static void AddMark(string key, int x, int y, int size)
        {
            var root = new FrameLayout(_ctx!);
            var cap = new TextView(_ctx!) { Text = Caption(key), TextSize = 10 };
            cap.SetTextColor(Color.Argb(255, 255, 184, 77));
            cap.SetTypeface(null, TypefaceStyle.Bold);
            cap.LayoutParameters = new FrameLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
            { Gravity = GravityFlags.Left | GravityFlags.Top };
            root.AddView(cap);
            // The ✛ fills the window and sits above the caption, so it takes every touch.
            var mark = new TextView(_ctx!) { Text = "✛", TextSize = 30, Gravity = GravityFlags.Center };
            mark.SetTextColor(Color.Argb(255, 236, 92, 92));
            mark.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            root.AddView(mark);

            var lp = Params(size, size);
            lp.Gravity = GravityFlags.Left | GravityFlags.Top;
            lp.X = x;
            lp.Y = y;
            AttachDrag(mark, root, lp);
            _wm!.AddView(root, lp);
            _windows.Add(root);
            _marks.Add((key, lp));
        }

        /// <summary>
        /// Moves the ✛ window by the raw screen distance from the touch-down point; the window's
        /// position at release is what Save reads.
        /// </summary>
        static void AttachDrag(View v, View win, WindowManagerLayoutParams lp)
        {
            float downX = 0, downY = 0;
            int origX = 0, origY = 0;
            v.Touch += (_, e) =>
            {
                var ev = e.Event!;
                switch (ev.Action)
                {
                    case MotionEventActions.Down:
                        downX = ev.RawX; downY = ev.RawY;
                        origX = lp.X; origY = lp.Y;
                        break;
                    case MotionEventActions.Move:
                    case MotionEventActions.Up:
                        lp.X = origX + (int)(ev.RawX - downX);
                        lp.Y = origY + (int)(ev.RawY - downY);
                        try { _wm!.UpdateViewLayout(win, lp); } catch { }
                        break;
                }
                e.Handled = true;
            };
        }

        /// 안내 + [저장] / 취소 상자(화면 아래 가운데).
        static void AddBox()
        {
            var box = new LinearLayout(_ctx!) { Orientation = Orientation.Vertical };
            var bg = new GradientDrawable();
            bg.SetCornerRadius(Dp(14));
            bg.SetColor(unchecked((int)0xF20E1428));
            bg.SetStroke(Dp(1), Color.Argb(0x22, 255, 255, 255));
            box.Background = bg;
            box.Elevation = Dp(8);
            box.SetPadding(Dp(12), Dp(10), Dp(12), Dp(10));

            var msg = new TextView(_ctx!) { Text = Loc.T("calibStart"), TextSize = 12 };
            msg.SetTextColor(Color.Argb(255, 0xE4, 0xE8, 0xF0));
            box.AddView(msg);

            var buttons = new LinearLayout(_ctx!) { Orientation = Orientation.Horizontal };
            buttons.SetGravity(GravityFlags.Right | GravityFlags.CenterVertical);
            buttons.SetPadding(0, Dp(8), 0, 0);
            var cancel = new TextView(_ctx!) { Text = Loc.T("cancel"), TextSize = 14 };
            cancel.SetTextColor(Color.Argb(255, 150, 160, 180));
            cancel.SetPadding(Dp(10), Dp(6), Dp(14), Dp(6));
            cancel.Click += (_, _) => Close();
            buttons.AddView(cancel);
            var save = new TextView(_ctx!) { Text = SaveLabel(), TextSize = 14 };
            save.SetTextColor(Color.White);
            save.SetTypeface(null, TypefaceStyle.Bold);
            var sbg = new GradientDrawable();
            sbg.SetCornerRadius(Dp(9));
            sbg.SetColor(unchecked((int)0xFF4E8DFF));
            save.Background = sbg;
            save.SetPadding(Dp(14), Dp(6), Dp(14), Dp(6));
            save.Click += (_, _) => Save();
            buttons.AddView(save);
            box.AddView(buttons);

            var lp = Params(Dp(300), ViewGroup.LayoutParams.WrapContent);
            lp.Gravity = GravityFlags.Bottom | GravityFlags.CenterHorizontal;
            lp.Y = Dp(48);
            _wm!.AddView(box, lp);
            _windows.Add(box);
        }

        /// <summary>
        /// The save label is the bracketed word of calibStart ("[Save]", "[저장]", ...), so it
        /// reads the same as the instruction in every language.
        /// </summary>
        static string SaveLabel()
        {
            var s = Loc.T("calibStart");
            int a = s.IndexOf('['), b = a >= 0 ? s.IndexOf(']', a) : -1;
            return b > a ? s.Substring(a, b - a + 1) : "[OK]";
        }

        static void Save()
        {
            // The saved point is the ✛ window's centre in screen pixels.
            int half = Dp(MarkDp) / 2;
            foreach (var (key, lp) in _marks)
                AlarmPrefs.SetCalibSpot(key, lp.X + half, lp.Y + half);
            AlarmPrefs.SetCalibrated(true);
            Close();
        }

        static void Close()
        {
            // A window that cannot be removed is skipped; the lists are cleared anyway.
            foreach (var w in _windows)
                try { _wm?.RemoveView(w); } catch { }
            _windows.Clear();
            _marks.Clear();
        }
    }
}
