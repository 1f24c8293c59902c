// Stand-in for Android: views (Android.Views) — View/ViewGroup trees that keep their properties, children and handlers, touch events and gestures, the window manager's overlay windows, the input method manager.
namespace Android.Views
{
    using Android.Content;
    using Android.Graphics.Drawables;
    using Android.OS;
    using Android.Runtime;

    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum LayoutDirection { Ltr = 0, Rtl = 1, Inherit = 2, Locale = 3 }
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4 }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0, CenterHorizontal = 1, Left = 3, Right = 5, CenterVertical = 16, Center = 17,
        Top = 48, Bottom = 80, Start = 8388611, End = 8388613,
    }

    /// <summary>A touch event: where (view-local and screen) and when (ms) it happened.</summary>
    public sealed class MotionEvent
    {
        MotionEvent(long downTime, long eventTime, MotionEventActions action, float x, float y)
        { DownTime = downTime; EventTime = eventTime; Action = action; _x = x; _y = y; RawX = x; RawY = y; }
        readonly float _x, _y;
        public long DownTime { get; }
        public long EventTime { get; }
        public MotionEventActions Action { get; }
        public float RawX { get; }
        public float RawY { get; }
        public float GetX() => _x;
        public float GetY() => _y;
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y) => new(downTime, eventTime, action, x, y);
        public void Recycle() { }
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) => Context = context;
        public Context Context { get; }
        public ViewGroup? Parent { get; internal set; }

        public ViewStates Visibility { get; set; }
        public float Alpha { get; set; } = 1f;
        public bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        public bool LongClickable { get; set; }
        public Drawable? Background { get; set; }
        public void SetBackgroundColor(int color) => Background = new ColorDrawable(new Android.Graphics.Color(color));
        public ViewGroup.LayoutParams? LayoutParameters { get; set; }
        public LayoutDirection LayoutDirection { get; set; } = LayoutDirection.Inherit;
        public float Elevation { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float ScaleX { get; set; } = 1f;
        public float ScaleY { get; set; } = 1f;
        public bool HorizontalScrollBarEnabled { get; set; } = true;
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom; }
        public void RequestLayout() { }

        /// <summary>No measuring: a size given in the layout params, else the parent's (the screen's at the top).</summary>
        public int Width => LayoutParameters is { Width: > 0 } lp ? lp.Width : Parent?.Width ?? Device.ScreenWidth;
        public int Height => LayoutParameters is { Height: > 0 } lp ? lp.Height : Parent?.Height ?? Device.ScreenHeight;

        /// <summary>True when this view and all its ancestors are Visible.</summary>
        public bool IsShown => Visibility == ViewStates.Visible && (Parent == null || Parent.IsShown);

        public bool Post(Action action) => new Handler(Looper.MainLooper!).Post(action);
        public bool PostDelayed(Action action, long delayMillis) => new Handler(Looper.MainLooper!).PostDelayed(action, delayMillis);

        // ─── handlers ───
        EventHandler? _click;
        EventHandler<LongClickEventArgs>? _longClick;
        public event EventHandler Click { add { _click += value; Clickable = true; } remove => _click -= value; }
        public event EventHandler<LongClickEventArgs> LongClick { add { _longClick += value; LongClickable = true; } remove => _longClick -= value; }
        public event EventHandler<TouchEventArgs>? Touch;

        /// <summary>Raises Click; true when a handler ran.</summary>
        public virtual bool PerformClick() { if (_click == null) return false; _click(this, EventArgs.Empty); return true; }
        /// <summary>Raises LongClick; true when a handler took it.</summary>
        public bool PerformLongClick()
        {
            if (_longClick == null) return false;
            var a = new LongClickEventArgs(true); _longClick(this, a); return a.Handled;
        }

        /// <summary>Touch handlers first (their args start handled, as in .NET for Android), then the view's own click handling.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (Touch != null && Enabled) { var a = new TouchEventArgs(true, e); Touch(this, a); if (a.Handled) return true; }
            return OnTouchEvent(e);
        }

        /// <summary>A clickable view takes the gesture; on release a hold of LongPressTimeout or more is a long click, else a click (none when the finger moved away).</summary>
        public virtual bool OnTouchEvent(MotionEvent e)
        {
            if (!Clickable && !LongClickable) return false;
            if (!Enabled) return true;
            if (e.Action == MotionEventActions.Down) { _down = e; return true; }
            if (e.Action != MotionEventActions.Up || _down == null) return true;
            var d = _down; _down = null;
            if (Math.Abs(e.GetX() - d.GetX()) > ViewConfiguration.TouchSlop || Math.Abs(e.GetY() - d.GetY()) > ViewConfiguration.TouchSlop) return true;
            if (e.EventTime - e.DownTime >= ViewConfiguration.LongPressTimeout && LongClickable && PerformLongClick()) return true;
            PerformClick();
            return true;
        }
        MotionEvent? _down;

        /// <summary>Device host: delivers a gesture as Android does (none to a not-touchable window) — the down goes to this view, or up its parents to the first that takes it; the rest of the gesture follows to that view. Returns that view, or null when nothing took it.</summary>
        public View? SendGesture(params MotionEvent[] events)
        {
            View? v = this;
            while (v.Parent != null) v = v.Parent;
            if (v.LayoutParameters is WindowManagerLayoutParams w && w.Flags.HasFlag(WindowManagerFlags.NotTouchable)) return null; // touches pass through the window
            v = this;
            while (v != null && !v.DispatchTouchEvent(events[0])) v = v.Parent;
            if (v != null) for (int i = 1; i < events.Length; i++) v.DispatchTouchEvent(events[i]);
            return v;
        }

        /// <summary>Device host: a tap, a press held past the long-press time, or a horizontal/vertical swipe of (dx, dy) pixels over 100 ms.</summary>
        public View? Tap() => Press(60);
        public View? LongPress() => Press(ViewConfiguration.LongPressTimeout + 100);
        public View? Swipe(float dx, float dy = 0)
        {
            long t = Environment.TickCount64; float x = 100, y = 100;
            return SendGesture(MotionEvent.Obtain(t, t, MotionEventActions.Down, x, y),
                MotionEvent.Obtain(t, t + 30, MotionEventActions.Move, x + dx / 3, y + dy / 3),
                MotionEvent.Obtain(t, t + 60, MotionEventActions.Move, x + dx * 2 / 3, y + dy * 2 / 3),
                MotionEvent.Obtain(t, t + 90, MotionEventActions.Move, x + dx, y + dy),
                MotionEvent.Obtain(t, t + 100, MotionEventActions.Up, x + dx, y + dy));
        }
        View? Press(long ms)
        {
            long t = Environment.TickCount64;
            return SendGesture(MotionEvent.Obtain(t, t, MotionEventActions.Down, 100, 100), MotionEvent.Obtain(t, t + ms, MotionEventActions.Up, 100, 100));
        }

        /// <summary>Device host: this view and its descendants that are Visible (a hidden view hides its subtree), depth first.</summary>
        public IEnumerable<View> Walk()
        {
            if (Visibility != ViewStates.Visible) yield break;
            yield return this;
            if (this is ViewGroup g)
                foreach (var c in g.Children.ToArray())
                    foreach (var v in c.Walk()) yield return v;
        }

        public sealed class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent? e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent? Event { get; }
        }
        public sealed class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) => Handled = handled;
            public bool Handled { get; set; }
        }
    }

    public abstract class ViewGroup : View
    {
        protected ViewGroup(Context context) : base(context) { }
        internal readonly List<View> Children = new();
        public int ChildCount => Children.Count;
        public View? GetChildAt(int index) => index >= 0 && index < Children.Count ? Children[index] : null;
        public void AddView(View child) => AddView(child, -1, child.LayoutParameters);
        public void AddView(View child, LayoutParams lp) => AddView(child, -1, lp);
        public void AddView(View child, int index) => AddView(child, index, child.LayoutParameters);
        void AddView(View child, int index, LayoutParams? lp)
        {
            if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            if (lp != null) child.LayoutParameters = lp;
            child.Parent = this;
            if (index < 0) Children.Add(child); else Children.Insert(index, child);
        }
        public void RemoveView(View child) { if (Children.Remove(child)) child.Parent = null; }
        public void RemoveAllViews() { foreach (var c in Children) c.Parent = null; Children.Clear(); }
        public void SetClipToPadding(bool clip) => ClipToPadding = clip;
        public bool ClipToPadding { get; set; } = true;

        public class LayoutParams
        {
            public const int MatchParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
        }
    }

    public static class ViewConfiguration
    {
        public const int LongPressTimeout = 500, TapTimeout = 100, TouchSlop = 20, MinimumFlingVelocity = 150;
    }

    /// <summary>Turns a stream of touch events into gestures for the listener: tap, long press (a hold of LongPressTimeout, seen on the next event), scroll past the touch slop, fling on a fast release.</summary>
    public class GestureDetector
    {
        readonly IOnGestureListener _l;
        MotionEvent? _down, _last;
        bool _scrolling, _longPressed;

        public GestureDetector(Context context, IOnGestureListener listener) => _l = listener;

        public bool OnTouchEvent(MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    _down = _last = e; _scrolling = _longPressed = false;
                    return _l.OnDown(e);
                case MotionEventActions.Move when _down != null:
                {
                    bool handled = CheckLongPress(e);
                    if (_longPressed) { _last = e; return handled; }
                    float dx = e.GetX() - _down.GetX(), dy = e.GetY() - _down.GetY();
                    if (!_scrolling && (Math.Abs(dx) > ViewConfiguration.TouchSlop || Math.Abs(dy) > ViewConfiguration.TouchSlop)) _scrolling = true;
                    if (_scrolling) handled |= _l.OnScroll(_down, e, _last!.GetX() - e.GetX(), _last.GetY() - e.GetY());
                    _last = e;
                    return handled;
                }
                case MotionEventActions.Up when _down != null:
                {
                    if (CheckLongPress(e)) { _down = null; return true; }
                    var d = _down; _down = null;
                    if (_longPressed) return false;
                    if (!_scrolling) return _l.OnSingleTapUp(e);
                    // velocity over the whole stroke, in pixels per second
                    float secs = Math.Max(1, e.EventTime - d.EventTime) / 1000f;
                    float vx = (e.GetX() - d.GetX()) / secs, vy = (e.GetY() - d.GetY()) / secs;
                    if (Math.Abs(vx) > ViewConfiguration.MinimumFlingVelocity || Math.Abs(vy) > ViewConfiguration.MinimumFlingVelocity)
                        return _l.OnFling(d, e, vx, vy);
                    return false;
                }
                case MotionEventActions.Cancel:
                    _down = null; return false;
            }
            return false;
        }

        bool CheckLongPress(MotionEvent e)
        {
            if (_scrolling || _longPressed || _down == null || e.EventTime - _down.EventTime < ViewConfiguration.LongPressTimeout) return false;
            _longPressed = true;
            _l.OnLongPress(_down);
            return true;
        }

        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent? e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent? e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
        {
            public virtual bool OnDown(MotionEvent e) => false;
            public virtual bool OnFling(MotionEvent? e1, MotionEvent e2, float velocityX, float velocityY) => false;
            public virtual void OnLongPress(MotionEvent e) { }
            public virtual bool OnScroll(MotionEvent? e1, MotionEvent e2, float distanceX, float distanceY) => false;
            public virtual void OnShowPress(MotionEvent e) { }
            public virtual bool OnSingleTapUp(MotionEvent e) => false;
        }
    }

    // ─── windows ───
    public enum WindowManagerTypes { Application = 2, Phone = 2002, SystemAlert = 2003, ApplicationOverlay = 2038 }

    [Flags]
    public enum WindowManagerFlags
    {
        NotFocusable = 8, NotTouchable = 16, NotTouchModal = 32, KeepScreenOn = 128, LayoutInScreen = 256,
        LayoutNoLimits = 512, Fullscreen = 1024, WatchOutsideTouch = 262144,
    }

    public class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public WindowManagerLayoutParams(int w, int h, WindowManagerTypes type, WindowManagerFlags flags, Android.Graphics.Format format) : base(w, h)
        { Type = type; Flags = flags; Format = format; }
        public WindowManagerTypes Type { get; set; }
        public WindowManagerFlags Flags { get; set; }
        public Android.Graphics.Format Format { get; set; }
        public GravityFlags Gravity { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    public interface IViewManager
    {
        void AddView(View? view, ViewGroup.LayoutParams? @params);
        void UpdateViewLayout(View? view, ViewGroup.LayoutParams? @params);
        void RemoveView(View? view);
    }
    public interface IWindowManager : IViewManager { }

    /// <summary>The window manager: overlay windows live in Device.Windows (top last).</summary>
    public sealed class WindowManagerImpl : Java.Lang.Object, IWindowManager
    {
        public void AddView(View? view, ViewGroup.LayoutParams? lp)
        {
            ArgumentNullException.ThrowIfNull(view);
            if (lp is WindowManagerLayoutParams { Type: WindowManagerTypes.ApplicationOverlay or WindowManagerTypes.SystemAlert or WindowManagerTypes.Phone } && !Device.CanDrawOverlays)
                throw new WindowManagerBadTokenException("permission denied for window type");
            lock (Device.Windows)
            {
                if (Device.Windows.Contains(view) || view.Parent != null) throw new Java.Lang.IllegalStateException("View has already been added to the window manager.");
                view.LayoutParameters = lp;
                Device.Windows.Add(view);
            }
        }
        public void UpdateViewLayout(View? view, ViewGroup.LayoutParams? lp)
        {
            lock (Device.Windows)
                if (view == null || !Device.Windows.Contains(view)) throw new Java.Lang.IllegalArgumentException("View not attached to window manager");
            view.LayoutParameters = lp;
        }
        public void RemoveView(View? view)
        {
            lock (Device.Windows)
                if (view == null || !Device.Windows.Remove(view)) throw new Java.Lang.IllegalArgumentException("View not attached to window manager");
        }
    }

    public class WindowManagerBadTokenException : Exception { public WindowManagerBadTokenException(string message) : base(message) { } }
}

namespace Android.Views.InputMethods
{
    /// <summary>The soft keyboard's manager (Context.InputMethodService); nothing is typed on this device.</summary>
    public sealed class InputMethodManager : Java.Lang.Object { }
}
